/*
 * Brings the repository's database and file rows for one SQL Server instance into line with a
 * fresh collection. Run holds a lock shared per instance ID and runs DatabaseFilesCollector. It
 * inserts or updates each collected database and then that database's files. Afterwards it removes
 * each stored file or database not already marked removed whose name the collection lacks. Name
 * matching honours the instance's CaseSensitive setting, and Databases is rebuilt on each run,
 * keyed by repository database ID.
 */
namespace Melretro.SQLelements.Core.Services.Shared
{
    using System.Collections.Generic;
    using Melretro.SQLelements.Core.Services.Collectors;
    using SQL = Melretro.SQLelements.Core.Services.Collectors.SQL;
    using Repo = Melretro.SQLelements.Core.Repository;
    using Common;

    /// <summary>
    /// The result of running this collection is that all databases and database files
    /// returned by the collection have been added or updated in the repository.
    /// Any database or database files in the repository are marked as removed if they were not 
    /// included in in the collection.
    /// Missing databases are to be marked as IsRemoved and do not exist in this collection
    /// </summary>
    internal class SyncDatabases
    {
        private static TracerX.Logger logX = TracerX.Logger.GetLogger("SyncDatabases");
        private static object _lockInstance = new object();
        /// <summary>
        /// One lock object per instance ID, shared across all SyncDatabases objects, so runs for
        /// the same instance take turns while runs for different instances proceed together.
        /// </summary>
        private static Dictionary<int, object> _instanceLocks = new Dictionary<int, object>();
        /// <summary>
        /// Maps repository ID to collected database for the last run; if two collected databases
        /// return the same ID, the first is kept.
        /// </summary>
        public Dictionary<int, SQL.DatabaseFiles_Database> Databases { get; private set; }

        private static object GetInstanceLock(Melretro.SQLelements.Core.Repository.Data.Instance instance)
        {
            // A null instance gets a fresh, unshared object, so locking it holds off no other
            // caller.
            if (instance == null)
            {
                return new object();
            }

            // The lookup and the insert happen under one lock; otherwise two threads could each
            // create a different lock object for the same ID.
            lock (_lockInstance)
            {
                object lockObject = null;
                if (!_instanceLocks.TryGetValue(instance.ID, out lockObject))
                {
                    _instanceLocks.Add(instance.ID, lockObject = new object());
                }

                return lockObject;
            }
        }

        public void Run(Repo.Data.Instance instance, Common.SqlServer.SqlServerVersion ver, CollectorState state)
        {
            lock (GetInstanceLock(instance))
            {
                // Stored databases are read before any insert, so the removal pass at the end
                // compares the collection with the repository as it was before this run.
                var databases = Melretro.SQLelements.Core.Repository.RepositoryManager.p_GetDatabases(instance.ID);
                var removedDatabaseNames = new List<string>();

                Databases = new Dictionary<int, SQL.DatabaseFiles_Database>();

                var collector = new DatabaseFilesCollector(ver, state);

                collector.Run();

                // Invalid data stops the run before any write, so a failed collection marks
                // nothing removed and leaves Databases empty.
                if (collector.IsDataValid == false)
                {
                    return;
                }

                foreach (SQL.DatabaseFiles_Database iterDB in collector.Databases)
                {
                    // The name is recorded before the insert, so a database whose insert fails is
                    // still treated as present and is not removed.
                    removedDatabaseNames.Add(iterDB.Name);

                    int dbid;
                    try
                    {
                        dbid = Repo.RepositoryManager.p_InsertUpdateDatabase(instance.ID, iterDB);
                        if (Databases.ContainsKey(dbid) == false)
                        {
                            Databases.Add(dbid, iterDB);
                        }
                    }
                    catch (System.Exception e)
                    {
                        ExceptionLogger.Log(logX, string.Format("Failed to insert database: SQLInstanceID:{0}, db.Name:{1}, db.Owner:{2}, db.SqlDatabaseID:{3}, db.State:{4}, db.PageCount:{5}, db.SystemDatabase:{6}",
                            instance.ID,
                            iterDB.Name,
                            iterDB.Owner,
                            iterDB.SqlDatabaseID,
                            iterDB.State,
                            iterDB.PageCount,
                            iterDB.SystemDatabase), e);

                        // Without a repository ID the database's files cannot be synced, so they
                        // are skipped.
                        continue;
                    }

                    var removedFileNames = new List<string>();
                    var fileNamePrevious = Repo.RepositoryManager.p_GetDatabaseFiles(dbid);

                    foreach (SQL.DatabaseFiles_File iterFile in iterDB.Files)
                    {
                        // Files with an empty name are neither written nor recorded as present.
                        if (string.IsNullOrEmpty(iterFile.FileName) == false)
                        {
                            removedFileNames.Add(iterFile.FileName);

                            try
                            {
                                Repo.RepositoryManager.p_InsertUpdateDatabaseFile(dbid, iterFile.FileName, iterFile.PhysicalName, iterFile.FileID, iterFile.Type, iterFile.PageCount,
                                    iterFile.State, iterFile.MaxSize, iterFile.Growth, iterFile.IsPercentGrowth);
                            }
                            catch (System.Exception e)
                            {
                                ExceptionLogger.Log(logX, string.Format("Failed to update database file: dbid:{0}, filename:{1}", dbid, iterFile.FileName), e);
                            }
                        }
                    }

                    foreach (var previous in fileNamePrevious)
                    {
                        if (previous.IsRemoved == false)
                        {
                            // Find returns the matching name or null, and a miss means removal.
                            // The comparison ignores case when CaseSensitive is false, so stored
                            // "Data1" survives a collected "DATA1" on a case-insensitive instance
                            // but is removed on a case-sensitive one.
                            if (string.IsNullOrEmpty(removedFileNames.Find((s) => 0 == string.Compare(previous.Name, s, !instance.CaseSensitive))))
                            {
                                Repo.RepositoryManager.p_RemoveDatabaseFile(previous.ID);
                            }
                        }
                    }

                    //
                    //  Sync next database
                    //

                }

                //
                //  Remove any previous databases not found in the last collection.
                //

                foreach(var db in databases)
                {
                    if(db.IsRemoved == false)
                    {
                        // This follows the same rule as for files: a stored database not yet
                        // removed, whose name matches nothing in this collection, is removed.
                        if (string.IsNullOrEmpty(removedDatabaseNames.Find((s) => 0 == string.Compare(db.Name, s, !instance.CaseSensitive))))
                        {
                            Repo.RepositoryManager.p_RemoveDatabase(db.ID);
                        }
                    }
                }
            } // lock (GetInstanceLock(instance))
        }
    }
}
