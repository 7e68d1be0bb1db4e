-- Sets up the Core Services application @AppID: its roles 'admin' and 'user', and the initial
-- users from @UserXML (<Users><User>name</User>...</Users>) as administrators (type M, unless a
-- user of that name exists already) holding both roles. Safe to run on every start.
-- Rows affected: roles, users, memberships and role grants added.
IF OBJECT_ID(N'Common.p_InitializeCoreServices', N'P') IS NOT NULL
    DROP PROCEDURE Common.p_InitializeCoreServices;
GO
CREATE PROCEDURE Common.p_InitializeCoreServices
    @AppID   int,
    @UserXML nvarchar(max)
AS
BEGIN
    SET XACT_ABORT ON;
    SET NOCOUNT ON;

    DECLARE @xml xml = @UserXML;
    DECLARE @names TABLE (Name nvarchar(256) NOT NULL);

    INSERT INTO @names (Name)
    SELECT DISTINCT n.value('.', 'nvarchar(256)')
    FROM @xml.nodes('/Users/User') AS x(n);

    DELETE FROM @names WHERE LEN(Name) = 0;

    BEGIN TRANSACTION;

    -- Core Services initializes on every start and on requests without credentials: one at a time.
    DECLARE @Locked int;
    SELECT @Locked = ID FROM Common.Applications WITH (UPDLOCK, HOLDLOCK) WHERE ID = @AppID;

    SET NOCOUNT OFF;

    IF NOT EXISTS (SELECT 1 FROM Common.ApplicationRoles WHERE AppID = @AppID AND Name = N'admin')
        INSERT INTO Common.ApplicationRoles (AppID, Name, [Description])
        VALUES (@AppID, N'admin', N'Administers Core Services');

    IF NOT EXISTS (SELECT 1 FROM Common.ApplicationRoles WHERE AppID = @AppID AND Name = N'user')
        INSERT INTO Common.ApplicationRoles (AppID, Name, [Description])
        VALUES (@AppID, N'user', N'Uses Core Services');

    INSERT INTO Common.Users ([Type], Name)
    SELECT N'M', n.Name
    FROM @names n
    WHERE NOT EXISTS (SELECT 1 FROM Common.Users u WHERE u.Name = n.Name AND u.UTCDeleted IS NULL);

    INSERT INTO Common.ApplicationUsers (AppID, UserID)
    SELECT @AppID, u.ID
    FROM Common.Users u
    JOIN @names n ON n.Name = u.Name
    WHERE u.UTCDeleted IS NULL
      AND NOT EXISTS (SELECT 1 FROM Common.ApplicationUsers au WHERE au.AppID = @AppID AND au.UserID = u.ID);

    INSERT INTO Common.ApplicationUserRoles (AppID, UserID, RoleID)
    SELECT @AppID, u.ID, r.ID
    FROM Common.Users u
    JOIN @names n ON n.Name = u.Name
    JOIN Common.ApplicationRoles r ON r.AppID = @AppID AND r.Name IN (N'admin', N'user')
    WHERE u.UTCDeleted IS NULL
      AND NOT EXISTS (SELECT 1 FROM Common.ApplicationUserRoles ur
                      WHERE ur.AppID = @AppID AND ur.UserID = u.ID AND ur.RoleID = r.ID);

    COMMIT TRANSACTION;
END
GO
