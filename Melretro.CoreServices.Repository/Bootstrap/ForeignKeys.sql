-- Runs after every table exists.
IF OBJECT_ID(N'Common.FK_Applications_Users', N'F') IS NULL
    ALTER TABLE Common.Applications ADD CONSTRAINT FK_Applications_Users
        FOREIGN KEY (UserID) REFERENCES Common.Users (ID);
GO
IF OBJECT_ID(N'Common.FK_ApplicationRoles_Applications', N'F') IS NULL
    ALTER TABLE Common.ApplicationRoles ADD CONSTRAINT FK_ApplicationRoles_Applications
        FOREIGN KEY (AppID) REFERENCES Common.Applications (ID);
GO
IF OBJECT_ID(N'Common.FK_ApplicationUsers_Applications', N'F') IS NULL
    ALTER TABLE Common.ApplicationUsers ADD CONSTRAINT FK_ApplicationUsers_Applications
        FOREIGN KEY (AppID) REFERENCES Common.Applications (ID);
GO
IF OBJECT_ID(N'Common.FK_ApplicationUsers_Users', N'F') IS NULL
    ALTER TABLE Common.ApplicationUsers ADD CONSTRAINT FK_ApplicationUsers_Users
        FOREIGN KEY (UserID) REFERENCES Common.Users (ID);
GO
IF OBJECT_ID(N'Common.FK_ApplicationUserRoles_ApplicationUsers', N'F') IS NULL
    ALTER TABLE Common.ApplicationUserRoles ADD CONSTRAINT FK_ApplicationUserRoles_ApplicationUsers
        FOREIGN KEY (AppID, UserID) REFERENCES Common.ApplicationUsers (AppID, UserID);
GO
IF OBJECT_ID(N'Common.FK_ApplicationUserRoles_ApplicationRoles', N'F') IS NULL
    ALTER TABLE Common.ApplicationUserRoles ADD CONSTRAINT FK_ApplicationUserRoles_ApplicationRoles
        FOREIGN KEY (RoleID) REFERENCES Common.ApplicationRoles (ID);
GO
IF OBJECT_ID(N'Common.FK_ApplicationInstances_Applications', N'F') IS NULL
    ALTER TABLE Common.ApplicationInstances ADD CONSTRAINT FK_ApplicationInstances_Applications
        FOREIGN KEY (AppID) REFERENCES Common.Applications (ID);
GO
IF OBJECT_ID(N'Common.FK_ApplicationInstances_Instances', N'F') IS NULL
    ALTER TABLE Common.ApplicationInstances ADD CONSTRAINT FK_ApplicationInstances_Instances
        FOREIGN KEY (InstanceID) REFERENCES Common.Instances (ID);
GO
IF OBJECT_ID(N'Common.FK_InstanceTags_Instances', N'F') IS NULL
    ALTER TABLE Common.InstanceTags ADD CONSTRAINT FK_InstanceTags_Instances
        FOREIGN KEY (InstanceID) REFERENCES Common.Instances (ID);
GO
IF OBJECT_ID(N'Common.FK_InstanceTags_Tags', N'F') IS NULL
    ALTER TABLE Common.InstanceTags ADD CONSTRAINT FK_InstanceTags_Tags
        FOREIGN KEY (TagID) REFERENCES Common.Tags (ID);
GO
IF OBJECT_ID(N'Common.FK_UserPreferences_Users', N'F') IS NULL
    ALTER TABLE Common.UserPreferences ADD CONSTRAINT FK_UserPreferences_Users
        FOREIGN KEY (UserID) REFERENCES Common.Users (ID);
GO
