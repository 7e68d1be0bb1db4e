IF OBJECT_ID(N'Common.ApplicationRoles', N'U') IS NULL
    CREATE TABLE Common.ApplicationRoles
    (
        ID            int IDENTITY(1,1) NOT NULL CONSTRAINT PK_ApplicationRoles PRIMARY KEY,
        AppID         int            NOT NULL,
        Name          nvarchar(128)  NOT NULL,
        [Description] nvarchar(1024) NOT NULL CONSTRAINT DF_ApplicationRoles_Description DEFAULT N'',
        CONSTRAINT UQ_ApplicationRoles_AppID_Name UNIQUE (AppID, Name)
    );
GO
