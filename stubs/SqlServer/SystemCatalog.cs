// Part of a stand-in for SQL Server, used because no SQL Server can run on this machine.
// Catalog views (sys.*, INFORMATION_SCHEMA.*, compatibility views) and system functions, answered from the stand-in's own state.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;

namespace SqlServerStandIn
{
    static class SysView
    {
        public sealed class Instance { public string Sql; public List<(string Name, SqlType Type)> Columns; }
        sealed class Def { public string Sql; public List<(string Name, SqlType Type)> Columns; }

        static readonly Dictionary<string, Def> views = new Dictionary<string, Def>(StringComparer.OrdinalIgnoreCase);

        /// <summary>SQL Server's system types: (name, system_type_id, user_type_id, max_length, precision, scale).</summary>
        public static readonly (string, int, int, int, int, int)[] Types =
        {
            ("image", 34, 34, 16, 0, 0), ("text", 35, 35, 16, 0, 0), ("uniqueidentifier", 36, 36, 16, 0, 0), ("date", 40, 40, 3, 10, 0),
            ("time", 41, 41, 5, 16, 7), ("datetime2", 42, 42, 8, 27, 7), ("datetimeoffset", 43, 43, 10, 34, 7), ("tinyint", 48, 48, 1, 3, 0),
            ("smallint", 52, 52, 2, 5, 0), ("int", 56, 56, 4, 10, 0), ("smalldatetime", 58, 58, 4, 16, 0), ("real", 59, 59, 4, 24, 0),
            ("money", 60, 60, 8, 19, 4), ("datetime", 61, 61, 8, 23, 3), ("float", 62, 62, 8, 53, 0), ("sql_variant", 98, 98, 8016, 0, 0),
            ("ntext", 99, 99, 16, 0, 0), ("bit", 104, 104, 1, 1, 0), ("decimal", 106, 106, 17, 38, 38), ("numeric", 108, 108, 17, 38, 38),
            ("smallmoney", 122, 122, 4, 10, 4), ("bigint", 127, 127, 8, 19, 0), ("varbinary", 165, 165, 8000, 0, 0), ("varchar", 167, 167, 8000, 0, 0),
            ("binary", 173, 173, 8000, 0, 0), ("char", 175, 175, 8000, 0, 0), ("timestamp", 189, 189, 8, 0, 0), ("nvarchar", 231, 231, 8000, 0, 0),
            ("nchar", 239, 239, 8000, 0, 0), ("xml", 241, 241, -1, 0, 0), ("sysname", 231, 256, 256, 0, 0)
        };

        static string TypesValues => "(SELECT column1 AS name, column2 AS system_type_id, column3 AS user_type_id, column4 AS max_length, column5 AS precision, column6 AS scale FROM (VALUES " +
            string.Join(", ", Types.Select(t => $"('{t.Item1}', {t.Item2}, {t.Item3}, {t.Item4}, {t.Item5}, {t.Item6})")) + "))";

        const string TypeDesc = "CASE o.type WHEN 'U' THEN 'USER_TABLE' WHEN 'V' THEN 'VIEW' WHEN 'P' THEN 'SQL_STORED_PROCEDURE' WHEN 'FN' THEN 'SQL_SCALAR_FUNCTION' " +
            "WHEN 'IF' THEN 'SQL_INLINE_TABLE_VALUED_FUNCTION' WHEN 'TF' THEN 'SQL_TABLE_VALUED_FUNCTION' WHEN 'TR' THEN 'SQL_TRIGGER' WHEN 'PK' THEN 'PRIMARY_KEY_CONSTRAINT' " +
            "WHEN 'UQ' THEN 'UNIQUE_CONSTRAINT' WHEN 'F' THEN 'FOREIGN_KEY_CONSTRAINT' WHEN 'C' THEN 'CHECK_CONSTRAINT' WHEN 'D' THEN 'DEFAULT_CONSTRAINT' ELSE o.type END";

        const string ObjectCols = "o.name AS name, o.object_id AS object_id, NULL AS principal_id, o.schema_id AS schema_id, o.parent_object_id AS parent_object_id, " +
            "o.type AS type, " + TypeDesc + " AS type_desc, o.create_date AS create_date, o.modify_date AS modify_date, 0 AS is_ms_shipped, 0 AS is_published, 0 AS is_schema_published";
        const string ObjectTypes = "name sysname, object_id int, principal_id int, schema_id int, parent_object_id int, type char(2), type_desc nvarchar(60), " +
            "create_date datetime, modify_date datetime, is_ms_shipped bit, is_published bit, is_schema_published bit";

        static void Add(string name, string columns, string sql)
        {
            var cols = columns.Split(',').Select(c => c.Trim()).Where(c => c.Length > 0).Select(c =>
            {
                int sp = c.IndexOf(' ');
                return (c.Substring(0, sp), ColumnInfo.TypeFromText(c.Substring(sp + 1).Trim()));
            }).ToList();
            views[name] = new Def { Sql = sql, Columns = cols };
        }

        static SysView()
        {
            Add("sys.objects", ObjectTypes, $"SELECT {ObjectCols} FROM {{a}}.__objects o");
            // sys.all_objects gives only the same rows as sys.objects in this stub, unlike SQL
            // Server, which also lists its system objects there.
            Add("sys.all_objects", ObjectTypes, $"SELECT {ObjectCols} FROM {{a}}.__objects o");
            Add("sys.tables", ObjectTypes + ", lob_data_space_id int, is_replicated bit, has_replication_filter bit, is_memory_optimized bit, temporal_type tinyint, is_filetable bit",
                $"SELECT {ObjectCols}, 0, 0, 0, 0, 0, 0 FROM {{a}}.__objects o WHERE o.type = 'U'");
            Add("sys.views", ObjectTypes + ", is_replicated bit, has_opaque_metadata bit, with_check_option bit",
                $"SELECT {ObjectCols}, 0, 0, 0 FROM {{a}}.__objects o WHERE o.type = 'V'");
            Add("sys.procedures", ObjectTypes + ", is_auto_executed bit, is_execution_replicated bit, is_repl_serializable_only bit, skips_repl_constraints bit",
                $"SELECT {ObjectCols}, 0, 0, 0, 0 FROM {{a}}.__objects o WHERE o.type = 'P'");
            Add("sys.triggers", "name sysname, object_id int, parent_class tinyint, parent_class_desc nvarchar(60), parent_id int, type char(2), type_desc nvarchar(60), create_date datetime, modify_date datetime, is_ms_shipped bit, is_disabled bit, is_not_for_replication bit, is_instead_of_trigger bit",
                "SELECT o.name, o.object_id, 1, 'OBJECT_OR_COLUMN', o.parent_object_id, o.type, 'SQL_TRIGGER', o.create_date, o.modify_date, 0, 0, 0, 0 FROM {a}.__objects o WHERE o.type = 'TR'");
            Add("sys.key_constraints", ObjectTypes + ", unique_index_id int, is_system_named bit",
                $"SELECT {ObjectCols}, (SELECT i.index_id FROM {{a}}.__indexes i WHERE i.object_id = o.parent_object_id AND i.name = o.name), 0 FROM {{a}}.__objects o WHERE o.type IN ('PK','UQ')");
            // key_index_id is always 1 in this stub, unlike SQL Server, which gives the index id
            // of the key that the foreign key references in the parent table.
            Add("sys.foreign_keys", ObjectTypes + ", referenced_object_id int, key_index_id int, is_disabled bit, is_not_for_replication bit, is_not_trusted bit, delete_referential_action tinyint, delete_referential_action_desc nvarchar(60), update_referential_action tinyint, update_referential_action_desc nvarchar(60), is_system_named bit",
                $"SELECT {ObjectCols}, t('fkinfo', {{dbid}}, o.object_id, 'ref'), 1, t('fkinfo', {{dbid}}, o.object_id, 'disabled'), 0, 0, t('fkinfo', {{dbid}}, o.object_id, 'del'), t('fkinfo', {{dbid}}, o.object_id, 'deldesc'), t('fkinfo', {{dbid}}, o.object_id, 'upd'), t('fkinfo', {{dbid}}, o.object_id, 'upddesc'), 0 FROM {{a}}.__objects o WHERE o.type = 'F'");
            Add("sys.default_constraints", ObjectTypes + ", parent_column_id int, definition nvarchar(max), is_system_named bit",
                $"SELECT {ObjectCols}, (SELECT c.column_id FROM {{a}}.__columns c WHERE c.object_id = o.parent_object_id AND c.default_object_id = o.object_id), o.definition, 0 FROM {{a}}.__objects o WHERE o.type = 'D'");
            // parent_column_id is always 0 in this stub, unlike SQL Server, which gives the
            // column's id for a check constraint defined on a single column.
            Add("sys.check_constraints", ObjectTypes + ", is_disabled bit, is_not_for_replication bit, is_not_trusted bit, parent_column_id int, definition nvarchar(max), uses_database_collation bit, is_system_named bit",
                $"SELECT {ObjectCols}, 0, 0, 0, 0, o.definition, 1, 0 FROM {{a}}.__objects o WHERE o.type = 'C'");
            Add("sys.sql_modules", "object_id int, definition nvarchar(max), uses_ansi_nulls bit, uses_quoted_identifier bit, is_schema_bound bit, execute_as_principal_id int",
                "SELECT o.object_id, o.definition, 1, 1, 0, NULL FROM {a}.__objects o WHERE o.type IN ('P','V','FN','IF','TF','TR')");
            Add("sys.database_principals", "name sysname, principal_id int, type char(1), type_desc nvarchar(60), default_schema_name sysname, create_date datetime, modify_date datetime, owning_principal_id int, sid varbinary(85), is_fixed_role bit, authentication_type int, authentication_type_desc nvarchar(60)",
                "SELECT p.name, p.principal_id, p.type, CASE p.type WHEN 'S' THEN 'SQL_USER' WHEN 'U' THEN 'WINDOWS_USER' ELSE 'DATABASE_ROLE' END, p.default_schema_name, p.create_date, p.create_date, NULL, p.sid, 0, CASE WHEN p.sid IS NULL THEN 0 ELSE 1 END, CASE WHEN p.sid IS NULL THEN 'NONE' ELSE 'INSTANCE' END FROM {a}.__principals p " +
                "UNION ALL SELECT 'dbo', 1, 'S', 'SQL_USER', 'dbo', NULL, NULL, NULL, X'01', 0, 1, 'INSTANCE' UNION ALL SELECT 'guest', 2, 'S', 'SQL_USER', 'guest', NULL, NULL, NULL, X'00', 0, 0, 'NONE' " +
                "UNION ALL SELECT 'public', 0, 'R', 'DATABASE_ROLE', NULL, NULL, NULL, 1, X'01050000000000090400000083741B006749C04BA943C02702F2A762', 0, 0, 'NONE' UNION ALL SELECT 'db_owner', 16384, 'R', 'DATABASE_ROLE', NULL, NULL, NULL, 1, X'01050000000000090400000000000000000000000000000000400000', 1, 0, 'NONE'");
            Add("sys.schemas", "name sysname, schema_id int, principal_id int", "SELECT s.name, s.schema_id, s.principal_id FROM {a}.__schemas s");
            Add("sys.columns", "object_id int, name sysname, column_id int, system_type_id tinyint, user_type_id int, max_length smallint, precision tinyint, scale tinyint, collation_name sysname, is_nullable bit, is_ansi_padded bit, is_rowguidcol bit, is_identity bit, is_computed bit, default_object_id int, rule_object_id int, is_sparse bit",
                $"SELECT c.object_id, c.name, c.column_id, ty.system_type_id, ty.user_type_id, c.max_length, c.precision, c.scale, CASE WHEN c.type_name IN ('varchar','nvarchar','char','nchar','text','ntext') THEN '{Collation.Name}' END, c.is_nullable, 1, 0, c.is_identity, c.is_computed, c.default_object_id, 0, 0 FROM {{a}}.__columns c LEFT JOIN {TypesValues} ty ON ty.name = c.type_name");
            Add("sys.types", "name sysname, system_type_id tinyint, user_type_id int, schema_id int, principal_id int, max_length smallint, precision tinyint, scale tinyint, collation_name sysname, is_nullable bit, is_user_defined bit, is_assembly_type bit, default_object_id int, rule_object_id int, is_table_type bit",
                $"SELECT ty.name, ty.system_type_id, ty.user_type_id, 4, NULL, ty.max_length, ty.precision, ty.scale, NULL, 1, 0, 0, 0, 0, 0 FROM {TypesValues} ty");
            Add("sys.indexes", "object_id int, name sysname, index_id int, type tinyint, type_desc nvarchar(60), is_unique bit, data_space_id int, ignore_dup_key bit, is_primary_key bit, is_unique_constraint bit, fill_factor tinyint, is_padded bit, is_disabled bit, is_hypothetical bit, allow_row_locks bit, allow_page_locks bit, has_filter bit",
                "SELECT i.object_id, i.name, i.index_id, i.type, CASE i.type WHEN 0 THEN 'HEAP' WHEN 1 THEN 'CLUSTERED' ELSE 'NONCLUSTERED' END, i.is_unique, 1, 0, i.is_primary_key, i.is_unique_constraint, 0, 0, 0, 0, 1, 1, 0 FROM {a}.__indexes i");
            Add("sys.database_files", "file_id int, file_guid uniqueidentifier, type tinyint, type_desc nvarchar(60), data_space_id int, name sysname, physical_name nvarchar(260), state tinyint, state_desc nvarchar(60), size int, max_size int, growth int, is_media_read_only bit, is_read_only bit, is_sparse bit, is_percent_growth bit, is_name_reserved bit",
                "SELECT f.file_id, NULL, f.type, CASE f.type WHEN 0 THEN 'ROWS' ELSE 'LOG' END, CASE f.type WHEN 0 THEN 1 ELSE 0 END, CASE f.type WHEN 0 THEN {db} ELSE {db} || '_log' END, t('dbfile', {dbid}, f.type), 0, 'ONLINE', t('filepages', {dbid}, f.type), -1, 8192, 0, 0, 0, 0, 0 FROM (SELECT 1 AS file_id, 0 AS type UNION ALL SELECT 2, 1) f");

            // server-wide views, answered from master whatever the current database
            const string dbCols = "name sysname, database_id int, source_database_id int, owner_sid varbinary(85), create_date datetime, compatibility_level tinyint, collation_name sysname, user_access tinyint, user_access_desc nvarchar(60), is_read_only bit, is_auto_close_on bit, is_auto_shrink_on bit, state tinyint, state_desc nvarchar(60), is_in_standby bit, is_cleanly_shutdown bit, is_supplemental_logging_enabled bit, snapshot_isolation_state tinyint, snapshot_isolation_state_desc nvarchar(60), is_read_committed_snapshot_on bit, recovery_model tinyint, recovery_model_desc nvarchar(60), page_verify_option tinyint, page_verify_option_desc nvarchar(60), is_auto_create_stats_on bit, is_auto_update_stats_on bit, is_fulltext_enabled bit, is_trustworthy_on bit, is_db_chaining_on bit, is_parameterization_forced bit, is_published bit, is_subscribed bit, is_merge_published bit, is_distributor bit, is_encrypted bit, log_reuse_wait tinyint, log_reuse_wait_desc nvarchar(60), containment tinyint, containment_desc nvarchar(60), is_broker_enabled bit, is_auto_update_stats_async_on bit, replica_id uniqueidentifier";
            Add("sys.databases", dbCols,
                "SELECT d.name, d.database_id, NULL, X'01', d.create_date, d.compatibility_level, '" + Collation.Name + "', " +
                "CASE d.user_access WHEN 'SINGLE_USER' THEN 1 WHEN 'RESTRICTED_USER' THEN 2 ELSE 0 END, d.user_access, d.is_read_only, " + Option("AUTO_CLOSE", 0) + ", " + Option("AUTO_SHRINK", 0) + ", d.state, " +
                "CASE d.state WHEN 0 THEN 'ONLINE' WHEN 1 THEN 'RESTORING' WHEN 2 THEN 'RECOVERING' WHEN 3 THEN 'RECOVERY_PENDING' WHEN 4 THEN 'SUSPECT' WHEN 5 THEN 'EMERGENCY' WHEN 6 THEN 'OFFLINE' END, " +
                "0, CASE d.state WHEN 6 THEN 1 ELSE 0 END, 0, 0, 'OFF', 0, CASE d.recovery_model WHEN 'FULL' THEN 1 WHEN 'BULK_LOGGED' THEN 2 ELSE 3 END, d.recovery_model, 2, 'CHECKSUM', " +
                Option("AUTO_CREATE_STATISTICS", 1) + ", " + Option("AUTO_UPDATE_STATISTICS", 1) + ", 0, " +
                "CASE WHEN d.database_id = 4 THEN 1 ELSE 0 END, 0, 0, 0, 0, 0, 0, 0, 0, 'NOTHING', 0, 'NONE', CASE WHEN d.database_id = 4 THEN 1 ELSE 0 END, " +
                Option("AUTO_UPDATE_STATISTICS_ASYNC", 0) + ", NULL FROM {m}.__databases d");
            Add("sys.sysdatabases", "name sysname, dbid smallint, sid varbinary(85), mode smallint, status int, status2 int, crdate datetime, reserved datetime, category int, cmptlevel tinyint, filename nvarchar(260), version smallint",
                "SELECT d.name, d.database_id, X'01', 0, 65536 + CASE d.recovery_model WHEN 'SIMPLE' THEN 8 ELSE 0 END + CASE d.state WHEN 6 THEN 512 ELSE 0 END + " +
                "CASE WHEN d.is_read_only = 1 THEN 1024 ELSE 0 END + CASE d.user_access WHEN 'SINGLE_USER' THEN 4096 WHEN 'RESTRICTED_USER' THEN 2048 ELSE 0 END, 0, " +
                "d.create_date, d.create_date, 0, d.compatibility_level, t('dbfile', d.database_id, 0), 852 FROM {m}.__databases d");
            views["dbo.sysdatabases"] = views["sys.sysdatabases"];
            Add("sys.master_files", "database_id int, file_id int, file_guid uniqueidentifier, type tinyint, type_desc nvarchar(60), data_space_id int, name sysname, physical_name nvarchar(260), state tinyint, state_desc nvarchar(60), size int, max_size int, growth int, is_media_read_only bit, is_read_only bit, is_sparse bit, is_percent_growth bit, is_name_reserved bit",
                "SELECT d.database_id, f.file_id, NULL, f.type, CASE f.type WHEN 0 THEN 'ROWS' ELSE 'LOG' END, CASE f.type WHEN 0 THEN 1 ELSE 0 END, CASE f.type WHEN 0 THEN d.name ELSE d.name || '_log' END, " +
                "t('dbfile', d.database_id, f.type), d.state, CASE d.state WHEN 0 THEN 'ONLINE' ELSE 'OFFLINE' END, t('filepages', d.database_id, f.type), -1, 8192, 0, d.is_read_only, 0, 0, 0 " +
                "FROM {m}.__databases d CROSS JOIN (SELECT 1 AS file_id, 0 AS type UNION ALL SELECT 2, 1) f");
            // Only three columns are given here, unlike SQL Server's sys.dm_os_sys_info, which has
            // many more.
            Add("sys.dm_os_sys_info", "cpu_count int, hyperthread_ratio int, physical_memory_kb bigint",
                $"SELECT {Environment.ProcessorCount}, {Math.Max(1, Environment.ProcessorCount / Wmi.Sockets)}, {Wmi.PhysicalMemory / 1024}");
            Add("sys.dm_os_cluster_nodes", "NodeName nvarchar(256), status int, status_description nvarchar(60), is_current_owner bit", "SELECT NULL, NULL, NULL, NULL WHERE 0");
            Add("sys.configurations", "configuration_id int, name nvarchar(35), value sql_variant, minimum sql_variant, maximum sql_variant, value_in_use sql_variant, description nvarchar(255), is_dynamic bit, is_advanced bit",
                "SELECT c.configuration_id, c.name, c.value, c.minimum, c.maximum, c.value_in_use, c.description, c.is_dynamic, c.is_advanced FROM {m}.__configurations c");
            Add("sys.server_principals", "name sysname, principal_id int, sid varbinary(85), type char(1), type_desc nvarchar(60), is_disabled int, create_date datetime, modify_date datetime, default_database_name sysname, default_language_name sysname",
                "SELECT l.name, l.principal_id, t('sid', l.principal_id), l.type, CASE l.type WHEN 'S' THEN 'SQL_LOGIN' ELSE 'WINDOWS_LOGIN' END, l.is_disabled, l.create_date, l.create_date, l.default_database, 'us_english' FROM {m}.__logins l " +
                "UNION ALL SELECT 'sysadmin', 3, X'03', 'R', 'SERVER_ROLE', 0, NULL, NULL, NULL, NULL UNION ALL SELECT 'public', 2, X'02', 'R', 'SERVER_ROLE', 0, NULL, NULL, NULL, NULL");
            Add("sys.sql_logins", "name sysname, principal_id int, sid varbinary(85), type char(1), type_desc nvarchar(60), is_disabled int, create_date datetime, modify_date datetime, default_database_name sysname, is_policy_checked bit, is_expiration_checked bit",
                "SELECT l.name, l.principal_id, t('sid', l.principal_id), l.type, 'SQL_LOGIN', l.is_disabled, l.create_date, l.create_date, l.default_database, 0, 0 FROM {m}.__logins l WHERE l.type = 'S'");
            Add("sys.server_role_members", "role_principal_id int, member_principal_id int", "SELECT 3, l.principal_id FROM {m}.__logins l WHERE l.sysadmin = 1");

            Add("dbo.sysobjects", "name sysname, id int, xtype char(2), uid smallint, info smallint, status int, base_schema_ver int, replinfo int, parent_obj int, crdate datetime, ftcatid smallint, schema_ver int, stats_schema_ver int, type char(2), userstat smallint, sysstat smallint, indexdel smallint, refdate datetime, version int, deltrig int, instrig int, updtrig int, seltrig int, category int, cache smallint",
                "SELECT o.name, o.object_id, o.type, o.schema_id, 0, 0, 0, 0, o.parent_object_id, o.create_date, 0, 0, 0, CASE o.type WHEN 'PK' THEN 'K' WHEN 'UQ' THEN 'K' ELSE o.type END, 0, 0, 0, o.create_date, 0, 0, 0, 0, 0, 0, 0 FROM {a}.__objects o");
            views["sys.sysobjects"] = views["dbo.sysobjects"];

            Add("INFORMATION_SCHEMA.TABLES", "TABLE_CATALOG nvarchar(128), TABLE_SCHEMA nvarchar(128), TABLE_NAME sysname, TABLE_TYPE varchar(10)",
                "SELECT {db}, s.name, o.name, CASE o.type WHEN 'U' THEN 'BASE TABLE' ELSE 'VIEW' END FROM {a}.__objects o JOIN {a}.__schemas s ON s.schema_id = o.schema_id WHERE o.type IN ('U','V')");
            Add("INFORMATION_SCHEMA.VIEWS", "TABLE_CATALOG nvarchar(128), TABLE_SCHEMA nvarchar(128), TABLE_NAME sysname, VIEW_DEFINITION nvarchar(4000), CHECK_OPTION varchar(7), IS_UPDATABLE varchar(2)",
                "SELECT {db}, s.name, o.name, o.definition, 'NONE', 'NO' FROM {a}.__objects o JOIN {a}.__schemas s ON s.schema_id = o.schema_id WHERE o.type = 'V'");
            Add("INFORMATION_SCHEMA.ROUTINES", "SPECIFIC_CATALOG nvarchar(128), SPECIFIC_SCHEMA nvarchar(128), SPECIFIC_NAME sysname, ROUTINE_CATALOG nvarchar(128), ROUTINE_SCHEMA nvarchar(128), ROUTINE_NAME sysname, ROUTINE_TYPE nvarchar(20), ROUTINE_DEFINITION nvarchar(4000), CREATED datetime, LAST_ALTERED datetime",
                "SELECT {db}, s.name, o.name, {db}, s.name, o.name, CASE o.type WHEN 'P' THEN 'PROCEDURE' ELSE 'FUNCTION' END, o.definition, o.create_date, o.modify_date FROM {a}.__objects o JOIN {a}.__schemas s ON s.schema_id = o.schema_id WHERE o.type IN ('P','FN','IF','TF')");
            // SCHEMA_OWNER is always dbo in this stub, unlike SQL Server, which names each
            // schema's own owner.
            Add("INFORMATION_SCHEMA.SCHEMATA", "CATALOG_NAME nvarchar(128), SCHEMA_NAME nvarchar(128), SCHEMA_OWNER nvarchar(128)",
                "SELECT {db}, s.name, 'dbo' FROM {a}.__schemas s");
            // DATETIME_PRECISION and COLLATION_NAME are always NULL in this stub, unlike SQL
            // Server, which fills them for date and time columns and for character columns.
            Add("INFORMATION_SCHEMA.COLUMNS", "TABLE_CATALOG nvarchar(128), TABLE_SCHEMA nvarchar(128), TABLE_NAME sysname, COLUMN_NAME sysname, ORDINAL_POSITION int, COLUMN_DEFAULT nvarchar(4000), IS_NULLABLE varchar(3), DATA_TYPE nvarchar(128), CHARACTER_MAXIMUM_LENGTH int, CHARACTER_OCTET_LENGTH int, NUMERIC_PRECISION tinyint, NUMERIC_SCALE int, DATETIME_PRECISION smallint, COLLATION_NAME sysname",
                "SELECT {db}, s.name, o.name, c.name, c.column_id, d.definition, CASE c.is_nullable WHEN 1 THEN 'YES' ELSE 'NO' END, c.type_name, " +
                "CASE WHEN c.type_name IN ('nvarchar','nchar') AND c.max_length > 0 THEN c.max_length / 2 WHEN c.type_name IN ('varchar','char','varbinary','binary','nvarchar','nchar') THEN c.max_length END, " +
                "CASE WHEN c.type_name IN ('varchar','char','varbinary','binary','nvarchar','nchar') THEN c.max_length END, CASE WHEN c.precision > 0 THEN c.precision END, CASE WHEN c.precision > 0 THEN c.scale END, NULL, NULL " +
                "FROM {a}.__columns c JOIN {a}.__objects o ON o.object_id = c.object_id JOIN {a}.__schemas s ON s.schema_id = o.schema_id LEFT JOIN {a}.__objects d ON d.object_id = c.default_object_id");
            Add("INFORMATION_SCHEMA.TABLE_CONSTRAINTS", "CONSTRAINT_CATALOG nvarchar(128), CONSTRAINT_SCHEMA nvarchar(128), CONSTRAINT_NAME sysname, TABLE_CATALOG nvarchar(128), TABLE_SCHEMA nvarchar(128), TABLE_NAME sysname, CONSTRAINT_TYPE varchar(11), IS_DEFERRABLE varchar(2), INITIALLY_DEFERRED varchar(2)",
                "SELECT {db}, s.name, o.name, {db}, s.name, p.name, CASE o.type WHEN 'PK' THEN 'PRIMARY KEY' WHEN 'UQ' THEN 'UNIQUE' WHEN 'F' THEN 'FOREIGN KEY' ELSE 'CHECK' END, 'NO', 'NO' " +
                "FROM {a}.__objects o JOIN {a}.__objects p ON p.object_id = o.parent_object_id JOIN {a}.__schemas s ON s.schema_id = o.schema_id WHERE o.type IN ('PK','UQ','F','C')");
        }

        /// <summary>A database option set by ALTER DATABASE ... SET option ON|OFF, as a bit.</summary>
        static string Option(string name, int unset) =>
            $"COALESCE((SELECT CASE o.value WHEN 'ON' THEN 1 ELSE 0 END FROM {{m}}.__database_options o WHERE o.database_id = d.database_id AND o.name = '{name}'), {unset})";

        static readonly string[] ServerViews = { "sys.databases", "sys.sysdatabases", "dbo.sysdatabases", "sys.master_files", "sys.configurations", "sys.server_principals", "sys.sql_logins", "sys.server_role_members" };

        public static Instance Find(ObjectName n, Database db, Session s)
        {
            string key = (n.Schema ?? "dbo") + "." + n.Name;
            if (!views.TryGetValue(key, out var def)) return null;
            var master = s.Server.GetDatabase("master");
            s.Attach(master);
            string sql = def.Sql.Replace("{a}", Sql.Q(db.Alias)).Replace("{m}", Sql.Q(master.Alias)).Replace("{db}", Sql.Lit(db.Name)).Replace("{dbid}", db.Id.ToString());
            sql = "WITH __v(" + string.Join(", ", def.Columns.Select(c => Sql.Q(c.Name))) + ") AS (" + sql + ") SELECT * FROM __v";
            return new Instance { Sql = sql, Columns = def.Columns };
        }
    }

    /// <summary>System functions that read the server's state.</summary>
    static class SystemFunctions
    {
        static string S(object v) => v == null ? null : Values.ToText(v, 0);
        static long L(object v) => (long)Values.ToDecimal(v);

        public static object Call(Session s, string name, object[] a)
        {
            object A(int i) => i < a.Length ? a[i] : null;
            var server = s.Server;
            switch (name)
            {
                case "object_id":
                {
                    if (a[0] == null) return null;
                    var n = new Parser(S(a[0])).ParseObjectNameOnly();
                    string type = S(A(1))?.Trim();
                    if (n.IsTemp)
                    {
                        var t = s.FindTempTable(n.Name);
                        return t == null || (type != null && type != "U") ? null : (object)(long)(-(Math.Abs(n.Name.ToLowerInvariant().GetHashCode() % 1000000000) + 1));
                    }
                    var db = n.Database != null ? server.GetDatabase(n.Database) : s.Db;
                    var o = db?.Resolve(n, x => type == null || x.Type.Equals(type, StringComparison.OrdinalIgnoreCase));
                    return o == null ? null : (object)(long)o.Id;
                }
                case "object_name": case "object_schema_name":
                {
                    if (a[0] == null) return null;
                    var db = A(1) != null ? server.GetDatabase((int)L(a[1])) : s.Db;
                    var o = db?.FindById((int)L(a[0]));
                    return o == null ? null : name == "object_name" ? o.Name : o.Schema;
                }
                case "schema_id":
                {
                    // With no argument this gives the id of dbo, unlike SQL Server, which gives
                    // the caller's default schema.
                    string sn = S(A(0)) ?? "dbo";
                    lock (s.Db.Lock) return s.Db.Schemas.TryGetValue(sn, out int id) ? (object)(long)id : null;
                }
                case "schema_name":
                {
                    // With no argument this gives the name for schema id 1, unlike SQL Server,
                    // which gives the caller's default schema.
                    long id = A(0) == null ? 1 : L(a[0]);
                    lock (s.Db.Lock) return s.Db.Schemas.FirstOrDefault(x => x.Value == id).Key;
                }
                case "db_id":
                    if (a.Length == 0) return (long)s.Db.Id;
                    return server.GetDatabase(S(a[0]))?.Id is int dbid ? (object)(long)dbid : null;
                case "db_name":
                    if (a.Length == 0) return s.Db.Name;
                    return server.GetDatabase((int)L(a[0]))?.Name;
                case "suser_sname": case "suser_name": case "original_login":
                    // The login is looked up by the last byte of the sid only, unlike SQL Server,
                    // which matches the whole sid.
                    if (A(0) is byte[] sid) return LoginById(server, sid.Length > 0 ? sid[sid.Length - 1] : 0, s);
                    return s.Login.Name;
                case "suser_sid":
                    if (A(0) == null) return Sid(s.Login.Id);
                    if (S(a[0]).Equals(s.Login.Name, StringComparison.OrdinalIgnoreCase)) return Sid(s.Login.Id);
                    return server.FindLogin(S(a[0])) is Login found ? Sid(found.Id) : null;
                case "sid": return Sid((int)L(a[0]));
                case "user_name":
                    if (A(0) != null) return L(a[0]) == 1 ? "dbo" : (string)s.Scalar($"SELECT name FROM {Sql.Q(s.Db.Alias)}.__principals WHERE principal_id = @i", new Dictionary<string, object> { ["@i"] = L(a[0]) });
                    return CurrentUser(s).Item2;
                case "user_id": return (long)CurrentUser(s).Item1;
                case "host_name": return s.HostName;
                case "host_id": return System.Diagnostics.Process.GetCurrentProcess().Id.ToString();
                case "app_name": return s.AppName;
                case "serverproperty": return ServerProperty(s, S(a[0]));
                case "connectionproperty":
                    switch (S(a[0])?.ToLowerInvariant())
                    {
                        case "net_transport": return "TCP";
                        case "protocol_type": return "TSQL";
                        case "local_net_address": return "127.0.0.1";
                        case "local_tcp_port": return (long)server.Port;
                        default: return null;
                    }
                case "fileproperty":
                {
                    // the data file is the database's SQLite file, the log its write-ahead log
                    bool log = (s.Db.Name + "_log").Equals(S(a[0]), StringComparison.OrdinalIgnoreCase);
                    if (!log && !s.Db.Name.Equals(S(a[0]), StringComparison.OrdinalIgnoreCase)) return null;
                    switch (S(a[1])?.ToLowerInvariant())
                    {
                        case "islogfile": return log ? 1L : 0L;
                        case "isprimaryfile": return log ? 0L : 1L;
                        case "isreadonly": return 0L;
                        case "spaceused":
                        {
                            if (log) return (s.Db.FileSize("-wal") + 8191) / 8192;
                            long Pragma(string p) => (long)s.Scalar($"PRAGMA {Sql.Q(s.Db.Alias)}.{p}");
                            // pages still in the write-ahead log are not in the data file yet
                            long used = ((Pragma("page_count") - Pragma("freelist_count")) * Pragma("page_size") + 8191) / 8192;
                            return Math.Min(used, (s.Db.FileSize() + 8191) / 8192);
                        }
                        default: return null;
                    }
                }
                case "databasepropertyex": return DatabaseProperty(s, S(a[0]), S(a[1]), ex: true);
                case "databaseproperty": return DatabaseProperty(s, S(a[0]), S(a[1]), ex: false);
                case "has_dbaccess":
                {
                    var info = DbRow(s, S(a[0]));
                    return info == null ? null : (object)(info.Value.State == 0 ? 1L : 0L);
                }
                case "is_srvrolemember":
                {
                    var login = A(1) != null ? server.FindLogin(S(a[1])) : s.Login;
                    if (login == null) return null;
                    string role = S(a[0]).ToLowerInvariant();
                    string[] roles = { "sysadmin", "serveradmin", "securityadmin", "processadmin", "setupadmin", "bulkadmin", "diskadmin", "dbcreator", "public" };
                    if (!roles.Contains(role)) return null;
                    // Membership is judged from the login's sysadmin flag alone, unlike SQL
                    // Server, which checks the login's actual role memberships.
                    return role == "public" || login.Sysadmin ? 1L : 0L;
                }
                case "is_member":
                {
                    string role = S(a[0]).ToLowerInvariant();
                    if (role == "public") return 1L;
                    // Any db_ role answers from the login's sysadmin flag, and any other role name
                    // gives NULL, unlike SQL Server, which checks membership in the named database
                    // role.
                    if (role.StartsWith("db_")) return s.Login.Sysadmin ? 1L : 0L;
                    return null;
                }
                // Every permission check gives 1 in this stub, unlike SQL Server, which answers
                // from the caller's actual permissions.
                case "has_perms_by_name": return 1L;
                case "objectproperty": case "objectpropertyex": return ObjectProperty(s, (int)L(a[0]), S(a[1]));
                case "col_length":
                {
                    var n = new Parser(S(a[0])).ParseObjectNameOnly();
                    var t = n.IsTemp ? s.FindTempTable(n.Name) : (n.Database != null ? server.GetDatabase(n.Database) : s.Db)?.Resolve(n, o => o.Type == "U")?.Table;
                    var c = t?.Column(S(a[1]));
                    if (c == null) return null;
                    var ty = c.Type;
                    return ty.IsMax ? -1L : ty.IsString ? (long)(ty.IsUnicode ? ty.Length * 2 : ty.Length) : ty.IsBinary ? ty.Length : (long)SizeOf(ty);
                }
                case "columnproperty":
                {
                    var o = s.Db.FindById((int)L(a[0]));
                    var c = o?.Table?.Column(S(a[1]));
                    if (c == null) return null;
                    switch (S(a[2]).ToLowerInvariant())
                    {
                        case "isidentity": return c.Identity ? 1L : 0L;
                        case "allowsnull": return c.Nullable ? 1L : 0L;
                        case "iscomputed": return c.ComputedText != null ? 1L : 0L;
                        // A column that is neither decimal nor a string gets precision 0 here,
                        // unlike SQL Server, which gives such types their own precision, such as
                        // 10 for int.
                        case "precision": return (long)(c.Type.Kind == TypeKind.Decimal ? c.Type.Precision : c.Type.IsString ? c.Type.Length : 0);
                        case "scale": return (long)c.Type.Scale;
                        case "columnid": return (long)(o.Table.Columns.IndexOf(c) + 1);
                        default: return null;
                    }
                }
                // Always NULL in this stub, unlike SQL Server, which gives the requested index
                // property.
                case "indexproperty": return null;
                case "type_name":
                    return SysView.Types.Where(t => t.Item3 == L(a[0])).Select(t => t.Item1).FirstOrDefault();
                case "type_id":
                    return SysView.Types.Where(t => t.Item1.Equals(S(a[0]), StringComparison.OrdinalIgnoreCase)).Select(t => (object)(long)t.Item3).FirstOrDefault();
                case "dbfile":
                {
                    var db = server.GetDatabase((int)L(a[0]));
                    return db == null ? null : L(a[1]) == 0 ? db.File : db.File + "-wal";
                }
                case "filepages":
                {
                    var db = server.GetDatabase((int)L(a[0]));
                    if (db == null) return null;
                    long bytes = L(a[1]) == 0 ? db.FileSize() : db.FileSize("-wal");
                    return (bytes + 8191) / 8192;
                }
                case "fkinfo":
                {
                    var db = server.GetDatabase((int)L(a[0]));
                    int id = (int)L(a[1]);
                    ConstraintInfo k = null; TableInfo child = null;
                    lock (db.Lock)
                        foreach (var o in db.Objects.Where(o => o.Table != null))
                        {
                            var hit = o.Table.Constraints.FirstOrDefault(c => c.ObjectId == id);
                            if (hit != null) { k = hit; child = o.Table; }
                        }
                    if (k == null) return null;
                    int Action(string x) => x == "CASCADE" ? 1 : x == "SET NULL" ? 2 : x == "SET DEFAULT" ? 3 : 0;
                    switch (S(a[2]))
                    {
                        case "ref": return (long?)db.Find(k.RefSchema, k.RefTable, o => o.Type == "U")?.Id;
                        case "disabled": return k.Disabled ? 1L : 0L;
                        case "del": return (long)Action(k.OnDelete);
                        case "upd": return (long)Action(k.OnUpdate);
                        case "deldesc": return (k.OnDelete ?? "NO ACTION").Replace(' ', '_');
                        case "upddesc": return (k.OnUpdate ?? "NO ACTION").Replace(' ', '_');
                    }
                    return null;
                }
                case "checksum": case "binary_checksum":
                {
                    int h = 0;
                    // The hash is the .NET hash of each value's upper-cased text, so the values
                    // differ from SQL Server's. BINARY_CHECKSUM is also case-insensitive here,
                    // unlike SQL Server, where it is case-sensitive.
                    foreach (var v in a) h = h * 31 + (v == null ? 0 : (S(v).ToUpperInvariant().GetHashCode()));
                    return (long)h;
                }
                case "hashbytes":
                {
                    if (a[1] == null) return null;
                    var bytes = a[1] is byte[] b ? b : System.Text.Encoding.Unicode.GetBytes(S(a[1]));
                    string alg = S(a[0]).ToUpperInvariant();
                    // Any algorithm name other than MD5, SHA, SHA1 or SHA2_512 is hashed with
                    // SHA-256, so MD2 and MD4 get SHA-256 here, unlike SQL Server, which supports
                    // them.
                    System.Security.Cryptography.HashAlgorithm h = alg == "MD5" ? (System.Security.Cryptography.HashAlgorithm)System.Security.Cryptography.MD5.Create()
                        : alg == "SHA1" || alg == "SHA" ? System.Security.Cryptography.SHA1.Create()
                        : alg == "SHA2_512" ? System.Security.Cryptography.SHA512.Create() : System.Security.Cryptography.SHA256.Create();
                    return h.ComputeHash(bytes);
                }
                // These four always give NULL in this stub, unlike SQL Server, which reads session
                // context values, reports variant properties, tests whether text is valid JSON and
                // extracts JSON values.
                case "session_context": return null;
                case "sql_variant_property": return null;
                case "isjson": return null;
                case "json_value": return null;
            }
            throw new TsqlException(195, 15, 10, $"'{name}' is not a recognized built-in function name.");
        }

        /// <summary>The database user of the session's login: dbo for sysadmins, else the user mapped to the login's sid, else guest.</summary>
        static (int, string) CurrentUser(Session s)
        {
            if (s.Login.Sysadmin) return (1, "dbo");
            var rows = s.Query($"SELECT principal_id, name FROM {Sql.Q(s.Db.Alias)}.__principals WHERE sid = @s", new Dictionary<string, object> { ["@s"] = Sid(s.Login.Id) }, out _);
            return rows.Count > 0 ? ((int)(long)rows[0][0], (string)rows[0][1]) : (2, "guest");
        }

        public static byte[] Sid(int id) => new byte[] { 1, 5, 0, 0, 0, 0, 0, 5, (byte)(id >> 8), (byte)id };
        static string LoginById(Server server, int id, Session s) => id == s.Login.Id ? s.Login.Name
            : (string)s.Scalar($"SELECT name FROM {Sql.Q(server.GetDatabase("master").Alias)}.__logins WHERE principal_id = @i", new Dictionary<string, object> { ["@i"] = id });

        static int SizeOf(SqlType t)
        {
            switch (t.Kind)
            {
                case TypeKind.Bit: case TypeKind.TinyInt: return 1;
                case TypeKind.SmallInt: return 2;
                case TypeKind.Int: case TypeKind.Real: case TypeKind.SmallDateTime: case TypeKind.SmallMoney: return 4;
                case TypeKind.UniqueIdentifier: return 16;
                case TypeKind.Date: return 3;
                case TypeKind.Decimal: return t.Precision <= 9 ? 5 : t.Precision <= 19 ? 9 : t.Precision <= 28 ? 13 : 17;
                default: return 8;
            }
        }

        static object ServerProperty(Session s, string p)
        {
            var server = s.Server;
            switch ((p ?? "").ToLowerInvariant())
            {
                case "productversion": return Server.ProductVersion;
                case "productlevel": return Server.ProductLevel;
                case "productmajorversion": return Server.ProductVersion.Split('.')[0];
                case "productminorversion": return Server.ProductVersion.Split('.')[1];
                case "productbuild": return Server.ProductVersion.Split('.')[2];
                case "productupdatelevel": return null;
                case "edition": return Server.Edition;
                case "editionid": return -2117995310L;
                case "engineedition": return 3;
                case "machinename": case "computernamephysicalnetbios": return server.MachineName;
                case "servername": return server.ServerName;
                case "instancename": return null;
                case "isclustered": case "isfulltextinstalled": case "issingleuser": case "ishadrenabled": case "isxtpsupported":
                case "ispolybaseinstalled": case "isadvancedanalyticsinstalled": case "islocaldb": return 0;
                case "isintegratedsecurityonly":
                    // The answer here depends on whether an sa login exists and is enabled, unlike
                    // SQL Server, which reports the server's configured authentication mode.
                    return server.FindLogin("sa") is Login sa && !sa.Disabled ? 0 : 1;
                case "collation": return Collation.Name;
                case "collationid": return 872468488;
                case "lcid": return 1033;
                case "sqlcharset": return (byte)1;
                case "sqlcharsetname": return "iso_1";
                case "sqlsortorder": return (byte)52;
                case "sqlsortordername": return "nocase_iso";
                case "comparisonstyle": return 196609;
                case "processid": return Process.GetCurrentProcess().Id;
                case "buildclrversion": return "v4.0.30319";
                case "instancedefaultdatapath": case "instancedefaultlogpath": return server.DataFolder + "/";
                case "resourceversion": return Server.ProductVersion;
                case "resourcelastupdatedatetime": return server.StartTime;
                case "licensetype": return "DISABLED";
                case "numlicenses": return null;
                case "filestreamconfiguredlevel": case "filestreameffectivelevel": case "filestreamsharename": return null;
                case "hadrmanagerstatus": return null;
                default: return null;
            }
        }

        public struct DbInfo { public int Id, State; public string Recovery, UserAccess; public bool ReadOnly; public int Compat; }

        public static DbInfo? DbRow(Session s, string name)
        {
            var db = s.Server.GetDatabase(name);
            if (db == null) return null;
            using (var c = s.Server.OpenRaw(s.Server.DatabaseFile("master")))
            using (var cmd = new Mono.Data.Sqlite.SqliteCommand("SELECT state, recovery_model, user_access, is_read_only, compatibility_level FROM __databases WHERE database_id = @i", c))
            {
                cmd.Parameters.Add(new Mono.Data.Sqlite.SqliteParameter("@i", db.Id));
                using (var r = cmd.ExecuteReader())
                    if (r.Read())
                        return new DbInfo { Id = db.Id, State = (int)r.GetInt64(0), Recovery = r.GetString(1), UserAccess = r.GetString(2), ReadOnly = r.GetInt64(3) != 0, Compat = (int)r.GetInt64(4) };
            }
            return null;
        }

        static object DatabaseProperty(Session s, string dbName, string p, bool ex)
        {
            var info = DbRow(s, dbName);
            if (info == null) return null;
            var i = info.Value;
            // States 1 to 4 all give SUSPECT here, though sys.databases names them separately,
            // unlike SQL Server, whose Status property gives RESTORING, RECOVERING and the rest.
            string state = i.State == 0 ? "ONLINE" : i.State == 6 ? "OFFLINE" : i.State == 5 ? "EMERGENCY" : "SUSPECT";
            switch ((p ?? "").ToLowerInvariant())
            {
                case "status": return state;
                case "recovery": return i.Recovery;
                case "updateability": return i.ReadOnly ? "READ_ONLY" : "READ_WRITE";
                case "useraccess": return i.UserAccess;
                case "collation": return Collation.Name;
                case "version": return 852;
                case "comparisonstyle": return 196609;
                case "istrunclog": return i.Recovery == "SIMPLE" ? 1 : 0;
                case "isoffline": return i.State == 6 ? 1 : 0;
                case "isreadonly": return i.ReadOnly ? 1 : 0;
                case "issingleuser": return i.UserAccess == "SINGLE_USER" ? 1 : 0;
                case "isdbouseonly": return i.UserAccess == "RESTRICTED_USER" ? 1 : 0;
                case "isemergencymode": return i.State == 5 ? 1 : 0;
                // These give 0 whatever the database's state or the AUTO_CLOSE and AUTO_SHRINK
                // options that sys.databases reads, unlike SQL Server, which reflects those
                // settings.
                case "isautoclose": case "isautoshrink": case "isinstandby": case "isfulltextenabled": case "ispublished": case "issubscribed":
                case "ismergepublished": case "isinload": case "isinrecovery": case "isnotrecovered": case "issuspect": case "isshutdown":
                    return 0;
                // These give 1 even when ALTER DATABASE has turned the statistics options off,
                // unlike SQL Server, which reflects the current setting.
                case "isautocreatestatistics": case "isautoupdatestatistics": case "isansinullsenabled": return 1;
                case "lcid": return 1033;
                case "sqlsortorder": return 52;
                default: return null;
            }
        }

        static object ObjectProperty(Session s, int id, string p)
        {
            var o = s.Db.FindById(id);
            if (o == null) return null;
            switch ((p ?? "").ToLowerInvariant())
            {
                case "isusertable": return o.Type == "U" ? 1 : 0;
                case "istable": return o.Type == "U" ? 1 : 0;
                case "isview": return o.Type == "V" ? 1 : 0;
                case "isprocedure": return o.Type == "P" ? 1 : 0;
                case "isscalarfunction": return o.Type == "FN" ? 1 : 0;
                case "istablefunction": return o.Type == "IF" || o.Type == "TF" ? 1 : 0;
                case "isinlinefunction": return o.Type == "IF" ? 1 : 0;
                case "istrigger": return o.Type == "TR" ? 1 : 0;
                case "isprimarykey": return o.Type == "PK" ? 1 : 0;
                case "isforeignkey": return o.Type == "F" ? 1 : 0;
                case "isdefaultcnst": return o.Type == "D" ? 1 : 0;
                case "ischeckcnst": return o.Type == "C" ? 1 : 0;
                case "isuniquecnst": return o.Type == "UQ" ? 1 : 0;
                case "isconstraint": return new[] { "PK", "F", "D", "C", "UQ" }.Contains(o.Type) ? 1 : 0;
                // isschemabound is always 0 here, unlike SQL Server, which gives 1 for objects
                // created WITH SCHEMABINDING.
                case "ismsshipped": case "isschemabound": return 0;
                case "tablehasidentity": return o.Table?.IdentityColumn != null ? 1 : 0;
                case "tablehasprimarykey": return o.Table?.Constraints.Any(k => k.Kind == "PK") == true ? 1 : 0;
                // OwnerId gives the object's schema id here, unlike SQL Server, which gives the
                // database principal id of the owner.
                case "ownerid": case "schemaid": lock (s.Db.Lock) return s.Db.Schemas.TryGetValue(o.Schema, out int sid) ? sid : 1;
                case "execisansinullson": case "execisquotedidenton": case "isansinullson": case "isquotedidenton": return 1;
                default: return null;
            }
        }
    }
}
