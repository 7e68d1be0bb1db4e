IF OBJECT_ID(N'Common.ApplicationUserRoles', N'U') IS NULL
    CREATE TABLE Common.ApplicationUserRoles
    (
        AppID  int NOT NULL,
        UserID int NOT NULL,
        RoleID int NOT NULL,
        CONSTRAINT PK_ApplicationUserRoles PRIMARY KEY (AppID, UserID, RoleID)
    );
GO
