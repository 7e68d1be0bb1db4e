-- Records when the discovery last enumerated the domain, and the error it met (NULL: none).
IF OBJECT_ID(N'dbo.p_UpdateDiscoverDomainLastScan', N'P') IS NOT NULL
    DROP PROCEDURE dbo.p_UpdateDiscoverDomainLastScan;
GO
CREATE PROCEDURE dbo.p_UpdateDiscoverDomainLastScan
    @domain_id      int,
    @last_scanned   datetime,
    @last_exception nvarchar(max)
AS
BEGIN
    SET NOCOUNT ON;

    UPDATE dbo.discover_domains
    SET last_discovered = @last_scanned, last_exception = @last_exception
    WHERE domain_id = @domain_id;
END
GO
