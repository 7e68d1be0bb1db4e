namespace Melretro.SQLelements.Core.Services.Collectors.SQL
{
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Data.SqlClient;
    using System.Linq;

    using Common.Extensions;
    using Common.Helpers;

    /// <summary>
    /// The database snapshot for the DatabaseCapacity batch.
    /// </summary>
    internal class DatabaseCapacity_Database
    {
        /// <summary>
        /// Gets the SQL Server db_id of the database.
        /// </summary>
        public int SqlDatabaseID { get; private set; }

        /// <summary>
        /// Gets the name of the database.
        /// </summary>
        public String DatabaseName { get; private set; }

        /// <summary>
        /// This holds one entry per file row. Each constructor or AddFile call appends one entry,
        /// and nothing is ever removed.
        /// </summary>
        private List<DatabaseCapacity_File> _files = new List<DatabaseCapacity_File>();

        /// <summary>
        /// Gets the total count of pages in allocated data files.  Each page is 8K.
        /// </summary>
        public long DataPageCount
        {
            // Only files of type 0 (data) are counted. Log files and any other type add nothing.
            get { return _files.Sum(f => f.Type == 0 ? f.PageCount : 0); }
        }

        /// <summary>
        /// Gets the total count of pages in allocated log files.  Each page is 8K.
        /// </summary>
        public long LogPageCount
        {
            // Only files of type 1 (log) are counted.
            get { return _files.Sum(f => f.Type == 1 ? f.PageCount : 0); }
        }

        /// <summary>
        /// Gets DataSizeMB computed from DataPageCount.
        /// </summary>
        public double DataSizeMB
        {
            get { return MathHelper.PageCountToMB(DataPageCount); }
        }

        /// <summary>
        /// Gets LogSizeMB computed from LogPageCount.
        /// </summary>
        public double LogSizeMB
        {
            get { return MathHelper.PageCountToMB(LogPageCount); }
        }

        /// <summary>
        /// Gets the percentage of space used in all data files.  Returns -1 if no data pages are used.
        /// </summary>
        public sbyte DataPercentUsed
        {
            get
            {
                var used = _files.Sum(f => f.Type == 0 ? f.PagesUsed : 0);
                // For example, 250 used out of 1000 pages gives 25. At exactly .5 the value rounds
                // away from zero. If used is 0, the result is -1. If used exceeds the page count,
                // the cast to sbyte can wrap past 127.
                return (sbyte) (used > 0 ? Math.Round(used*100.0/DataPageCount, MidpointRounding.AwayFromZero) : -1);
            }
        }

        /// <summary>
        /// Gets the percentage of space used in all log files.  Returns -1 if no log pages are used.
        /// </summary>
        public sbyte LogPercentUsed
        {
            get
            {
                var used = _files.Sum(f => f.Type == 1 ? f.PagesUsed : 0);
                // The log percentage follows the same rule as the data percentage: -1 when no log
                // pages are used, and otherwise rounded away from zero.
                return (sbyte) (used > 0 ? Math.Round(used*100.0/LogPageCount, MidpointRounding.AwayFromZero) : -1);
            }
        }

        /// <summary>
        /// Gets collection of DatabaseCapacity_File corresponding to SQL Server data/log files.
        /// </summary>
        public ReadOnlyCollection<DatabaseCapacity_File> Files
        {
            // The read-only wrapper is a view over the live list, not a copy. Files added later
            // show up through it.
            get { return new ReadOnlyCollection<DatabaseCapacity_File>(_files); }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="DatabaseCapacity_Database"/> class.
        /// </summary>
        /// <param name="dr">The dr.</param>
        public DatabaseCapacity_Database(SqlDataReader dr)
        {
            // db_id and name come from the first row for the database. Later rows only add files.
            this.SqlDatabaseID = dr.ReadColumn<int>("db_id");
            this.DatabaseName = dr.ReadColumn<string>("name");
            // The current row also describes a file, so that first file is added here.
            _files.Add(new DatabaseCapacity_File(dr));
        }

        /// <summary>
        /// Adds the DatabaseCapacity_File corresponding to a SQL Server data/log file.
        /// </summary>
        internal void AddFile(SqlDataReader dr)
        {
            _files.Add(new DatabaseCapacity_File(dr));
        }
    }

    /// <summary>
    /// The file snapshot for the DatabaseCapacity batch.
    /// </summary>
    internal class DatabaseCapacity_File
    {
        /// <summary>
        /// Gets the SQL Server file_id column.
        /// </summary>
        public int SqlFileID { get; private set; }

        /// <summary>
        /// Gets the file type.  0 = data, 1 = log.
        /// </summary>
        public byte Type { get; private set; }

        /// <summary>
        /// Gets the count of pages in the file.  Each page is 8K.
        /// </summary>
        public long PageCount { get; private set; }

        /// <summary>
        /// Gets SizeMB computed from PageCount.
        /// </summary>
        public double SizeMB
        {
            get { return MathHelper.PageCountToMB(PageCount); }
        }

        /// <summary>
        /// Gets the count of pages in the file that are reserved for user objects.  Each page is 8K.
        /// </summary>
        public long PagesUsed { get; private set; }

        /// <summary>
        /// Gets UsedMB computed from PagesUsed.
        /// </summary>
        public double UsedMB
        {
            get { return MathHelper.PageCountToMB(PagesUsed); }
        }

        /// <summary>
        /// Gets the percentage of space used based off PagesUsed and PageCount. Returns -1 if PagesUsed is 0.
        /// </summary>
        public sbyte PercentUsed
        {
            // For example, 3 used out of 8 pages gives 37.5, which rounds to 38. If PagesUsed is 0
            // the result is -1, so a page count of 0 is never divided by.
            get { return (sbyte) (PagesUsed > 0 ? Math.Round(PagesUsed*100.0/PageCount, MidpointRounding.AwayFromZero) : -1); }
        }

        /// <summary>
        /// Initializes a new instance of the DatabaseCapacity_File class.
        /// </summary>
        public DatabaseCapacity_File(SqlDataReader dr)
        {
            this.SqlFileID = dr.ReadColumn<int>("file_id");
            // The type column is read as a byte. The capacity totals recognise only 0 for data and
            // 1 for log.
            this.Type = dr.ReadColumn<byte>("type");
            this.PageCount = dr.ReadColumn<long>("page_count");
            this.PagesUsed = dr.ReadColumn<long>("pages_used");
        }
    }
}
