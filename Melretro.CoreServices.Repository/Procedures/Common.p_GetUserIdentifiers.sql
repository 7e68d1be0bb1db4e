-- Runs under the login being authenticated. First result set: one bit, whether the login is a
-- sysadmin. Second: the names the login maps to, the login name and, when it differs, the name
-- of its database user in the repository. Every login with access to the repository may run it.
IF OBJECT_ID(N'Common.p_GetUserIdentifiers', N'P') IS NOT NULL
    DROP PROCEDURE Common.p_GetUserIdentifiers;
GO
CREATE PROCEDURE Common.p_GetUserIdentifiers
AS
BEGIN
    SET NOCOUNT ON;

    SELECT CAST(ISNULL(IS_SRVROLEMEMBER(N'sysadmin'), 0) AS bit) AS IsAdmin;

    SELECT SUSER_SNAME() AS Name
    UNION ALL
    SELECT USER_NAME()
    WHERE USER_NAME() <> SUSER_SNAME();
END
GO
GRANT EXECUTE ON Common.p_GetUserIdentifiers TO public;
GO
