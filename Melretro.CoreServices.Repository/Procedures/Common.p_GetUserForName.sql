-- One user by name (no row when unknown or deleted); the oldest one if several share the name,
-- as application service users do.
IF OBJECT_ID(N'Common.p_GetUserForName', N'P') IS NOT NULL
    DROP PROCEDURE Common.p_GetUserForName;
GO
CREATE PROCEDURE Common.p_GetUserForName
    @UserName nvarchar(256)
AS
BEGIN
    SET NOCOUNT ON;

    SELECT TOP (1) *
    FROM Common.v_Users
    WHERE UserName = @UserName
      AND UserDeleted IS NULL
    ORDER BY UserID;
END
GO
