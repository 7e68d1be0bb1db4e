-- SQL Server instances, registered (registered_date set) or only discovered; removed ones keep
-- their row with deleted_date set. The row holds the latest availability, response time and
-- performance sample; their histories are in the *_history tables.
IF OBJECT_ID(N'dbo.instances', N'U') IS NULL
    CREATE TABLE dbo.instances
    (
        instance_id                 int IDENTITY(1,1) NOT NULL CONSTRAINT PK_instances PRIMARY KEY,
        name                        nvarchar(256)  NOT NULL CONSTRAINT UQ_instances_name UNIQUE,
        owner                       nvarchar(256)  NULL,
        location                    nvarchar(256)  NULL,
        comments                    nvarchar(max)  NULL,
        security_model              int            NOT NULL CONSTRAINT DF_instances_security_model DEFAULT 0,
        attributes                  nvarchar(max)  NULL,
        use_ole_for_wmi             bit            NOT NULL CONSTRAINT DF_instances_use_ole_for_wmi DEFAULT 0,
        enabled                     bit            NOT NULL CONSTRAINT DF_instances_enabled DEFAULT 1,
        sql_version                 nvarchar(128)  NULL,
        sql_edition                 nvarchar(128)  NULL,
        port                        int            NULL,
        [clustered]                 bit            NOT NULL CONSTRAINT DF_instances_clustered DEFAULT 0,
        case_sensitive              bit            NOT NULL CONSTRAINT DF_instances_case_sensitive DEFAULT 0,
        is_integrated_security_only bit            NOT NULL CONSTRAINT DF_instances_is_integrated_security_only DEFAULT 0,
        collation_name              nvarchar(128)  NULL,
        active_instance_host_id     int            NULL,
        first_discovered            datetime       NULL,
        last_discovered             datetime       NULL,
        registered_date             datetime       NULL,
        deleted_date                datetime       NULL,
        last_update                 datetime       NOT NULL CONSTRAINT DF_instances_last_update DEFAULT GETUTCDATE(),
        response_time               bigint         NULL,
        availability                int            NOT NULL CONSTRAINT DF_instances_availability DEFAULT 0,
        availability_code           int            NULL,
        availability_date           datetime       NULL,
        percent_processor_time      int            NULL,
        percent_memory              int            NULL,
        user_connections            smallint       NULL,
        logins_per_sec              bigint         NULL,
        logouts_per_sec             bigint         NULL,
        transactions                bigint         NULL,
        performance_date            datetime       NULL
    );
GO
