-- How many pages (data and log) each database grew by over the capacity samples kept: its
-- latest sample less its earliest.
IF OBJECT_ID(N'dbo.v_DatabaseGrowth', N'V') IS NOT NULL
    DROP VIEW dbo.v_DatabaseGrowth;
GO
CREATE VIEW dbo.v_DatabaseGrowth
AS
SELECT database_id,
       SUM(CASE WHEN newest = 1 THEN pages ELSE 0 END) - SUM(CASE WHEN oldest = 1 THEN pages ELSE 0 END) AS growth_page_count
FROM (SELECT database_id, data_page_count + log_page_count AS pages,
             ROW_NUMBER() OVER (PARTITION BY database_id ORDER BY [timestamp] DESC, database_capacity_id DESC) AS newest,
             ROW_NUMBER() OVER (PARTITION BY database_id ORDER BY [timestamp], database_capacity_id) AS oldest
      FROM dbo.database_capacity) c
GROUP BY database_id;
GO
