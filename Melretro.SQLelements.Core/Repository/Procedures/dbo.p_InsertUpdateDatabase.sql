-- Adds the database @name of the instance, or takes the new values of the existing one (found
-- again if it was removed; a NULL @last_dbcc_checkdb keeps the stored one). Returns its id.
IF OBJECT_ID(N'dbo.p_InsertUpdateDatabase', N'P') IS NOT NULL
    DROP PROCEDURE dbo.p_InsertUpdateDatabase;
GO
CREATE PROCEDURE dbo.p_InsertUpdateDatabase
    @instance_id                   int,
    @name                          nvarchar(256),
    @owner                         nvarchar(128),
    @sql_db_id                     int,
    @state                         int,
    @sysdb                         bit,
    @page_count                    bigint,
    @create_date                   datetime,
    @compatibility_level           tinyint,
    @collation_name                nvarchar(128),
    @user_access                   tinyint,
    @is_read_only                  bit,
    @is_auto_close_on              bit,
    @is_auto_shrink_on             bit,
    @is_in_standby                 bit,
    @is_cleanly_shutdown           bit,
    @snapshot_isolation_state      tinyint,
    @is_read_committed_snapshot_on bit,
    @recovery_model                tinyint,
    @page_verify_option            tinyint,
    @is_auto_create_stats_on       bit,
    @is_auto_update_stats_on       bit,
    @is_auto_update_stats_async_on bit,
    @is_encrypted                  bit,
    @last_backup                   datetime,
    @last_full_backup              datetime,
    @last_diff_backup              datetime,
    @last_log_backup               datetime,
    @suspect_page_count            smallint,
    @last_dbcc_checkdb             datetime,
    @database_id                   int OUTPUT
AS
BEGIN
    SET NOCOUNT ON;

    SET @database_id = NULL;
    SELECT @database_id = database_id FROM dbo.databases WHERE instance_id = @instance_id AND name = @name;

    IF @database_id IS NULL
    BEGIN
        INSERT INTO dbo.databases (instance_id, name, owner, sql_db_id, state, sysdb, page_count, create_date,
            compatibility_level, collation_name, user_access, is_read_only, is_auto_close_on, is_auto_shrink_on, is_in_standby,
            is_cleanly_shutdown, snapshot_isolation_state, is_read_committed_snapshot_on, recovery_model, page_verify_option,
            is_auto_create_stats_on, is_auto_update_stats_on, is_auto_update_stats_async_on, is_encrypted, last_backup,
            last_full_backup, last_diff_backup, last_log_backup, suspect_page_count, last_dbcc_checkdb)
        VALUES (@instance_id, @name, @owner, @sql_db_id, @state, @sysdb, @page_count, @create_date,
            @compatibility_level, @collation_name, @user_access, @is_read_only, @is_auto_close_on, @is_auto_shrink_on, @is_in_standby,
            @is_cleanly_shutdown, @snapshot_isolation_state, @is_read_committed_snapshot_on, @recovery_model, @page_verify_option,
            @is_auto_create_stats_on, @is_auto_update_stats_on, @is_auto_update_stats_async_on, @is_encrypted, @last_backup,
            @last_full_backup, @last_diff_backup, @last_log_backup, @suspect_page_count, @last_dbcc_checkdb);
        SET @database_id = SCOPE_IDENTITY();
    END
    ELSE
        UPDATE dbo.databases
        SET owner = @owner, sql_db_id = @sql_db_id, state = @state, sysdb = @sysdb, page_count = @page_count,
            create_date = @create_date, compatibility_level = @compatibility_level, collation_name = @collation_name,
            user_access = @user_access, is_read_only = @is_read_only, is_auto_close_on = @is_auto_close_on,
            is_auto_shrink_on = @is_auto_shrink_on, is_in_standby = @is_in_standby, is_cleanly_shutdown = @is_cleanly_shutdown,
            snapshot_isolation_state = @snapshot_isolation_state, is_read_committed_snapshot_on = @is_read_committed_snapshot_on,
            recovery_model = @recovery_model, page_verify_option = @page_verify_option,
            is_auto_create_stats_on = @is_auto_create_stats_on, is_auto_update_stats_on = @is_auto_update_stats_on,
            is_auto_update_stats_async_on = @is_auto_update_stats_async_on, is_encrypted = @is_encrypted,
            last_backup = @last_backup, last_full_backup = @last_full_backup, last_diff_backup = @last_diff_backup,
            last_log_backup = @last_log_backup, suspect_page_count = @suspect_page_count,
            last_dbcc_checkdb = ISNULL(@last_dbcc_checkdb, last_dbcc_checkdb), removed = NULL,
            found = CASE WHEN removed IS NULL THEN found ELSE GETUTCDATE() END, last_update = GETUTCDATE()
        WHERE database_id = @database_id;
END
GO
