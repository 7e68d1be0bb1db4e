-- Adds an address range and returns its id, unless it overlaps another: then @error_code tells
-- how (1 its start, 2 its end lies in another range, 3 it contains another) and nothing is
-- added. @error_code 0: added.
IF OBJECT_ID(N'dbo.p_InsertDiscoverIpRange', N'P') IS NOT NULL
    DROP PROCEDURE dbo.p_InsertDiscoverIpRange;
GO
CREATE PROCEDURE dbo.p_InsertDiscoverIpRange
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
    @error_code    int OUTPUT,
    @iprange_id    int OUTPUT
AS
BEGIN
    SET NOCOUNT ON;

    SET @iprange_id = NULL;
    SET @error_code = CASE
        WHEN EXISTS (SELECT 1 FROM dbo.discover_ip_ranges WHERE @iprange_start BETWEEN iprange_start AND iprange_end) THEN 1
        WHEN EXISTS (SELECT 1 FROM dbo.discover_ip_ranges WHERE @iprange_end BETWEEN iprange_start AND iprange_end) THEN 2
        WHEN EXISTS (SELECT 1 FROM dbo.discover_ip_ranges WHERE iprange_start BETWEEN @iprange_start AND @iprange_end) THEN 3
        ELSE 0 END;

    IF @error_code <> 0
        RETURN;

    INSERT INTO dbo.discover_ip_ranges (iprange_start, iprange_end, enabled, [user], password, scan_browser, scan_tcp,
        scan_registry, scan_wmi, scan_scm)
    VALUES (@iprange_start, @iprange_end, @enabled, @user, @password, @scan_browser, @scan_tcp,
        @scan_registry, @scan_wmi, @scan_scm);
    SET @iprange_id = SCOPE_IDENTITY();
END
GO
