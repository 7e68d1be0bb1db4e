-- The instance's configuration options (sp_configure).
SET NOCOUNT ON;

SELECT configuration_id,
       CAST(name AS nvarchar(35)) AS name,
       CAST(value AS int) AS value,
       CAST(minimum AS int) AS minimum,
       CAST(maximum AS int) AS maximum,
       CAST(value_in_use AS int) AS value_in_use,
       CAST(description AS nvarchar(255)) AS description
FROM sys.configurations
ORDER BY configuration_id;
