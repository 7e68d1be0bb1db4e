-- Records when the network discovery last scanned the address range.
IF OBJECT_ID(N'dbo.p_UpdateDiscoverIpRangeLastScan', N'P') IS NOT NULL
    DROP PROCEDURE dbo.p_UpdateDiscoverIpRangeLastScan;
GO
CREATE PROCEDURE dbo.p_UpdateDiscoverIpRangeLastScan
    @iprange_id   int,
    @last_scanned datetime
AS
BEGIN
    SET NOCOUNT ON;

    UPDATE dbo.discover_ip_ranges SET last_scanned = @last_scanned WHERE iprange_id = @iprange_id;
END
GO
