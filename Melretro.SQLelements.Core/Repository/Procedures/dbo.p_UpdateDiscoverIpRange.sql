-- Changes an address range, unless it would overlap another: then @error_code tells how (as
-- p_InsertDiscoverIpRange does) and nothing is changed. @error_code 0: changed.
IF OBJECT_ID(N'dbo.p_UpdateDiscoverIpRange', N'P') IS NOT NULL
    DROP PROCEDURE dbo.p_UpdateDiscoverIpRange;
GO
CREATE PROCEDURE dbo.p_UpdateDiscoverIpRange
    @iprange_id    int,
    @iprange_start bigint,
    @iprange_end   bigint,
    @enabled       bit,
    @user          nvarchar(256),
    @password      nvarchar(max),
    @scan_browser  bit,
    @scan_tcp      bit,
    @scan_registry bit,
    @scan_wmi      bit,
    @scan_scm      bit,
    @error_code    int OUTPUT
AS
BEGIN
    SET NOCOUNT ON;

    SET @error_code = CASE
        WHEN EXISTS (SELECT 1 FROM dbo.discover_ip_ranges WHERE iprange_id <> @iprange_id AND @iprange_start BETWEEN iprange_start AND iprange_end) THEN 1
        WHEN EXISTS (SELECT 1 FROM dbo.discover_ip_ranges WHERE iprange_id <> @iprange_id AND @iprange_end BETWEEN iprange_start AND iprange_end) THEN 2
        WHEN EXISTS (SELECT 1 FROM dbo.discover_ip_ranges WHERE iprange_id <> @iprange_id AND iprange_start BETWEEN @iprange_start AND @iprange_end) THEN 3
        ELSE 0 END;

    IF @error_code <> 0
        RETURN;

    UPDATE dbo.discover_ip_ranges
    SET iprange_start = @iprange_start, iprange_end = @iprange_end, enabled = @enabled, [user] = @user,
        password = @password, scan_browser = @scan_browser, scan_tcp = @scan_tcp, scan_registry = @scan_registry,
        scan_wmi = @scan_wmi, scan_scm = @scan_scm
    WHERE iprange_id = @iprange_id;
END
GO
