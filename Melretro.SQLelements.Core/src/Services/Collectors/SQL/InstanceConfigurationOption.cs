namespace Melretro.SQLelements.Core.Services.Collectors.SQL
{
    using System.Data.SqlClient;

    using Common.Extensions;
    using Common.Helpers;

    /// <summary>
    /// A server configuration option value snapshot for the InstanceConfigurations batch.
    /// </summary>
    internal class InstanceConfigurationOption
    {
        /// <summary>
        /// Gets the SQL Server "configuration_id" column.
        /// </summary>
        public int ConfigurationId { get; private set; }

        /// <summary>
        /// Gets the "name" column.
        /// </summary>
        public string Name { get; private set; }

        /// <summary>
        /// Gets the "value" column.
        /// </summary>
        public int Value { get; private set; }

        /// <summary>
        /// Gets the "minimum" column.
        /// </summary>
        public int Minimum { get; private set; }

        /// <summary>
        /// Gets the "maximum" column.
        /// </summary>
        public int Maximum { get; private set; }

        /// <summary>
        /// Gets the "value_in_use" column.
        /// </summary>
        public int ValueInUse { get; private set; }

        /// <summary>
        /// Gets the "description" column.
        /// </summary>
        public string Description { get; private set; }

        /// <summary>
        /// Initializes a new instance of the InstanceConfigurationOption class.
        /// </summary>
        public InstanceConfigurationOption(SqlDataReader dr)
        {
            // All seven columns are read from a single row, so the batch must return every one of
            // these names.
            this.ConfigurationId = dr.ReadColumn<int>("configuration_id");
            this.Name = dr.ReadColumn<string>("name");
            this.Value = dr.ReadColumn<int>("value");
            this.Minimum = dr.ReadColumn<int>("minimum");
            this.Maximum = dr.ReadColumn<int>("maximum");
            this.ValueInUse = dr.ReadColumn<int>("value_in_use");
            this.Description = dr.ReadColumn<string>("description");
        }
    }
}
