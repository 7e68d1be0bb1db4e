-- A light round trip through the instance's catalog; the collector times it.
SET NOCOUNT ON;

SELECT COUNT(*) AS database_count
FROM sys.databases;
