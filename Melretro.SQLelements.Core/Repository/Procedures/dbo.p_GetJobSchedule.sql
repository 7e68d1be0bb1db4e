-- The schedule of the job type for the instance (0: not per instance), or no row.
IF OBJECT_ID(N'dbo.p_GetJobSchedule', N'P') IS NOT NULL
    DROP PROCEDURE dbo.p_GetJobSchedule;
GO
CREATE PROCEDURE dbo.p_GetJobSchedule
    @job_type    int,
    @instance_id int
AS
BEGIN
    SET NOCOUNT ON;

    SELECT job_type, instance_id, active, run_every, use_interval, run_at_time, days_of_week, last_run, last_run_scheduled
    FROM dbo.job_schedules
    WHERE job_type = @job_type AND instance_id = @instance_id;
END
GO
