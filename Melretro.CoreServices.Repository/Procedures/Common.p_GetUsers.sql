-- Every user that is not deleted, all types (the caller keeps type U).
IF OBJECT_ID(N'Common.p_GetUsers', N'P') IS NOT NULL
    DROP PROCEDURE Common.p_GetUsers;
GO
CREATE PROCEDURE Common.p_GetUsers
AS
BEGIN
    SET NOCOUNT ON;

    SELECT *
    FROM Common.v_Users
    WHERE UserDeleted IS NULL
    ORDER BY UserID;
END
GO
