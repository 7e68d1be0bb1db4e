-- p_GetApplicationUsers for the member of the application with this name (no result sets when
-- there is none).
IF OBJECT_ID(N'Common.p_GetApplicationUserForName', N'P') IS NOT NULL
    DROP PROCEDURE Common.p_GetApplicationUserForName;
GO
CREATE PROCEDURE Common.p_GetApplicationUserForName
    @AppID int,
    @Name  nvarchar(256)
AS
BEGIN
    SET NOCOUNT ON;

    DECLARE @UserID int;

    SELECT TOP (1) @UserID = u.ID
    FROM Common.Users u
    JOIN Common.ApplicationUsers au ON au.UserID = u.ID
    WHERE au.AppID = @AppID
      AND u.Name = @Name
      AND u.UTCDeleted IS NULL
    ORDER BY u.ID;

    IF @UserID IS NULL
        RETURN;

    EXEC Common.p_GetApplicationUsers @AppID = @AppID, @UserID = @UserID;
END
GO
