-- Records a successful availability check of the instance: connected, answering in
-- @response_time milliseconds.
IF OBJECT_ID(N'dbo.p_UpdateInstanceResponseTime', N'P') IS NOT NULL
    DROP PROCEDURE dbo.p_UpdateInstanceResponseTime;
GO
CREATE PROCEDURE dbo.p_UpdateInstanceResponseTime
    @instance_id   int,
    @response_time bigint
AS
BEGIN
    SET NOCOUNT ON;

    DECLARE @now datetime = GETUTCDATE();

    UPDATE dbo.instances
    SET response_time = @response_time, availability = 1, availability_code = 0, availability_date = @now
    WHERE instance_id = @instance_id;

    IF @@ROWCOUNT > 0
        INSERT INTO dbo.instance_availability_history (instance_id, response_time, availability, availability_code, availability_date)
        VALUES (@instance_id, @response_time, 1, 0, @now);
END
GO
