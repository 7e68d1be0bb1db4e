-- Every instance in the columns Instance reads (deleted: removed from monitoring).
IF OBJECT_ID(N'dbo.v_Instances', N'V') IS NOT NULL
    DROP VIEW dbo.v_Instances;
GO
CREATE VIEW dbo.v_Instances
AS
SELECT i.*, CAST(CASE WHEN i.deleted_date IS NULL THEN 0 ELSE 1 END AS bit) AS deleted
FROM dbo.instances i;
GO
