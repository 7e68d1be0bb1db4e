namespace Melretro.SQLelements.Core.Services.Collectors
{
    using System.Data.SqlClient;

    using TracerX;

    using Melretro.SQLelements.Common.Extensions;


    /// <summary>
    /// Collects an instance's server response time.
    /// </summary>
    internal class InstanceResponseTimeCollector : BaseSqlCollector
    {
        /// <summary>
        /// The duration of the command in milliseconds.
        /// </summary>
        public long Duration { get; set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="InstanceResponseTimeCollector"/> class.
        /// </summary>
        /// <param name="ver">The SQL Server version.</param>
        /// <param name="state">The initial state.</param>
        public InstanceResponseTimeCollector(
            Melretro.SQLelements.Common.SqlServer.SqlServerVersion ver,
            CollectorState state) :
            base(Batches.BatchFinder.GetBatch("InstanceResponseTime", ver), state)
        {
        }

        /// <summary>
        /// Handles the CommandComplete event on the wrapped DbCommand object.
        /// </summary>
        /// <param name="dr">The resulting SqlDataReader.</param>
        /// <param name="elapsed">The elapsed time in milliseconds.</param>
        protected override void CommandComplete(SqlDataReader dr, long elapsed)
        {
            // Duration is set from the elapsed time passed in, before any rows are read, so
            // reading the result set does not count toward it.
            Duration = elapsed;

            // A do-while calls Read at least once even when the batch returns no rows. It keeps
            // calling until Read returns false, which drains any remaining rows. The loop body is
            // empty.
            do
            {
                // We're not actually going to read data here.
                // We don't care what's returned, only how long the query runs.
            } while (dr.Read());
            // Duration is set again to the same elapsed value, so the time spent draining rows is
            // never included in it.
            Duration = elapsed;
        }
    }
}
