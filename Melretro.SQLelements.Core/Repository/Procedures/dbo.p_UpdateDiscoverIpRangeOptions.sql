-- Sets which probes the network discovery uses, on every address range.
IF OBJECT_ID(N'dbo.p_UpdateDiscoverIpRangeOptions', N'P') IS NOT NULL
    DROP PROCEDURE dbo.p_UpdateDiscoverIpRangeOptions;
GO
CREATE PROCEDURE dbo.p_UpdateDiscoverIpRangeOptions
    @scan_browser  bit,
    @scan_tcp      bit,
    @scan_registry bit,
    @scan_wmi      bit,
    @scan_scm      bit
AS
BEGIN
    SET NOCOUNT ON;

    UPDATE dbo.discover_ip_ranges
    SET scan_browser = @scan_browser, scan_tcp = @scan_tcp, scan_registry = @scan_registry, scan_wmi = @scan_wmi,
        scan_scm = @scan_scm;
END
GO
