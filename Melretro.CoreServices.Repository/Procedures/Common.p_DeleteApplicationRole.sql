-- Deletes a role and its grants. Rows affected: the role only (0 or 1).
IF OBJECT_ID(N'Common.p_DeleteApplicationRole', N'P') IS NOT NULL
    DROP PROCEDURE Common.p_DeleteApplicationRole;
GO
CREATE PROCEDURE Common.p_DeleteApplicationRole
    @AppID  int,
    @RoleID int
AS
BEGIN
    SET XACT_ABORT ON;

    BEGIN TRANSACTION;

    SET NOCOUNT ON;
    DELETE FROM Common.ApplicationUserRoles
    WHERE AppID = @AppID
      AND RoleID = @RoleID;

    SET NOCOUNT OFF;
    DELETE FROM Common.ApplicationRoles
    WHERE AppID = @AppID
      AND ID = @RoleID;

    COMMIT TRANSACTION;
END
GO
