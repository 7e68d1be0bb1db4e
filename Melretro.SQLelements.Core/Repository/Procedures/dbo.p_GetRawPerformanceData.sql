-- The raw counter values stored for the instance's objects.
IF OBJECT_ID(N'dbo.p_GetRawPerformanceData', N'P') IS NOT NULL
    DROP PROCEDURE dbo.p_GetRawPerformanceData;
GO
CREATE PROCEDURE dbo.p_GetRawPerformanceData
    @instance_id int
AS
BEGIN
    SET NOCOUNT ON;

    SELECT raw_performance_data_id, instance_id, metric_id, object_id, value, [timestamp]
    FROM dbo.raw_performance_data
    WHERE instance_id = @instance_id;
END
GO
