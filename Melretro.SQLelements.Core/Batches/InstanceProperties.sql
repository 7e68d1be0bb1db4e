-- The instance's properties, one name/value row each.
SET NOCOUNT ON;

SELECT CAST(N'IsClustered' AS nvarchar(128)) AS name, CAST(SERVERPROPERTY('IsClustered') AS nvarchar(512)) AS value
UNION ALL
SELECT N'IsCaseSensitive', CASE CAST(SERVERPROPERTY('ComparisonStyle') AS int) & 1 WHEN 1 THEN N'0' ELSE N'1' END
UNION ALL
SELECT N'IsIntegratedSecurityOnly', CAST(SERVERPROPERTY('IsIntegratedSecurityOnly') AS nvarchar(512))
UNION ALL
SELECT N'Edition', CAST(SERVERPROPERTY('Edition') AS nvarchar(512))
UNION ALL
SELECT N'ProductVersion', CAST(SERVERPROPERTY('ProductVersion') AS nvarchar(512))
UNION ALL
SELECT N'WindowsVersion', CAST(LTRIM(SUBSTRING(@@VERSION, CHARINDEX(N' on ', @@VERSION) + 4, 512)) AS nvarchar(512))
UNION ALL
SELECT N'Collation', CAST(SERVERPROPERTY('Collation') AS nvarchar(512))
UNION ALL
SELECT N'Port', CAST(CONNECTIONPROPERTY('local_tcp_port') AS nvarchar(512));
