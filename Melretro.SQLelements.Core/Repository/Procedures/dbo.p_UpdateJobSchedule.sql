-- Stores the schedule of the job type for the instance, adding it when missing (its last run
-- times stay).
IF OBJECT_ID(N'dbo.p_UpdateJobSchedule', N'P') IS NOT NULL
    DROP PROCEDURE dbo.p_UpdateJobSchedule;
GO
CREATE PROCEDURE dbo.p_UpdateJobSchedule
    @job_type     int,
    @instance_id  int,
    @active       bit,
    @run_every    int,
    @use_interval bit,
    @run_at_time  datetime,
    @days_of_week int
AS
BEGIN
    SET NOCOUNT ON;

    UPDATE dbo.job_schedules
    SET active = @active, run_every = @run_every, use_interval = @use_interval, run_at_time = @run_at_time,
        days_of_week = @days_of_week
    WHERE job_type = @job_type AND instance_id = @instance_id;

    IF @@ROWCOUNT = 0
        INSERT INTO dbo.job_schedules (job_type, instance_id, active, run_every, use_interval, run_at_time, days_of_week)
        VALUES (@job_type, @instance_id, @active, @run_every, @use_interval, @run_at_time, @days_of_week);
END
GO
