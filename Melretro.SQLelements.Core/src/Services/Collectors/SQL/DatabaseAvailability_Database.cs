namespace Melretro.SQLelements.Core.Services.Collectors.SQL
{
    using System;
    using System.Data.SqlClient;

    using Common.Extensions;
    using Common.Helpers;
    using Core.Enums;

    using TracerX;

    /// <summary>
    /// The database snapshot for the DatabaseAvailability batch.
    /// </summary>
    internal class DatabaseAvailability_Database
    {
        /// <summary>
        /// Gets the name of the database.
        /// </summary>
        public string Name { get; private set; }

        /// <summary>
        /// Gets the database's state.
        /// </summary>
        public DatabaseAvailability State { get; private set; }

        /// <summary>
        /// Gets the database's status.
        /// </summary>
        public DatabaseStatus Status { get; private set; }

        /// <summary>
        /// Gets the total count of pages in allocated data files.  Each page is 8K.
        /// </summary>
        public long PageCount { get; private set; }

        /// <summary>
        /// Gets SizeMB computed from PageCount.
        /// </summary>
        public double SizeMB
        {
            // For example, 1280 pages of 8 KB each are 10 MB, assuming PageCountToMB applies the 8
            // KB page size.
            get { return MathHelper.PageCountToMB(this.PageCount); }
        }

        public DatabaseAvailability_Database(SqlDataReader dr)
        {
            this.Name = dr.ReadColumn<string>("name");
            this.PageCount = dr.ReadColumn<long>("page_count");
            // If state cannot be read or converted, the exception is swallowed and State keeps its
            // default enum value. The snapshot is still created.
            try
            {
                this.State = (DatabaseAvailability)dr.ReadColumn<int>("state");
            }
            catch (Exception)
            {
            }

            try
            {
                // Status fails the same way, on its own: a bad status does not discard a state
                // value that was read successfully.
                this.Status = (DatabaseStatus)dr.ReadColumn<int>("status");
            }
            catch (Exception)
            {
            }
        }
    }
}
