namespace Melretro.SQLelements.Core.Services.Collectors
{
    using System.Data.SqlClient;

    using Melretro.SQLelements.Common.Extensions;
    using Melretro.SQLelements.Common.SqlServer;

    /// <summary>
    /// Collects SQL Server's instance properties.
    /// </summary>
    internal class InstancePropertiesCollector : BaseNamedValuesCollector
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="InstancePropertiesCollector"/> class.
        /// </summary>
        /// <param name="ver">The SQL Server version.</param>
        /// <param name="state">The initial collector state.</param>
        public InstancePropertiesCollector(SqlServerVersion ver, CollectorState state) :
            base(Batches.BatchFinder.GetBatch("InstanceProperties", ver), state)
        {
        }

        /// <summary>
        /// Gets a value indicating whether the instance is clustered.
        /// </summary>
        public bool IsClustered
        {
            // These properties read named values that the base collector gathered from the
            // InstanceProperties batch. Each read converts or looks up the value on demand rather
            // than caching it here.
            get { return this.ReadBool("IsClustered"); }
        }

        /// <summary>
        /// Gets a value indicating whether the instance is using case sensitive collation.
        /// </summary>
        public bool IsCaseSensitive
        {
            get { return this.ReadBool("IsCaseSensitive"); }
        }

        /// <summary>
        /// Gets a value indicating whether the instance is using integrated security only.
        /// </summary>
        public bool IsIntegratedSecurityOnly
        {
            get { return this.ReadBool("IsIntegratedSecurityOnly"); }
        }

        /// <summary>
        /// Gets the instance's edition.
        /// </summary>
        public string Edition
        {
            // The raw string value is returned exactly as collected, with no conversion.
            get { return this["Edition"]; }
        }

        /// <summary>
        /// Gets the instance's product version.
        /// </summary>
        public string ProductVersion
        {
            get { return this["ProductVersion"]; }
        }

        /// <summary>
        /// Gets the Windows version.
        /// </summary>
        public string WindowsVersion
        {
            get { return this["WindowsVersion"]; }
        }

        /// <summary>
        /// Gets the instance's collation.
        /// </summary>
        public string Collation
        {
            get { return this["Collation"]; }
        }

        /// <summary>
        /// Gets the Port to which the SQL instance is bound to.
        /// </summary>
        public int Port
        {
            // The port is converted by ReadValue<int>. What happens for a missing or non-numeric
            // value depends on that helper.
            get { return this.ReadValue<int>("Port"); }
        }
    }
}
