-- Type: U = user, S = SQL Server login (Name is the login name), M = initial administrator,
-- A = application service user. Deleting a user is logical (UTCDeleted); grooming purges it.
IF OBJECT_ID(N'Common.Users', N'U') IS NULL
    CREATE TABLE Common.Users
    (
        ID            int IDENTITY(1,1) NOT NULL CONSTRAINT PK_Users PRIMARY KEY,
        [Type]        nvarchar(1)   NOT NULL CONSTRAINT CK_Users_Type CHECK ([Type] IN (N'U', N'S', N'M', N'A')),
        Name          nvarchar(256) NOT NULL,
        Active        bit           NOT NULL CONSTRAINT DF_Users_Active DEFAULT 1,
        UTCRegistered datetime      NOT NULL CONSTRAINT DF_Users_UTCRegistered DEFAULT GETUTCDATE(),
        UTCDeleted    datetime      NULL,
        [Password]    nvarchar(512) NULL,
        EmailAddress  nvarchar(256) NULL
    );
GO
