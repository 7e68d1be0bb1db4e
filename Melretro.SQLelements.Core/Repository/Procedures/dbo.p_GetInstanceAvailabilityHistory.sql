-- The availability checks of the instance kept in the repository, oldest first.
IF OBJECT_ID(N'dbo.p_GetInstanceAvailabilityHistory', N'P') IS NOT NULL
    DROP PROCEDURE dbo.p_GetInstanceAvailabilityHistory;
GO
CREATE PROCEDURE dbo.p_GetInstanceAvailabilityHistory
    @instance_id int
AS
BEGIN
    SET NOCOUNT ON;

    SELECT instance_availability_history_id, instance_id, response_time, availability, availability_code, availability_date
    FROM dbo.instance_availability_history
    WHERE instance_id = @instance_id
    ORDER BY availability_date, instance_availability_history_id;
END
GO
