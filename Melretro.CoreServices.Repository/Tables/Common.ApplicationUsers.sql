-- Membership of a user in an application; roles are held in ApplicationUserRoles.
IF OBJECT_ID(N'Common.ApplicationUsers', N'U') IS NULL
    CREATE TABLE Common.ApplicationUsers
    (
        AppID         int      NOT NULL,
        UserID        int      NOT NULL,
        UTCRegistered datetime NOT NULL CONSTRAINT DF_ApplicationUsers_UTCRegistered DEFAULT GETUTCDATE(),
        CONSTRAINT PK_ApplicationUsers PRIMARY KEY (AppID, UserID)
    );
GO
