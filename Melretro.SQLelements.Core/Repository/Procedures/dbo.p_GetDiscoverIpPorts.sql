-- The TCP ports the discovery may probe.
IF OBJECT_ID(N'dbo.p_GetDiscoverIpPorts', N'P') IS NOT NULL
    DROP PROCEDURE dbo.p_GetDiscoverIpPorts;
GO
CREATE PROCEDURE dbo.p_GetDiscoverIpPorts
AS
BEGIN
    SET NOCOUNT ON;

    SELECT port, enabled FROM dbo.discover_ports ORDER BY port;
END
GO
