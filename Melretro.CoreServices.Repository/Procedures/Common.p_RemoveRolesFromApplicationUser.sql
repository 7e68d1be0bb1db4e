-- Takes the roles named in @RoleXML (<Roles><Role>name</Role>...</Roles>) from the user; the
-- user stays a member. Returns it as p_GetApplicationUsers does.
IF OBJECT_ID(N'Common.p_RemoveRolesFromApplicationUser', N'P') IS NOT NULL
    DROP PROCEDURE Common.p_RemoveRolesFromApplicationUser;
GO
CREATE PROCEDURE Common.p_RemoveRolesFromApplicationUser
    @AppID   int,
    @UserID  int,
    @RoleXML nvarchar(max)
AS
BEGIN
    SET NOCOUNT ON;

    DECLARE @xml xml = @RoleXML;

    DELETE FROM Common.ApplicationUserRoles
    WHERE AppID = @AppID
      AND UserID = @UserID
      AND RoleID IN (SELECT r.ID
                     FROM Common.ApplicationRoles r
                     WHERE r.AppID = @AppID
                       AND r.Name IN (SELECT n.value('.', 'nvarchar(128)') FROM @xml.nodes('/Roles/Role') AS x(n)));

    EXEC Common.p_GetApplicationUsers @AppID = @AppID, @UserID = @UserID;
END
GO
