-- The Active Directory domains the discovery knows.
IF OBJECT_ID(N'dbo.p_GetDomains', N'P') IS NOT NULL
    DROP PROCEDURE dbo.p_GetDomains;
GO
CREATE PROCEDURE dbo.p_GetDomains
AS
BEGIN
    SET NOCOUNT ON;

    SELECT domain_id, name, dns_name, parent, forest, user_name, password, authtype, enabled, last_discovered, last_exception
    FROM dbo.discover_domains
    ORDER BY name;
END
GO
