-- The users of an application, or only @UserID when given, in two result sets: the users
-- (v_Users columns, by UserID), then their roles (ApplicationId, UserId, RoleId, Name,
-- Description) sorted by user, as RepositoryHelper.LoadApplicationUsers reads them.
IF OBJECT_ID(N'Common.p_GetApplicationUsers', N'P') IS NOT NULL
    DROP PROCEDURE Common.p_GetApplicationUsers;
GO
CREATE PROCEDURE Common.p_GetApplicationUsers
    @AppID  int,
    @UserID int = NULL
AS
BEGIN
    SET NOCOUNT ON;

    SELECT u.*
    FROM Common.ApplicationUsers au
    JOIN Common.v_Users u ON u.UserID = au.UserID
    WHERE au.AppID = @AppID
      AND (@UserID IS NULL OR au.UserID = @UserID)
      AND u.UserDeleted IS NULL
    ORDER BY u.UserID;

    SELECT ur.AppID AS ApplicationId, ur.UserID AS UserId, r.ID AS RoleId, r.Name, r.[Description]
    FROM Common.ApplicationUserRoles ur
    JOIN Common.ApplicationRoles r ON r.ID = ur.RoleID
    JOIN Common.Users u ON u.ID = ur.UserID
    WHERE ur.AppID = @AppID
      AND (@UserID IS NULL OR ur.UserID = @UserID)
      AND u.UTCDeleted IS NULL
    ORDER BY ur.UserID, r.Name;
END
GO
