-- Records when the job last ran.
IF OBJECT_ID(N'dbo.p_UpdateJobScheduleLastRun', N'P') IS NOT NULL
    DROP PROCEDURE dbo.p_UpdateJobScheduleLastRun;
GO
CREATE PROCEDURE dbo.p_UpdateJobScheduleLastRun
    @job_type    int,
    @instance_id int,
    @last_run    datetime
AS
BEGIN
    SET NOCOUNT ON;

    UPDATE dbo.job_schedules SET last_run = @last_run WHERE job_type = @job_type AND instance_id = @instance_id;
END
GO
