-- RoleID, Name, Description of one role (no row when the application has no such role).
IF OBJECT_ID(N'Common.p_GetApplicationRole', N'P') IS NOT NULL
    DROP PROCEDURE Common.p_GetApplicationRole;
GO
CREATE PROCEDURE Common.p_GetApplicationRole
    @AppID  int,
    @RoleID int
AS
BEGIN
    SET NOCOUNT ON;

    SELECT ID AS RoleID, Name, [Description]
    FROM Common.ApplicationRoles
    WHERE AppID = @AppID
      AND ID = @RoleID;
END
GO
