-- Runs after every table, view and procedure exists: the references between the tables.
IF OBJECT_ID(N'dbo.FK_instance_hosts_instances', N'F') IS NULL
    ALTER TABLE dbo.instance_hosts ADD CONSTRAINT FK_instance_hosts_instances
        FOREIGN KEY (instance_id) REFERENCES dbo.instances (instance_id);
GO
IF OBJECT_ID(N'dbo.FK_instance_hosts_servers', N'F') IS NULL
    ALTER TABLE dbo.instance_hosts ADD CONSTRAINT FK_instance_hosts_servers
        FOREIGN KEY (server_id) REFERENCES dbo.servers (server_id);
GO
IF OBJECT_ID(N'dbo.FK_instance_availability_history_instances', N'F') IS NULL
    ALTER TABLE dbo.instance_availability_history ADD CONSTRAINT FK_instance_availability_history_instances
        FOREIGN KEY (instance_id) REFERENCES dbo.instances (instance_id);
GO
IF OBJECT_ID(N'dbo.FK_instance_performance_history_instances', N'F') IS NULL
    ALTER TABLE dbo.instance_performance_history ADD CONSTRAINT FK_instance_performance_history_instances
        FOREIGN KEY (instance_id) REFERENCES dbo.instances (instance_id);
GO
IF OBJECT_ID(N'dbo.FK_instance_configurations_instances', N'F') IS NULL
    ALTER TABLE dbo.instance_configurations ADD CONSTRAINT FK_instance_configurations_instances
        FOREIGN KEY (instance_id) REFERENCES dbo.instances (instance_id);
GO
IF OBJECT_ID(N'dbo.FK_instance_capacity_instances', N'F') IS NULL
    ALTER TABLE dbo.instance_capacity ADD CONSTRAINT FK_instance_capacity_instances
        FOREIGN KEY (instance_id) REFERENCES dbo.instances (instance_id);
GO
IF OBJECT_ID(N'dbo.FK_server_configurations_servers', N'F') IS NULL
    ALTER TABLE dbo.server_configurations ADD CONSTRAINT FK_server_configurations_servers
        FOREIGN KEY (server_id) REFERENCES dbo.servers (server_id);
GO
IF OBJECT_ID(N'dbo.FK_network_adapters_instances', N'F') IS NULL
    ALTER TABLE dbo.network_adapters ADD CONSTRAINT FK_network_adapters_instances
        FOREIGN KEY (instance_id) REFERENCES dbo.instances (instance_id);
GO
IF OBJECT_ID(N'dbo.FK_network_adapters_servers', N'F') IS NULL
    ALTER TABLE dbo.network_adapters ADD CONSTRAINT FK_network_adapters_servers
        FOREIGN KEY (server_id) REFERENCES dbo.servers (server_id);
GO
IF OBJECT_ID(N'dbo.FK_network_io_history_network_adapters', N'F') IS NULL
    ALTER TABLE dbo.network_io_history ADD CONSTRAINT FK_network_io_history_network_adapters
        FOREIGN KEY (network_adapter_id) REFERENCES dbo.network_adapters (network_adapter_id);
GO
IF OBJECT_ID(N'dbo.FK_volumes_instances', N'F') IS NULL
    ALTER TABLE dbo.volumes ADD CONSTRAINT FK_volumes_instances
        FOREIGN KEY (instance_id) REFERENCES dbo.instances (instance_id);
GO
IF OBJECT_ID(N'dbo.FK_volume_io_history_volumes', N'F') IS NULL
    ALTER TABLE dbo.volume_io_history ADD CONSTRAINT FK_volume_io_history_volumes
        FOREIGN KEY (volume_id) REFERENCES dbo.volumes (volume_id);
GO
IF OBJECT_ID(N'dbo.FK_volume_capacity_history_volumes', N'F') IS NULL
    ALTER TABLE dbo.volume_capacity_history ADD CONSTRAINT FK_volume_capacity_history_volumes
        FOREIGN KEY (volume_id) REFERENCES dbo.volumes (volume_id);
GO
IF OBJECT_ID(N'dbo.FK_mount_points_volumes', N'F') IS NULL
    ALTER TABLE dbo.mount_points ADD CONSTRAINT FK_mount_points_volumes
        FOREIGN KEY (volume_id) REFERENCES dbo.volumes (volume_id);
GO
IF OBJECT_ID(N'dbo.FK_databases_instances', N'F') IS NULL
    ALTER TABLE dbo.databases ADD CONSTRAINT FK_databases_instances
        FOREIGN KEY (instance_id) REFERENCES dbo.instances (instance_id);
GO
IF OBJECT_ID(N'dbo.FK_database_files_databases', N'F') IS NULL
    ALTER TABLE dbo.database_files ADD CONSTRAINT FK_database_files_databases
        FOREIGN KEY (database_id) REFERENCES dbo.databases (database_id);
GO
IF OBJECT_ID(N'dbo.FK_database_availability_history_databases', N'F') IS NULL
    ALTER TABLE dbo.database_availability_history ADD CONSTRAINT FK_database_availability_history_databases
        FOREIGN KEY (database_id) REFERENCES dbo.databases (database_id);
GO
IF OBJECT_ID(N'dbo.FK_database_performance_history_databases', N'F') IS NULL
    ALTER TABLE dbo.database_performance_history ADD CONSTRAINT FK_database_performance_history_databases
        FOREIGN KEY (database_id) REFERENCES dbo.databases (database_id);
GO
IF OBJECT_ID(N'dbo.FK_database_capacity_databases', N'F') IS NULL
    ALTER TABLE dbo.database_capacity ADD CONSTRAINT FK_database_capacity_databases
        FOREIGN KEY (database_id) REFERENCES dbo.databases (database_id);
GO
IF OBJECT_ID(N'dbo.FK_database_file_capacity_database_files', N'F') IS NULL
    ALTER TABLE dbo.database_file_capacity ADD CONSTRAINT FK_database_file_capacity_database_files
        FOREIGN KEY (database_file_id) REFERENCES dbo.database_files (database_file_id);
GO
IF OBJECT_ID(N'dbo.FK_raw_performance_data_instances', N'F') IS NULL
    ALTER TABLE dbo.raw_performance_data ADD CONSTRAINT FK_raw_performance_data_instances
        FOREIGN KEY (instance_id) REFERENCES dbo.instances (instance_id);
GO
IF OBJECT_ID(N'dbo.FK_alert_thresholds_alert_metadata', N'F') IS NULL
    ALTER TABLE dbo.alert_thresholds ADD CONSTRAINT FK_alert_thresholds_alert_metadata
        FOREIGN KEY (metric_id) REFERENCES dbo.alert_metadata (metric_id);
GO
IF OBJECT_ID(N'dbo.FK_alerts_alert_metadata', N'F') IS NULL
    ALTER TABLE dbo.alerts ADD CONSTRAINT FK_alerts_alert_metadata
        FOREIGN KEY (metric_id) REFERENCES dbo.alert_metadata (metric_id);
GO
IF OBJECT_ID(N'dbo.FK_alerts_instances', N'F') IS NULL
    ALTER TABLE dbo.alerts ADD CONSTRAINT FK_alerts_instances
        FOREIGN KEY (instance_id) REFERENCES dbo.instances (instance_id);
GO
IF OBJECT_ID(N'dbo.FK_alerts_databases', N'F') IS NULL
    ALTER TABLE dbo.alerts ADD CONSTRAINT FK_alerts_databases
        FOREIGN KEY (database_id) REFERENCES dbo.databases (database_id);
GO
