-- The databases, not removed, of the instances not removed, with their latest data and log
-- page counts (from the latest capacity sample, else from their files) and their total (else
-- the size collected with the database): what the database lists and top lists show.
IF OBJECT_ID(N'dbo.v_DatabaseSummaries', N'V') IS NOT NULL
    DROP VIEW dbo.v_DatabaseSummaries;
GO
CREATE VIEW dbo.v_DatabaseSummaries
AS
SELECT d.*, i.name AS instance_name,
       ISNULL(c.data_page_count, f.data_page_count) AS data_page_count,
       ISNULL(c.log_page_count, f.log_page_count) AS log_page_count,
       COALESCE(c.data_page_count + c.log_page_count, f.data_page_count + f.log_page_count, d.page_count) AS total_page_count
FROM dbo.databases d
JOIN dbo.instances i ON i.instance_id = d.instance_id
LEFT JOIN (SELECT database_id, data_page_count, log_page_count,
                  ROW_NUMBER() OVER (PARTITION BY database_id ORDER BY [timestamp] DESC, database_capacity_id DESC) AS n
           FROM dbo.database_capacity) c
    ON c.database_id = d.database_id AND c.n = 1
LEFT JOIN (SELECT database_id,
                  SUM(CASE WHEN sql_file_type = 1 THEN 0 ELSE ISNULL(page_count, 0) END) AS data_page_count,
                  SUM(CASE WHEN sql_file_type = 1 THEN ISNULL(page_count, 0) ELSE 0 END) AS log_page_count
           FROM dbo.database_files
           WHERE removed IS NULL
           GROUP BY database_id) f
    ON f.database_id = d.database_id
WHERE d.removed IS NULL AND i.deleted_date IS NULL;
GO
