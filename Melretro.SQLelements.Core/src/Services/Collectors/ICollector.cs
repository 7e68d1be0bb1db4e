namespace Melretro.SQLelements.Core.Services.Collectors
{
    using System.Collections.Generic;

    /// <summary>
    /// ICollector describes the behavior of any SQL (SQL Server), OS (Operating System) or Shell (Xp_cmdshell) collector.
    /// I.E. any collector that uses a DirectExecutor or a Query.
    /// WMI collectors are not covered by ICollector because they do not use Executors or Queries for execution.
    /// </summary>
    internal interface ICollector
    {
        /// <summary>
        /// If the execution of the collector resulted in any exceptions, then HasExceptions will be true.
        /// </summary>
        bool HasException { get; }

        /// <summary>
        /// The number of times a result was retrieved via SQL Query or Executor
        /// </summary>
        int ExecutionCount { get; }

        /// <summary>
        /// Sometimes a collector will retrieve a result, but that result will be considered invalid.
        /// I.E. for a SQL Server 7 use case, some columns will be available that ask a SQL Server version
        /// before returning all valid values.
        /// 
        /// SQL Server 2000 and greater, do not require this.
        /// If there are any exceptions thrown, this will always be false.
        /// If the SQL Query succeeds, and the data retrieved is valid, then this will be true.
        /// </summary>
        bool IsDataValid { get; }

        /// <summary>
        /// The Type.GetType().Name of the collector.
        /// This is usually expected to be populated in the constructor of every collector
        /// For example: private string className = typeof(DriveInfoCollector).Name;
        /// </summary>
        string ClassName { get; }

        /// <summary>
        /// This method will need to be overridden by any collector class, providing how any data should be retrieved
        /// via SQL Server
        /// </summary>
        void Run();

        /// <summary>
        /// Returns any exceptions a collector may have raised
        /// </summary>
        /// <returns></returns>
        IEnumerable<System.Exception> GetExceptions();
    }
}
