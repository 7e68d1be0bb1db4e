-- Alerts raised, keyed by metric and instance, database or instance resource (resource_type
-- 'VOLUME': a volume_id). An alert is open until its condition clears (utc_ended); a user may
-- clear (acknowledge) it before (utc_cleared).
IF OBJECT_ID(N'dbo.alerts', N'U') IS NULL
    CREATE TABLE dbo.alerts
    (
        alert_id       int IDENTITY(1,1) NOT NULL CONSTRAINT PK_alerts PRIMARY KEY,
        metric_id      int           NOT NULL,
        instance_id    int           NULL,
        database_id    int           NULL,
        resource_id    int           NULL,
        resource_type  nvarchar(256) NULL,
        severity       int           NOT NULL,
        reported_value float         NULL,
        job_type       int           NOT NULL,
        utc_started    datetime      NOT NULL CONSTRAINT DF_alerts_utc_started DEFAULT GETUTCDATE(),
        utc_updated    datetime      NOT NULL CONSTRAINT DF_alerts_utc_updated DEFAULT GETUTCDATE(),
        utc_cleared    datetime      NULL,
        utc_ended      datetime      NULL
    );
GO
