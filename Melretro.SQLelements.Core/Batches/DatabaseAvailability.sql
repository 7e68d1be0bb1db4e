-- Each database's state and size, with its status as flags: 16 standby, 32 restoring, 64
-- recovery pending, 128 recovering, 256 suspect, 512 offline, 1024 read only, 2048 restricted
-- (dbo use only), 4096 single user, 32768 emergency, 1073741824 cleanly shut down.
SET NOCOUNT ON;

SELECT d.name,
       CAST(ISNULL(f.page_count, 0) AS bigint) AS page_count,
       CAST(d.state AS int) AS state,
       CASE WHEN d.is_in_standby = 1 THEN 16 ELSE 0 END
       | CASE d.state WHEN 1 THEN 32 WHEN 3 THEN 64 WHEN 2 THEN 128 WHEN 4 THEN 256 WHEN 6 THEN 512 WHEN 5 THEN 32768 ELSE 0 END
       | CASE WHEN d.is_read_only = 1 THEN 1024 ELSE 0 END
       | CASE d.user_access WHEN 2 THEN 2048 WHEN 1 THEN 4096 ELSE 0 END
       | CASE WHEN d.is_cleanly_shutdown = 1 THEN 1073741824 ELSE 0 END AS status
FROM sys.databases AS d
LEFT JOIN (SELECT database_id, SUM(CAST(size AS bigint)) AS page_count
           FROM sys.master_files
           GROUP BY database_id) AS f ON f.database_id = d.database_id
ORDER BY d.name;
