-- Every database with each of its files, one row per file ordered by database and file: the
-- database's settings, its last backups from msdb's history and its suspect pages repeat on
-- each of its rows.
SET NOCOUNT ON;

SELECT d.name,
       d.database_id AS sql_db_id,
       CAST(d.state AS int) AS state,
       CAST(CASE WHEN d.database_id <= 4 OR d.is_distributor = 1 THEN 1 ELSE 0 END AS bit) AS sysdb,
       CAST(SUSER_SNAME(d.owner_sid) AS nvarchar(128)) AS owner,
       d.create_date,
       d.compatibility_level,
       CAST(d.collation_name AS nvarchar(128)) AS collation_name,
       d.user_access,
       d.is_read_only,
       d.is_auto_close_on,
       d.is_auto_shrink_on,
       d.is_in_standby,
       d.is_cleanly_shutdown,
       d.snapshot_isolation_state,
       d.is_read_committed_snapshot_on,
       d.recovery_model,
       d.page_verify_option,
       d.is_auto_create_stats_on,
       d.is_auto_update_stats_on,
       d.is_auto_update_stats_async_on,
       d.is_encrypted,
       b.last_backup,
       b.last_full_backup,
       b.last_diff_backup,
       b.last_log_backup,
       CAST(ISNULL(sp.suspect_page_count, 0) AS smallint) AS suspect_page_count,
       CAST(CASE WHEN d.replica_id IS NULL THEN 0 ELSE 1 END AS bit) AS is_hadr_replica,
       f.file_id,
       CAST(f.type AS int) AS file_type,
       CAST(f.name AS nvarchar(128)) AS file_name,
       CAST(f.size AS bigint) AS file_page_count,
       CAST(f.physical_name AS nvarchar(260)) AS file_physical_name,
       f.state AS file_state,
       f.max_size,
       f.growth,
       f.is_percent_growth
FROM sys.databases AS d
JOIN sys.master_files AS f ON f.database_id = d.database_id
LEFT JOIN (SELECT database_name,
                  MAX(backup_finish_date) AS last_backup,
                  MAX(CASE WHEN type = 'D' THEN backup_finish_date END) AS last_full_backup,
                  MAX(CASE WHEN type = 'I' THEN backup_finish_date END) AS last_diff_backup,
                  MAX(CASE WHEN type = 'L' THEN backup_finish_date END) AS last_log_backup
           FROM msdb.dbo.backupset
           GROUP BY database_name) AS b ON b.database_name = d.name
LEFT JOIN (SELECT database_id, COUNT(*) AS suspect_page_count
           FROM msdb.dbo.suspect_pages
           WHERE event_type IN (1, 2, 3)
           GROUP BY database_id) AS sp ON sp.database_id = d.database_id
ORDER BY d.database_id, f.file_id;
