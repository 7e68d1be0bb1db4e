-- Creates a role and returns RoleID, Name, Description; no row when the application is unknown
-- or deleted, an error when it has a role of that name already.
IF OBJECT_ID(N'Common.p_CreateApplicationRole', N'P') IS NOT NULL
    DROP PROCEDURE Common.p_CreateApplicationRole;
GO
CREATE PROCEDURE Common.p_CreateApplicationRole
    @AppID       int,
    @Name        nvarchar(128),
    @Description nvarchar(1024) = NULL
AS
BEGIN
    SET NOCOUNT ON;

    IF NOT EXISTS (SELECT 1 FROM Common.Applications WHERE ID = @AppID AND UTCDeleted IS NULL)
        RETURN;

    IF EXISTS (SELECT 1 FROM Common.ApplicationRoles WHERE AppID = @AppID AND Name = @Name)
    BEGIN
        RAISERROR(N'Application %d already has a role named %s.', 16, 1, @AppID, @Name);
        RETURN;
    END

    INSERT INTO Common.ApplicationRoles (AppID, Name, [Description])
    VALUES (@AppID, @Name, ISNULL(@Description, N''));

    SELECT ID AS RoleID, Name, [Description]
    FROM Common.ApplicationRoles
    WHERE ID = SCOPE_IDENTITY();
END
GO
