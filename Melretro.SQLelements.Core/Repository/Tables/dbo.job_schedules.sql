-- When each job runs, per job type and instance (instance_id 0 for the jobs that are not
-- per-instance). The jobs insert their default schedule on first use.
IF OBJECT_ID(N'dbo.job_schedules', N'U') IS NULL
    CREATE TABLE dbo.job_schedules
    (
        job_type           int      NOT NULL,
        instance_id        int      NOT NULL,
        active             bit      NOT NULL,
        run_every          int      NOT NULL,
        use_interval       bit      NOT NULL,
        run_at_time        datetime NULL,
        days_of_week       int      NOT NULL,
        last_run           datetime NULL,
        last_run_scheduled datetime NULL,
        CONSTRAINT PK_job_schedules PRIMARY KEY (job_type, instance_id)
    );
GO
-- The discovery configuration reads and sets the schedules of the browser discovery (job type 2)
-- and of the network scan (12) before those jobs first ran: they start as the jobs' defaults,
-- daily and never (no day, 03:00 local time).
IF NOT EXISTS (SELECT 1 FROM dbo.job_schedules WHERE job_type = 2 AND instance_id = 0)
    INSERT INTO dbo.job_schedules (job_type, instance_id, active, run_every, use_interval, run_at_time, days_of_week)
    VALUES (2, 0, 1, 86400, 1, NULL, 0);
IF NOT EXISTS (SELECT 1 FROM dbo.job_schedules WHERE job_type = 12 AND instance_id = 0)
    INSERT INTO dbo.job_schedules (job_type, instance_id, active, run_every, use_interval, run_at_time, days_of_week)
    VALUES (12, 0, 1, 0, 0, DATEADD(minute, DATEDIFF(minute, GETDATE(), GETUTCDATE()), '1970-01-01T03:00:00'), 0);
GO
