-- How many databases the instances in @instance_ids, a comma separated list of instance ids
-- (empty: none), have.
IF OBJECT_ID(N'dbo.p_GetDatabaseCountForInstances', N'P') IS NOT NULL
    DROP PROCEDURE dbo.p_GetDatabaseCountForInstances;
GO
CREATE PROCEDURE dbo.p_GetDatabaseCountForInstances
    @instance_ids nvarchar(max)
AS
BEGIN
    SET NOCOUNT ON;

    SELECT COUNT(*)
    FROM dbo.v_DatabaseSummaries
    WHERE N',' + @instance_ids + N',' LIKE N'%,' + CAST(instance_id AS nvarchar(12)) + N',%';
END
GO
