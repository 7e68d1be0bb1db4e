-- Sets how often, in seconds, the job type runs, for every instance.
IF OBJECT_ID(N'dbo.p_UpdateJobScheduleInterval', N'P') IS NOT NULL
    DROP PROCEDURE dbo.p_UpdateJobScheduleInterval;
GO
CREATE PROCEDURE dbo.p_UpdateJobScheduleInterval
    @job_type  int,
    @run_every int
AS
BEGIN
    SET NOCOUNT ON;

    UPDATE dbo.job_schedules SET run_every = @run_every WHERE job_type = @job_type;
END
GO
