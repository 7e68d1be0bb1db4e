-- One user by Id (no row when unknown or deleted).
IF OBJECT_ID(N'Common.p_GetUser', N'P') IS NOT NULL
    DROP PROCEDURE Common.p_GetUser;
GO
CREATE PROCEDURE Common.p_GetUser
    @UserID int
AS
BEGIN
    SET NOCOUNT ON;

    SELECT *
    FROM Common.v_Users
    WHERE UserID = @UserID
      AND UserDeleted IS NULL;
END
GO
