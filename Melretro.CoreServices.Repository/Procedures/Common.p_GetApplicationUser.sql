-- p_GetApplicationUsers for one user (empty result sets when not in the application).
IF OBJECT_ID(N'Common.p_GetApplicationUser', N'P') IS NOT NULL
    DROP PROCEDURE Common.p_GetApplicationUser;
GO
CREATE PROCEDURE Common.p_GetApplicationUser
    @AppID  int,
    @UserID int
AS
BEGIN
    SET NOCOUNT ON;

    EXEC Common.p_GetApplicationUsers @AppID = @AppID, @UserID = @UserID;
END
GO
