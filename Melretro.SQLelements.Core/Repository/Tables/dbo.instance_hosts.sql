-- The machines (cluster nodes) an instance runs on; instances.active_instance_host_id names the
-- one it runs on now, server_id the server collected for it.
IF OBJECT_ID(N'dbo.instance_hosts', N'U') IS NULL
    CREATE TABLE dbo.instance_hosts
    (
        instance_host_id int IDENTITY(1,1) NOT NULL CONSTRAINT PK_instance_hosts PRIMARY KEY,
        instance_id      int           NOT NULL,
        name             nvarchar(256) NOT NULL,
        server_id        int           NULL,
        CONSTRAINT UQ_instance_hosts UNIQUE (instance_id, name)
    );
GO
