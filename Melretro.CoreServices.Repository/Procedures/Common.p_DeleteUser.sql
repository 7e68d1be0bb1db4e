-- Removes the user from every application and deletes it logically; p_GroomRepository purges it
-- later. Rows affected: the role grants, memberships and the user.
IF OBJECT_ID(N'Common.p_DeleteUser', N'P') IS NOT NULL
    DROP PROCEDURE Common.p_DeleteUser;
GO
CREATE PROCEDURE Common.p_DeleteUser
    @UserID int
AS
BEGIN
    SET XACT_ABORT ON;

    BEGIN TRANSACTION;

    DELETE FROM Common.ApplicationUserRoles WHERE UserID = @UserID;
    DELETE FROM Common.ApplicationUsers WHERE UserID = @UserID;

    UPDATE Common.Users
    SET Active = 0,
        UTCDeleted = GETUTCDATE()
    WHERE ID = @UserID
      AND UTCDeleted IS NULL;

    COMMIT TRANSACTION;
END
GO
