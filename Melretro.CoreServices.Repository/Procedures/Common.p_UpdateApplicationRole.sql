-- Changes a role's name and description (a NULL keeps the stored value) and returns RoleID,
-- Name, Description; no row when the application has no such role.
IF OBJECT_ID(N'Common.p_UpdateApplicationRole', N'P') IS NOT NULL
    DROP PROCEDURE Common.p_UpdateApplicationRole;
GO
CREATE PROCEDURE Common.p_UpdateApplicationRole
    @AppID       int,
    @RoleID      int,
    @Name        nvarchar(128)  = NULL,
    @Description nvarchar(1024) = NULL
AS
BEGIN
    SET NOCOUNT ON;

    UPDATE Common.ApplicationRoles
    SET Name = ISNULL(@Name, Name),
        [Description] = ISNULL(@Description, [Description])
    WHERE AppID = @AppID
      AND ID = @RoleID;

    SELECT ID AS RoleID, Name, [Description]
    FROM Common.ApplicationRoles
    WHERE AppID = @AppID
      AND ID = @RoleID;
END
GO
