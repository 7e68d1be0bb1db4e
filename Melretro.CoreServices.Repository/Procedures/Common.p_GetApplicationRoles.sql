-- RoleID, Name, Description of every role of the application.
IF OBJECT_ID(N'Common.p_GetApplicationRoles', N'P') IS NOT NULL
    DROP PROCEDURE Common.p_GetApplicationRoles;
GO
CREATE PROCEDURE Common.p_GetApplicationRoles
    @AppID int
AS
BEGIN
    SET NOCOUNT ON;

    SELECT ID AS RoleID, Name, [Description]
    FROM Common.ApplicationRoles
    WHERE AppID = @AppID
    ORDER BY Name;
END
GO
