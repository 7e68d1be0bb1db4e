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
