-- Deletes the address ranges in @ids, <Ids><Id>id</Id>...</Ids>.
IF OBJECT_ID(N'dbo.p_DeleteDiscoverIpRanges', N'P') IS NOT NULL
    DROP PROCEDURE dbo.p_DeleteDiscoverIpRanges;
GO
CREATE PROCEDURE dbo.p_DeleteDiscoverIpRanges
    @ids nvarchar(max)
AS
BEGIN
    SET NOCOUNT ON;

    DECLARE @xml xml = @ids;

    DELETE FROM dbo.discover_ip_ranges
    WHERE iprange_id IN (SELECT n.value('.', 'int') FROM @xml.nodes('/Ids/Id') AS x(n));
END
GO
