/*
 * Maps rows describing database files onto DatabaseFile objects and collects a reader's rows into
 * a DatabaseFileCollection. Each object keeps the raw SQL file type number, exposes it as a
 * DatabaseFileType, and derives SizeMB from PageCount and IsRemoved from Removed on each read. Two
 * files are equal when both ID and Name match, hashing uses ID only, and Clone makes a
 * field-by-field copy.
 */
namespace Melretro.SQLelements.Core.Repository.Data
{
    #region Usings

    using System;
    using System.Data.SqlClient;
    using System.Collections.Generic;

    using Melretro.SQLelements.Common.Extensions;
    using Melretro.SQLelements.Common.Helpers;
    using Melretro.SQLelements.Core.Enums;
    
    #endregion

    /// <summary>
    /// The DatabaseFile class
    /// </summary>
    [Serializable]
    internal class DatabaseFile : ICloneable
    {
        #region Properties

        public string Name { get; set; }

        public int ID { get; set; }

        public int DatabaseID { get; set; }

        public int SqlFileID { get; set; }
      
        public int SqlFileType { get; set; }

        public string PhysicalName { get; set; }

        // Size is stored in pages
        // 1 page = 8K
        public long PageCount { get; set; }

        public double SizeMB
        {
            get { return MathHelper.PageCountToMB(PageCount); }
        }

        public byte State { get; set; }

        public int MaxSize { get; set; }

        public int Growth { get; set; }

        public bool IsPercentGrowth { get; set; }

        public DateTime LastUpdate { get; set; }

        public DateTime Found { get; set; }

        public DateTime Removed { get; set; }

        /// <summary>
        /// Determines if the file has been removed
        /// </summary>
        public bool IsRemoved
        {
            get { return Removed.IsValid(); }
        }

        /// <summary>
        /// Converts the stored SqlFileType number to the enum on each read, so setting SqlFileType
        /// is how this value changes.
        /// </summary>
        public DatabaseFileType DatabaseFileType
        {
            get
            {
                try
                {
                    return (DatabaseFileType)this.SqlFileType;
                }
                catch
                {
                }

                return DatabaseFileType.Row;
            }
        }
        #endregion

        #region Constructors

        public DatabaseFile()
        {
        }

        /// <summary>
        /// Copies the reader's current row by column name, so call it only after Read has returned
        /// true.
        /// </summary>
        public DatabaseFile(SqlDataReader r)
        {
            this.Name = r.ReadColumn<string>("name");
            this.ID = r.ReadColumn<int>("database_file_id");
            this.DatabaseID = r.ReadColumn<int>("database_id");
            this.SqlFileID = r.ReadColumn<int>("sql_file_id");
            this.SqlFileType = r.ReadColumn<int>("sql_file_type");
            this.PhysicalName = r.ReadColumn<string>("physical_name");
            this.PageCount = r.ReadColumn<long>("page_count");
            this.State = r.ReadColumn<byte>("state");
            this.MaxSize = r.ReadColumn<int>("max_size");
            this.Growth = r.ReadColumn<int>("growth");
            this.IsPercentGrowth = r.ReadColumn <bool>("is_percent_growth");
            this.Found = r.ReadColumn<DateTime>("found");
            this.Removed = r.ReadColumn<DateTime>("removed");
            this.LastUpdate = r.ReadColumn<DateTime>("last_update");
        }

        #endregion
        #region ICloneable 

        /// <summary>
        /// Shallow copy; every property is a value type or string, so the copy can be changed
        /// without touching the original.
        /// </summary>
        public object Clone()
        {
            DatabaseFile file = this.MemberwiseClone() as DatabaseFile;
            return file;
        }

        #endregion

        public override int GetHashCode()
        {
            return this.ID.GetHashCode();
        }

        public override bool Equals(Object obj)
        {
            DatabaseFile file = obj as DatabaseFile;

            if (file == null)
                return base.Equals(obj);

            // ID and Name must both match; an argument that is not a DatabaseFile, null included,
            // goes to object.Equals above and compares unequal.
            return ID == file.ID && Name == file.Name;
        }
    }

    internal class DatabaseFileCollection :List<DatabaseFile>
    {
        #region Constructor

        public DatabaseFileCollection()
        {
        }

        /// <summary>
        /// Consumes the reader to its end, adding one DatabaseFile per row in result order; with no
        /// rows the list stays empty.
        /// </summary>
        public DatabaseFileCollection(SqlDataReader r) : this()
        {
            while (r.Read())
            {
                this.Add(new DatabaseFile(r));
            }
        }

        #endregion
    }
}
