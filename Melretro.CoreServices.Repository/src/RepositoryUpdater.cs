/*
 * Collects the embedded .sql resources whose lower-cased names start with ScriptPrefix and sorts
 * their names into per-category lists. It runs them against SQL Server in a fixed order to create
 * or upgrade the repository database. Run connects to master with a copy of the connection
 * details, checks the server version, and uses the existing tables and stored version to decide
 * whether work is needed. GetScript loads each script and fills its placeholders, SqlParser splits
 * it into GO batches, and each batch runs on the same connection. LoadScripts rebuilds the lists
 * and _version and must run before any script is fetched.
 */
using System;
using System.Text;
using System.Collections.Generic;

using System.Reflection;
using System.Threading;

using TracerX;

using System.Data.SqlClient;

using Melretro.CoreServices.Common;

using Melretro.CoreServices.Repository.Helpers;
using Melretro.CoreServices.Repository.SqlServer;

namespace Melretro.CoreServices.Repository
{
    /// <summary>
    /// Creates, ugrades or downgrades a SQL Server repository.
    /// </summary>
    internal class RepositoryUpdater
    {
        private static readonly Logger LogX = Logger.GetLogger("RepositoryUpdater");

        private readonly Assembly _assembly;
        /// <summary>
        /// Resource names per script category, kept in their original case because GetScript loads
        /// each resource by that exact name; within a list the order is the order the assembly
        /// reports its resources.
        /// </summary>
        private readonly List<string> _functions = new List<string>();
        private readonly List<string> _procedures = new List<string>();
        private readonly List<string> _tables = new List<string>();
        private readonly List<string> _triggers = new List<string>();
        private readonly List<string> _updates = new List<string>();
        private readonly List<string> _views = new List<string>();
        private readonly List<string> _bootstrap_functions = new List<string>();
        private readonly List<string> _bootstrap_procedures = new List<string>();
        /// <summary>
        /// Names of the single bootstrap scripts, set by AddBootstrapScript when a resource with
        /// the matching exact name is found.
        /// </summary>
        private string _start = string.Empty;
        private string _foreignkeys = string.Empty;
        private string _update = string.Empty;
        private string _finish = string.Empty;
        /// <summary>
        /// AddScript compares this against the lower-cased resource name, so only a lower-case
        /// prefix can match anything.
        /// </summary>
        private readonly System.String ScriptPrefix;
        private static readonly System.String ScriptSuffix = ".sql";
        /// <summary>
        /// Oldest existing repository version IsUpgradeNeeded accepts; a repository older than this
        /// is rejected rather than upgraded.
        /// </summary>
        public static readonly Version BETA1_VERSION = new Version(1, 0, 1, 0);
        /// <summary>
        /// Static, so the lock in Run serializes updates across every RepositoryUpdater instance in
        /// the process, not just one.
        /// </summary>
        private static object _lock = new object();
        /// <summary>
        /// Target version set by LoadScripts and written by GetScript into the {repository.version}
        /// placeholder.
        /// </summary>
        private Version _version;

        /// <summary>
        /// The updater of the CoreServices repository, whose scripts this assembly embeds.
        /// </summary>
        public RepositoryUpdater()
            : this(typeof(RepositoryUpdater).Assembly, "melretro.coreservices.repository.")
        {
        }

        /// <summary>
        /// An updater of the repository whose scripts the assembly embeds under the (lower case)
        /// resource name prefix.
        /// </summary>
        public RepositoryUpdater(Assembly assembly, string scriptPrefix)
        {
            _assembly = assembly;
            ScriptPrefix = scriptPrefix;
        }

        /// <summary>
        /// Upgrade, downgrade or create a SQL Server repository database.
        /// </summary>
        /// <param name="ci">Connection credentials.</param>
        /// <param name="di">Database details.</param>
        /// <param name="newversion">Version to update the repository to.</param>
        public void Run(SqlServerConnectionInfo ci, SqlServerDatabaseInfo di, Version newversion)
        {
            using (LogX.InfoCall("Run()"))
            {
                ArgumentHelper.AssertNotNull(ci, "SqlServerConnectionInfo");
                ArgumentHelper.AssertNotNull(di, "SqlServerDatabaseInfo");
                ArgumentHelper.AssertNotNull(newversion, "newversion");

                // Clone is a MemberwiseClone, so pointing the copy at master and turning pooling
                // off leaves the caller's connection info unchanged.
                var cloned_connection_info = ci.Clone() as SqlServerConnectionInfo;
                ArgumentHelper.AssertNotNull(cloned_connection_info, "cloned SqlServerConnectionInfo");
                cloned_connection_info.DatabaseName = "master";
                cloned_connection_info.Pooled = false;

                // Scripts are reloaded inside the lock because the category lists and _version are
                // shared instance fields that LoadScripts clears and refills.
                lock(_lock)
                {
                    try
                    {
                        LoadScripts(newversion);

                        LogX.VerboseFormat("Connecting to {0}...", cloned_connection_info.InstanceName);
                        using (var connection = SqlServerHelper.OpenConnection(cloned_connection_info))
                        {
                            var version = SqlServerVersion.FromVersion(new Version(connection.ServerVersion));
                            LogX.VerboseFormat("Connected to {0} ({1}) Version:{2}", cloned_connection_info.InstanceName, connection.ServerVersion, version);

                            // Unsupported server versions stop the run before any database is
                            // touched, with an ApplicationException naming the version.
                            if(!SqlServerVersion.IsFeatureSupported(ProductFeature.SqlServerRepository, version))
                            {
                                LogX.ErrorFormat("{0} is not a supported SQL Server instance for the repository database. (Version:{1})", cloned_connection_info.InstanceName, connection.ServerVersion);
                                throw new ApplicationException(string.Format("{0} is not a supported SQL Server version", version.Name));
                            }

                            bool exists = SqlServerHelper.DatabaseExists(connection, di.DatabaseName);
                            if (exists)
                            {
                                // use the repository for now, if the maintenance procedure is running we don't want to create 
                                // a new connection
                                SqlServerHelper.ExecuteNonQuery(connection, SqlServerHelper.PrependUse(di.DatabaseName, String.Empty));
                                LogX.DebugFormat("Successfully connected to repository {0} on {1} for maintenance mode.", di.DatabaseName, cloned_connection_info.InstanceName);

                                // After the USE above this counts user tables (type 'U') in the
                                // repository itself; with zero tables the maintenance wait and
                                // version check are skipped and every script runs as for a new
                                // database.
                                var count = SqlServerHelper.ExecuteScalar<Int32>(connection, "select count(so.object_id) from sys.objects so where so.type = 'U'");

                                // if the check above returns null, there's an exception in sql, or there are no tables. 
                                // It will error out in the update process below. throw exception stating that.
                                if (count > 0)
                                {
                                    // Hang around until external repository maintenance is done.
                                    WaitForExternalMaintenance(connection);

                                    // Now see if we are upgrading or downgrading.
                                    if (!IsUpgradeNeeded(connection, newversion))
                                        return;

                                    // Reaching here means IsUpgradeNeeded returned true, so the
                                    // current version lies between BETA1_VERSION and newversion.
                                    LogX.VerboseFormat("Repository database {0} already exists.  The repository will be upgraded.", di.DatabaseName);
                                }
                                else
                                {
                                    LogX.VerboseFormat("Repository database {0} already exists and no user objects were found.  The repository will be upgraded.", di.DatabaseName);
                                }
                            }
                            else
                            {
                                // The connection is still on master at this point; creating the
                                // database is left to the loaded scripts.
                                LogX.VerboseFormat("Repository database {0} not found.  The repository will be created.", di.DatabaseName);
                            }

                            // Creation and upgrade run the identical script set in the identical
                            // order, so every script must be able to run against both an empty and
                            // an existing repository.
                            RunUpdate(connection, di);
                        }
                    }
                    catch (Exception ex)
                    {
                        ExceptionLogger.Log(LogX, "RepositoryUpdater.Run Exception!", ex);
                        // A bare throw keeps the original stack trace after the exception has been
                        // logged.
                        throw;
                    }
                }
            }
        }

        /// <summary>
        /// Clearing the lists first keeps repeated calls from adding the same resource names twice.
        /// </summary>
        private void LoadScripts(Version newversion)
        {
            _functions.Clear();
            _procedures.Clear();
            _tables.Clear();
            _triggers.Clear();
            _updates.Clear();
            _views.Clear();

            _bootstrap_functions.Clear();
            _bootstrap_procedures.Clear();

            _start = string.Empty;
            _foreignkeys = string.Empty;
            _update = string.Empty;
            _version = newversion;

            // get a list of all scripts for repository
            foreach (var item in _assembly.GetManifestResourceNames())
            {
                // AddScript silently ignores resources that lack the prefix or the .sql suffix.
                AddScript(item);
            }
        }

        /// <summary>
        /// Writes the scripts that create or upgrade the repository, in the order Run runs them
        /// and with their placeholders filled, for a database administrator to run.
        /// </summary>
        public void Export(SqlServerDatabaseInfo di, Version newversion, System.IO.TextWriter writer)
        {
            LoadScripts(newversion);
            // Same order as RunUpdate, except that the tables are written once each in list order,
            // without the retry RunTableUpdateScript applies on foreign-key errors.
            var names = new List<string> { _start };
            names.AddRange(_bootstrap_functions);
            names.AddRange(_bootstrap_procedures);
            names.AddRange(_tables);
            names.AddRange(_functions);
            names.AddRange(_views);
            names.AddRange(_procedures);
            names.AddRange(_triggers);
            names.AddRange(_updates);
            names.AddRange(new[] { _foreignkeys, _update, _finish });
            foreach (string name in names)
            {
                // Only GetScript's placeholders are filled here; SQL_DATABASEPATH is replaced only
                // in RunUpdateScript, so exported text keeps that placeholder.
                writer.WriteLine(GetScript(di, name));
                writer.WriteLine("GO");
            }
        }

        private bool IsUpgradeNeeded(SqlConnection connection, Version newversion)
        {
            string currentString = SqlServerHelper.ExecuteScalar<String>(connection, "select [dbo].f_GetRepositoryVersion()");

            if (!String.IsNullOrEmpty(currentString))
            {
                LogX.DebugFormat("Repository version {0}", currentString);

                var currentVersion = new Version(currentString);
                if (currentVersion == newversion)
                {
                    LogX.DebugFormat("Repository version {0} does not need to be upgraded to {1}.", currentString, newversion);
                    return false;
                }
                else if (currentVersion > newversion)
                {
                    throw new ApplicationException(String.Format("Repository version {0} is not supported.  Supported version is {1}",
                        currentVersion, newversion));
                }
                else if (currentVersion < BETA1_VERSION)
                {
                    throw new ApplicationException(String.Format("BETA repository version {0} is not supported.  Supported version is {1}",
                        currentVersion, newversion));
                }
                else
                {
                    LogX.DebugFormat("Repository version {0} will need to be upgraded to {1}.", currentString, newversion);
                }
            }
            else
            {
                throw new ApplicationException("Invalid repository!  No version information found");
            }

            return true;
        }

        /// <summary>
        /// Polls the shared_data flag every 20 seconds until its value converts to false. A missing
        /// table result, no rows or a null value returns at once; while the flag stays true the
        /// loop has no time limit.
        /// </summary>
        private void WaitForExternalMaintenance(SqlConnection connection)
        {
            while (true)
            {
                bool maint_running = false;
                var result = SqlServerHelper.ExecuteQuery(connection,
                    "SELECT [datetime], [value] FROM shared_data WHERE LOWER([name]) = 'repository_maint_running'");

                if (result == null)
                {
                    return;
                }

                if (result.Rows == null)
                {
                    return;
                }

                if (result.Rows.Count <= 0)
                {
                    return;
                }

                // Only the first matching row is read; column 0 is the start time, used only for
                // logging.
                var datetime_row = result.Rows[0];
                if (datetime_row[1] == null || datetime_row[1] is DBNull)
                {
                    return;
                }

                // Convert.ToBoolean accepts "true"/"false" strings or numbers and throws
                // FormatException on any other string.
                maint_running = Convert.ToBoolean(datetime_row[1]);
                if (!maint_running)
                {
                    break;
                }

                LogX.DebugFormat("Repository maintenance was started at {0} by another Service.  Waiting until maintenance completes.", datetime_row[0]);

                Thread.Sleep(20 * 1000);
            }
        }

        /// <summary>
        /// Groups run in this sequence on one connection, so a script can rely only on objects
        /// created by the groups before it or earlier in its own group.
        /// </summary>
        private void RunUpdate(SqlConnection connection, SqlServerDatabaseInfo database)
        {
            using (LogX.InfoCall("RunUpdate()"))
            {
                ArgumentHelper.AssertNotNull(connection, "SqlServerConnectionInfo");

                RunUpdateScript(connection, database, _start);
                RunUpdateScript(connection, database, _bootstrap_functions);
                RunUpdateScript(connection, database, _bootstrap_procedures);
                
                RunTableUpdateScript(connection, database, _tables); // special case for tables due to FK dependency
                
                RunUpdateScript(connection, database, _functions);
                RunUpdateScript(connection, database, _views);
                RunUpdateScript(connection, database, _procedures);
                RunUpdateScript(connection, database, _triggers);
                RunUpdateScript(connection, database, _updates);
                RunUpdateScript(connection, database, _foreignkeys);
                RunUpdateScript(connection, database, _update);
                RunUpdateScript(connection, database, _finish);
            }
        }

        // Special execution for tables due to FK relationships with other tables.
        private void RunTableUpdateScript(SqlConnection connection, SqlServerDatabaseInfo databaseInfo, List<string> master)
        {
            if (master == null || master.Count == 0)
            {
                return;
            }

            // we're gonna skip a table if it fails, we want to make sure we can still create the tables
            bool failOnSqlException = false;

            // first, we're gonna try to get as many tables created as we can. we'll hold the tables we failed on into another list.
            // failedOnTableCreation is now our master list
            var failedTableCreationList = new List<string>();
            // A copy, so the caller's list is never changed by the retry passes.
            var localList = new List<string>(master);

            while (true)
            {
                foreach (var scriptName in localList)
                {
                    // try catch around each sql request to ensure we aren't failing due to FK relationships with tables that dont exist
                    try
                    {
                        RunUpdateScript(connection, databaseInfo, scriptName);
                    }
                    catch (SqlException exception)
                    {
                        // if this fails, we've tried to create all of the tables, so throw an exception here
                        if(failOnSqlException)
                            throw;

                        // 1767: foreign key references an invalid table
                        if (exception.Number == 1767)
                        {
                            // SqlExceptions with any other number are rethrown without a retry.
                            failedTableCreationList.Add(scriptName);
                        }
                        else
                        {
                            // Errors other than 1767 stop table creation at once.
                            throw;
                        }
                    }
                }

                // if the fail list is empty, we've successfully created our tables, break out
                if (failedTableCreationList.Count == 0)
                    break;

                // if the fail list is the same count as the localList, no progress was made; the next pass throws the error
                if (failedTableCreationList.Count == localList.Count)
                    failOnSqlException = true;

                // we failed some table creations.  clear the local list, and add the fail list to the local list
                localList.Clear();
                // The next pass retries only the failed scripts, in their original relative order.
                localList.AddRange(failedTableCreationList);
                failedTableCreationList.Clear();
            }
        }

        /// <summary>
        /// A null list is skipped; otherwise each script runs in list order and the first exception
        /// ends the loop.
        /// </summary>
        private void RunUpdateScript(SqlConnection connection, SqlServerDatabaseInfo databaseInfo, List<string> scripts)
        {
            if (scripts == null)
                return;

            foreach (string sn in scripts)
            {
                RunUpdateScript(connection, databaseInfo, sn);
            }
        }

        /// <summary>
        /// Splits the script into GO batches and runs each separately on the shared connection, so
        /// a USE in one batch carries into later batches and later scripts.
        /// </summary>
        private void RunUpdateScript(SqlConnection connection, SqlServerDatabaseInfo databaseInfo, string scriptName)
        {
            bool first = false;
            foreach (var sql in SqlParser.Parse(GetScript(databaseInfo, scriptName), "GO"))
            {
                if(!first)
                {
                    first = true;

                    // Only the first 10 characters of DataSource are checked for "localdb";
                    // "(localdb)\MSSQLLocalDB" gives "(localdb)\" and matches.
                    var server_name = connection.DataSource;
                    server_name = server_name.Substring(0, System.Math.Min(10, server_name.Length)).ToLower();

                    var is_localdb = server_name.Contains("localdb");

                    if(is_localdb)
                    {
                        // StringBuilder.Replace edits the batch in place, and only the first batch
                        // gets SQL_DATABASEPATH replaced, so later batches keep the placeholder.
                        sql.Replace("SQL_DATABASEPATH", databaseInfo.AttachFileName);
                    }
                }
                
                SqlServerHelper.ExecuteNonQuery(connection, null, 3600, sql.ToString());
            }
        }

        /// <summary>
        /// Loads one embedded script and fills its placeholders.
        /// </summary>
        private string GetScript(SqlServerDatabaseInfo databaseInfo, string scriptName)
        {
            // Loading failures are logged with the script name and rethrown, so one missing
            // resource aborts the whole run.
            StringBuilder script;
            try
            {
                LogX.VerboseFormat("Loading repository script: {0}", scriptName);
                script = new StringBuilder(ResourceHelper.GetEmbeddedResource(_assembly, scriptName));
            }
            catch (Exception exception)
            {
                ExceptionLogger.Log(LogX, String.Format("Failed to load repository script: {0}", scriptName), exception);
                throw;
            }

            // Both name placeholders receive the same database name, unchanged.
            string databaseName = databaseInfo.DatabaseName;
            script.Replace("SQL_DATABASENAME", databaseName);
            script.Replace("ESCAPED_DATABASENAME", databaseName);
            script.Replace("{repository.version}", _version.ToString());
            return script.ToString();
        }

        /// <summary>
        /// With prefix "melretro.coreservices.repository.", the resource
        /// "Melretro.CoreServices.Repository.Tables.Users.sql" lower-cases to a match, ends in .sql
        /// and starts with "tables.", so it joins _tables in its original case. Names matching no
        /// category are dropped.
        /// </summary>
        private void AddScript(string name)
        {
            var lower_case_name = name.ToLower();
            if ((lower_case_name.StartsWith(ScriptPrefix) == false) || (lower_case_name.EndsWith(ScriptSuffix) == false))
            {
                return;
            }

            if (lower_case_name.StartsWith(ScriptPrefix + "bootstrap."))
            {
                AddBootstrapScript(name);
                return;
            }

            if (lower_case_name.StartsWith(ScriptPrefix + "functions."))
            {
                _functions.Add(name);
            }
            else if (lower_case_name.StartsWith(ScriptPrefix + "procedures."))
            {
                _procedures.Add(name);
            }
            else if (lower_case_name.StartsWith(ScriptPrefix + "tables."))
            {
                _tables.Add(name);
            }
            else if (lower_case_name.StartsWith(ScriptPrefix + "triggers."))
            {
                _triggers.Add(name);
            }
            else if (lower_case_name.StartsWith(ScriptPrefix + "updates."))
            {
                _updates.Add(name);
            }
            else if (lower_case_name.StartsWith(ScriptPrefix + "views."))
            {
                _views.Add(name);
            }
        }

        /// <summary>
        /// Four exact names fill the single-script fields, and a later duplicate overwrites an
        /// earlier one; bootstrap.functions.* and bootstrap.procedures.* go into lists; any other
        /// bootstrap name is ignored.
        /// </summary>
        private void AddBootstrapScript(string name)
        {
            var lower_case_name = name.ToLower();

            if (String.Compare(lower_case_name, ScriptPrefix + "bootstrap.start.sql", true) == 0)
            {
                _start = name;
            }
            else if (String.Compare(lower_case_name, ScriptPrefix + "bootstrap.finish.sql", true) == 0)
            {
                _finish = name;
            }
            else if (String.Compare(lower_case_name, ScriptPrefix + "bootstrap.foreignkeys.sql", true) == 0)
            {
                _foreignkeys = name;
            }
            else if (String.Compare(lower_case_name, ScriptPrefix + "bootstrap.update.sql", true) == 0)
            {
                _update = name;
            }
            else if (lower_case_name.StartsWith(ScriptPrefix + "bootstrap.functions."))
            {
                _bootstrap_functions.Add(name);
            }
            else if (lower_case_name.StartsWith(ScriptPrefix + "bootstrap.procedures."))
            {
                _bootstrap_procedures.Add(name);
            }
        }
    }
}
