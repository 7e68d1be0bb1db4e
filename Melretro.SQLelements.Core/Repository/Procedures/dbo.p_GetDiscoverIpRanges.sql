-- The address ranges the network discovery scans.
IF OBJECT_ID(N'dbo.p_GetDiscoverIpRanges', N'P') IS NOT NULL
    DROP PROCEDURE dbo.p_GetDiscoverIpRanges;
GO
CREATE PROCEDURE dbo.p_GetDiscoverIpRanges
AS
BEGIN
    SET NOCOUNT ON;

    SELECT iprange_id, iprange_start, iprange_end, enabled, [user], password, scan_browser, scan_tcp, scan_registry,
           scan_wmi, scan_scm, last_scanned
    FROM dbo.discover_ip_ranges
    ORDER BY iprange_start;
END
GO
