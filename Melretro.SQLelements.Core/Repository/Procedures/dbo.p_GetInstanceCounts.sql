-- Counts of the instances: registered, discovered (not registered) and removed ones, and of the
-- registered enabled ones those up (connected) and down (a failed check), and the disabled ones.
IF OBJECT_ID(N'dbo.p_GetInstanceCounts', N'P') IS NOT NULL
    DROP PROCEDURE dbo.p_GetInstanceCounts;
GO
CREATE PROCEDURE dbo.p_GetInstanceCounts
AS
BEGIN
    SET NOCOUNT ON;

    SELECT COUNT(CASE WHEN deleted_date IS NULL AND registered_date IS NOT NULL THEN 1 END) AS registered,
           COUNT(CASE WHEN deleted_date IS NULL AND registered_date IS NULL THEN 1 END) AS discovered,
           COUNT(CASE WHEN deleted_date IS NOT NULL THEN 1 END) AS removed,
           COUNT(CASE WHEN deleted_date IS NULL AND registered_date IS NOT NULL AND enabled = 1 AND availability = 1 THEN 1 END) AS up,
           COUNT(CASE WHEN deleted_date IS NULL AND registered_date IS NOT NULL AND enabled = 1 AND availability > 1 THEN 1 END) AS down,
           COUNT(CASE WHEN deleted_date IS NULL AND registered_date IS NOT NULL AND enabled = 0 THEN 1 END) AS disabled
    FROM dbo.instances;
END
GO
