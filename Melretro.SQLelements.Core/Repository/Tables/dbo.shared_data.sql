-- Flags shared with other services; RepositoryUpdater waits while 'repository_maint_running' is 1.
IF OBJECT_ID(N'dbo.shared_data', N'U') IS NULL
    CREATE TABLE dbo.shared_data
    (
        [name]     nvarchar(128) NOT NULL CONSTRAINT PK_shared_data PRIMARY KEY,
        [datetime] datetime      NOT NULL CONSTRAINT DF_shared_data_datetime DEFAULT GETUTCDATE(),
        [value]    bit           NOT NULL
    );
GO
