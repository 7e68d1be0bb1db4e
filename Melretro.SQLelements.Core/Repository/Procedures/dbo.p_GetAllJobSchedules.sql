-- Every job schedule.
IF OBJECT_ID(N'dbo.p_GetAllJobSchedules', N'P') IS NOT NULL
    DROP PROCEDURE dbo.p_GetAllJobSchedules;
GO
CREATE PROCEDURE dbo.p_GetAllJobSchedules
AS
BEGIN
    SET NOCOUNT ON;

    SELECT job_type, instance_id, active, run_every, use_interval, run_at_time, days_of_week, last_run, last_run_scheduled
    FROM dbo.job_schedules
    ORDER BY instance_id, job_type;
END
GO
