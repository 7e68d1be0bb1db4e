-- Records when the job was last started by its schedule.
IF OBJECT_ID(N'dbo.p_UpdateJobScheduleLastRunScheduled', N'P') IS NOT NULL
    DROP PROCEDURE dbo.p_UpdateJobScheduleLastRunScheduled;
GO
CREATE PROCEDURE dbo.p_UpdateJobScheduleLastRunScheduled
    @job_type           int,
    @instance_id        int,
    @last_run_scheduled datetime
AS
BEGIN
    SET NOCOUNT ON;

    UPDATE dbo.job_schedules SET last_run_scheduled = @last_run_scheduled WHERE job_type = @job_type AND instance_id = @instance_id;
END
GO
