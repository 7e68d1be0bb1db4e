-- Stores the schedule of the job type for the instance as p_UpdateJobSchedule does and returns
-- it.
IF OBJECT_ID(N'dbo.p_InsertJobSchedule', N'P') IS NOT NULL
    DROP PROCEDURE dbo.p_InsertJobSchedule;
GO
CREATE PROCEDURE dbo.p_InsertJobSchedule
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

    EXEC dbo.p_UpdateJobSchedule @job_type, @instance_id, @active, @run_every, @use_interval, @run_at_time, @days_of_week;
    EXEC dbo.p_GetJobSchedule @job_type, @instance_id;
END
GO
