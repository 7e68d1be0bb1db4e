-- The machines that host instances, by computer name.
IF OBJECT_ID(N'dbo.servers', N'U') IS NULL
    CREATE TABLE dbo.servers
    (
        server_id     int IDENTITY(1,1) NOT NULL CONSTRAINT PK_servers PRIMARY KEY,
        name          nvarchar(256) NOT NULL CONSTRAINT UQ_servers_name UNIQUE,
        dns_host_name nvarchar(256) NULL,
        domain        nvarchar(256) NULL,
        last_update   datetime      NOT NULL CONSTRAINT DF_servers_last_update DEFAULT GETUTCDATE()
    );
GO
