-- Totals over the availability checks of the instance kept in the repository: how many, their
-- response times, and how many found it connected.
IF OBJECT_ID(N'dbo.p_GetInstanceAvailabilityHistoryAggregates', N'P') IS NOT NULL
    DROP PROCEDURE dbo.p_GetInstanceAvailabilityHistoryAggregates;
GO
CREATE PROCEDURE dbo.p_GetInstanceAvailabilityHistoryAggregates
    @instance_id int
AS
BEGIN
    SET NOCOUNT ON;

    SELECT COUNT(*) AS total_records,
           ISNULL(SUM(response_time), 0) AS total_response_time,
           COUNT(CASE WHEN availability = 1 THEN 1 END) AS total_available
    FROM dbo.instance_availability_history
    WHERE instance_id = @instance_id;
END
GO
