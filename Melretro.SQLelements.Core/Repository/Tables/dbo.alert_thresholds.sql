-- The thresholds of each alert metric: the row without instance, database or resource is the
-- metric's default, which the alert definitions compare against (metric 5: masks of the
-- database status flags).
IF OBJECT_ID(N'dbo.alert_thresholds', N'U') IS NULL
    CREATE TABLE dbo.alert_thresholds
    (
        alert_threshold_id int IDENTITY(1,1) NOT NULL CONSTRAINT PK_alert_thresholds PRIMARY KEY,
        metric_id     int           NOT NULL,
        instance_id   int           NULL,
        database_id   int           NULL,
        resource_id   int           NULL,
        resource_type nvarchar(256) NULL,
        is_enabled    bit           NOT NULL,
        critical      float         NOT NULL,
        warning       float         NOT NULL,
        informational float         NOT NULL
    );
GO
-- The default threshold of each metric that has none.
INSERT INTO dbo.alert_thresholds (metric_id, is_enabled, critical, warning, informational)
SELECT v.metric_id, 1, v.critical, v.warning, v.informational
FROM (VALUES
    (1, 0, 0, 0), (2, 7, 1, 0), (3, 0, 0, 0), (4, 30, 7, 0), (5, 41216, 740, 24), (6, 0, 0, 0),
    (7, 0, 0, 0), (8, 0, 0, 0), (9, 5000, 2000, 1000), (10, 0, 0, 0), (11, 0, 0, 0), (12, 95, 90, 80),
    (13, 95, 85, 75), (14, 95, 85, 75), (15, 0, 0, 0), (16, 0, 0, 0), (18, 0, 0, 0)
) AS v (metric_id, critical, warning, informational)
WHERE NOT EXISTS (SELECT 1 FROM dbo.alert_thresholds t
                  WHERE t.metric_id = v.metric_id AND t.instance_id IS NULL AND t.database_id IS NULL AND t.resource_id IS NULL);
GO
