-- The IPv4 address ranges the network discovery scans (addresses as numbers), with the probes
-- it uses there and the account it probes as (password encrypted).
IF OBJECT_ID(N'dbo.discover_ip_ranges', N'U') IS NULL
    CREATE TABLE dbo.discover_ip_ranges
    (
        iprange_id    int IDENTITY(1,1) NOT NULL CONSTRAINT PK_discover_ip_ranges PRIMARY KEY,
        iprange_start bigint        NOT NULL,
        iprange_end   bigint        NOT NULL,
        enabled       bit           NOT NULL,
        [user]        nvarchar(256) NULL,
        password      nvarchar(max) NULL,
        scan_browser  bit           NOT NULL,
        scan_tcp      bit           NOT NULL,
        scan_registry bit           NOT NULL,
        scan_wmi      bit           NOT NULL,
        scan_scm      bit           NOT NULL,
        last_scanned  datetime      NULL
    );
GO
