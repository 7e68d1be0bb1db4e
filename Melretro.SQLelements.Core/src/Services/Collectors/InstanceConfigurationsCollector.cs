namespace Melretro.SQLelements.Core.Services.Collectors
{
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Data.SqlClient;
    using System.Linq;

    using Core.Services.Collectors.SQL;

    using Common.Extensions;

    /// <summary>
    /// Collects SQL Server's instance configuration values.
    /// </summary>
    internal class InstanceConfigurationsCollector : BaseSqlCollector
    {
        /// <summary>
        /// Options are keyed by configuration_id. If the same id appears in a later row, that row
        /// is ignored.
        /// </summary>
        private Dictionary<int, InstanceConfigurationOption> _configs = new Dictionary<int, InstanceConfigurationOption>();

        /// <summary>
        /// Gets the instance configuration options.
        /// </summary>
        public ReadOnlyCollection<InstanceConfigurationOption> Configs
        {
            get
            {
                if (_configs == null) return null;
                if (_configs.Values == null) return null;
                // This returns a fresh read-only copy of the values on every call. Their order is
                // not tied to configuration_id.
                return new ReadOnlyCollection<InstanceConfigurationOption>(_configs.Values.ToList());
            }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="InstanceConfigurationsCollector"/> class.
        /// </summary>
        /// <param name="ver">The SQL Server version.</param>
        /// <param name="state">The initial collector state.</param>
        public InstanceConfigurationsCollector(
            Melretro.SQLelements.Common.SqlServer.SqlServerVersion ver, CollectorState state)
            : base(Batches.BatchFinder.GetBatch("Instanceconfigurations", ver), state)
        {
        }

        /// <summary>
        /// Handles the CommandComplete event on the wrapped DbCommand object.
        /// </summary>
        /// <param name="dr">The resulting SqlDataReader.</param>
        /// <param name="elapsed">The elapsed time in milliseconds.</param>
        protected override void CommandComplete(SqlDataReader dr, long elapsed)
        {
            // Only the first row seen for each configuration_id is kept. Duplicates are silently
            // dropped.
            while (dr.Read())
            {
                var configId = dr.ReadColumn<int>("configuration_id");
                InstanceConfigurationOption config;
                if (!_configs.TryGetValue(configId, out config))
                {
                    // Every column of the option comes from this one row, and the option is not
                    // updated later.
                    _configs.Add(configId, config = new InstanceConfigurationOption(dr));
                }
            }
        }
    }
}
