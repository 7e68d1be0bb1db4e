-- The hardware and operating system of a server, one row per server.
IF OBJECT_ID(N'dbo.server_configurations', N'U') IS NULL
    CREATE TABLE dbo.server_configurations
    (
        server_configuration_id int IDENTITY(1,1) NOT NULL CONSTRAINT PK_server_configurations PRIMARY KEY,
        server_id             int           NOT NULL CONSTRAINT UQ_server_configurations_server_id UNIQUE,
        manufacturer          nvarchar(128) NULL,
        os                    nvarchar(128) NULL,
        os_version            nvarchar(128) NULL,
        sp_major_version      smallint      NULL,
        sp_minor_version      smallint      NULL,
        model                 nvarchar(128) NULL,
        is_virtual            bit           NULL,
        physical_cores        int           NULL,
        logical_cores         int           NULL,
        total_physical_memory bigint        NULL,
        utc_offset            decimal(9,2)  NULL,
        cpu_speeds_mhz        nvarchar(max) NULL,
        cpu_name              nvarchar(max) NULL,
        [clustered]           bit           NULL,
        last_update           datetime      NOT NULL CONSTRAINT DF_server_configurations_last_update DEFAULT GETUTCDATE()
    );
GO
