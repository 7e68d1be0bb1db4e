-- Stores the raw value of a counter (@metric_id a PerformanceMetric) of one of the instance's
-- objects, in place of the previous one; returns its id.
IF OBJECT_ID(N'dbo.p_InsertUpdateRawPerformanceData', N'P') IS NOT NULL
    DROP PROCEDURE dbo.p_InsertUpdateRawPerformanceData;
GO
CREATE PROCEDURE dbo.p_InsertUpdateRawPerformanceData
    @instance_id             int,
    @metric_id               int,
    @object_id               int,
    @value                   bigint,
    @timestamp               bigint,
    @raw_performance_data_id int OUTPUT
AS
BEGIN
    SET NOCOUNT ON;

    SET @raw_performance_data_id = NULL;
    SELECT @raw_performance_data_id = raw_performance_data_id
    FROM dbo.raw_performance_data
    WHERE instance_id = @instance_id AND metric_id = @metric_id AND object_id = @object_id;

    IF @raw_performance_data_id IS NULL
    BEGIN
        INSERT INTO dbo.raw_performance_data (instance_id, metric_id, object_id, value, [timestamp])
        VALUES (@instance_id, @metric_id, @object_id, @value, @timestamp);
        SET @raw_performance_data_id = SCOPE_IDENTITY();
    END
    ELSE
        UPDATE dbo.raw_performance_data
        SET value = @value, [timestamp] = @timestamp, last_update = GETUTCDATE()
        WHERE raw_performance_data_id = @raw_performance_data_id;
END
GO
