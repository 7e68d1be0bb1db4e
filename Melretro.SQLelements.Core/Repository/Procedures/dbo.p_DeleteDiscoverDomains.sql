-- Deletes the domains in @ids, <Ids><Id>id</Id>...</Ids>.
IF OBJECT_ID(N'dbo.p_DeleteDiscoverDomains', N'P') IS NOT NULL
    DROP PROCEDURE dbo.p_DeleteDiscoverDomains;
GO
CREATE PROCEDURE dbo.p_DeleteDiscoverDomains
    @ids nvarchar(max)
AS
BEGIN
    SET NOCOUNT ON;

    DECLARE @xml xml = @ids;

    DELETE FROM dbo.discover_domains
    WHERE domain_id IN (SELECT n.value('.', 'int') FROM @xml.nodes('/Ids/Id') AS x(n));
END
GO
