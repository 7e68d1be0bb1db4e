-- UserID is the application's service user. Deleting an application is logical (UTCDeleted).
IF OBJECT_ID(N'Common.Applications', N'U') IS NULL
    CREATE TABLE Common.Applications
    (
        ID             int IDENTITY(1,1) NOT NULL CONSTRAINT PK_Applications PRIMARY KEY,
        Code           nvarchar(32)   NOT NULL,
        Name           nvarchar(128)  NOT NULL,
        [Version]      nvarchar(64)   NOT NULL,
        ServiceBaseUrl nvarchar(1024) NOT NULL,
        Active         bit            NOT NULL CONSTRAINT DF_Applications_Active DEFAULT 1,
        UTCRegistered  datetime       NOT NULL CONSTRAINT DF_Applications_UTCRegistered DEFAULT GETUTCDATE(),
        UTCDeleted     datetime       NULL,
        UserID         int            NULL
    );
GO
