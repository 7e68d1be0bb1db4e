-- Makes the user a member of the application and grants it the application's roles named in
-- @RoleXML (<Roles><Role>name</Role>...</Roles>; names the application has no role for are
-- skipped), then returns it as p_GetApplicationUsers does. No result sets when the application
-- or the user is unknown or deleted.
IF OBJECT_ID(N'Common.p_AddUserToApplication', N'P') IS NOT NULL
    DROP PROCEDURE Common.p_AddUserToApplication;
GO
CREATE PROCEDURE Common.p_AddUserToApplication
    @AppID   int,
    @UserID  int,
    @RoleXML nvarchar(max)
AS
BEGIN
    SET NOCOUNT ON;
    SET XACT_ABORT ON;

    IF NOT EXISTS (SELECT 1 FROM Common.Applications WHERE ID = @AppID AND UTCDeleted IS NULL)
       OR NOT EXISTS (SELECT 1 FROM Common.Users WHERE ID = @UserID AND UTCDeleted IS NULL)
        RETURN;

    DECLARE @xml xml = @RoleXML;

    BEGIN TRANSACTION;

    IF NOT EXISTS (SELECT 1 FROM Common.ApplicationUsers WHERE AppID = @AppID AND UserID = @UserID)
        INSERT INTO Common.ApplicationUsers (AppID, UserID)
        VALUES (@AppID, @UserID);

    INSERT INTO Common.ApplicationUserRoles (AppID, UserID, RoleID)
    SELECT @AppID, @UserID, r.ID
    FROM Common.ApplicationRoles r
    WHERE r.AppID = @AppID
      AND r.Name IN (SELECT n.value('.', 'nvarchar(128)') FROM @xml.nodes('/Roles/Role') AS x(n))
      AND NOT EXISTS (SELECT 1 FROM Common.ApplicationUserRoles ur
                      WHERE ur.AppID = @AppID AND ur.UserID = @UserID AND ur.RoleID = r.ID);

    COMMIT TRANSACTION;

    EXEC Common.p_GetApplicationUsers @AppID = @AppID, @UserID = @UserID;
END
GO
