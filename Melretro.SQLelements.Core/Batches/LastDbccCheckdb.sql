-- When DBCC CHECKDB last ran without errors on the database (1900-01-01 when it never did), as
-- the database's boot page records it.
SET NOCOUNT ON;

DECLARE @database sysname = N'DATABASE_NAME';
DECLARE @dbcc nvarchar(400) = N'DBCC DBINFO(' + QUOTENAME(@database, N'''') + N') WITH TABLERESULTS, NO_INFOMSGS';

CREATE TABLE #dbinfo (ParentObject nvarchar(255), [Object] nvarchar(255), Field nvarchar(255), [Value] nvarchar(255));
INSERT INTO #dbinfo EXEC (@dbcc);

SELECT CAST([Value] AS datetime) AS last_dbcc_checkdb
FROM #dbinfo
WHERE Field = N'dbi_dbccLastKnownGood';

DROP TABLE #dbinfo;
