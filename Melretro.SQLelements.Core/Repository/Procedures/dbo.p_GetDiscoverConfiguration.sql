-- The discovery settings, in four result sets: the schedule of the browser discovery, the
-- schedule of the network scan, the address ranges and the ports.
IF OBJECT_ID(N'dbo.p_GetDiscoverConfiguration', N'P') IS NOT NULL
    DROP PROCEDURE dbo.p_GetDiscoverConfiguration;
GO
CREATE PROCEDURE dbo.p_GetDiscoverConfiguration
AS
BEGIN
    SET NOCOUNT ON;

    EXEC dbo.p_GetJobSchedule 2, 0;     -- JobType.DiscoverInstancesBrowserService
    EXEC dbo.p_GetJobSchedule 12, 0;    -- JobType.DiscoverInstancesNetworkScan
    EXEC dbo.p_GetDiscoverIpRanges;
    EXEC dbo.p_GetDiscoverIpPorts;
END
GO
