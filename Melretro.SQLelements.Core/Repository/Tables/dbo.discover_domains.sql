-- The Active Directory domains the discovery enumerates, with the account it binds as
-- (password encrypted).
IF OBJECT_ID(N'dbo.discover_domains', N'U') IS NULL
    CREATE TABLE dbo.discover_domains
    (
        domain_id       int IDENTITY(1,1) NOT NULL CONSTRAINT PK_discover_domains PRIMARY KEY,
        name            nvarchar(256) NOT NULL CONSTRAINT UQ_discover_domains_name UNIQUE,
        dns_name        nvarchar(256) NOT NULL,
        parent          nvarchar(256) NULL,
        forest          nvarchar(256) NULL,
        user_name       nvarchar(256) NULL,
        password        nvarchar(max) NULL,
        authtype        int           NOT NULL,
        enabled         bit           NOT NULL,
        last_discovered datetime      NULL,
        last_exception  nvarchar(max) NULL
    );
GO
