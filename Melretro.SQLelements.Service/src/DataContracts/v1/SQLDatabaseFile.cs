/*
 * Carries one stored database file to clients as a serializable data contract. The parameterless
 * constructor leaves every member at its default, and the internal one copies a repository
 * DatabaseFile member by member with no conversion. The DataMember Order values fix the position
 * of each member in the serialized form.
 */
using System;
using System.Runtime.Serialization;
using Melretro.SQLelements.Core.Repository.Data;

namespace Melretro.SQLelements.Service.DataContracts.v1
{
    /// <summary>
    /// One file of a monitored database, as sys.master_files describes it.
    /// </summary>
    [DataContract]
    public class SQLDatabaseFile
    {
        public SQLDatabaseFile()
        {
        }

        internal SQLDatabaseFile(DatabaseFile f)
        {
            // A null DatabaseFile leaves every member at its default: for example, ID 0,
            // PhysicalName null and DateTime.MinValue dates.
            if (f == null)
            {
                return;
            }

            ID = f.ID;
            Name = f.Name;
            // DatabaseID is the repository ID of the owning database, as it appears in
            // SQLDatabase.ID.
            DatabaseID = f.DatabaseID;
            SqlFileID = f.SqlFileID;
            SqlFileType = f.SqlFileType;
            PhysicalName = f.PhysicalName;
            // PageCount and SizeMB are both copied as stored, not derived from each other here.
            PageCount = f.PageCount;
            SizeMB = f.SizeMB;
            State = f.State;
            // MaxSize, Growth and IsPercentGrowth are copied unchanged, so IsPercentGrowth alone
            // tells whether Growth is a percentage.
            MaxSize = f.MaxSize;
            Growth = f.Growth;
            IsPercentGrowth = f.IsPercentGrowth;
            Found = f.Found;
            Removed = f.Removed;
            LastUpdate = f.LastUpdate;
        }

        /// <summary>
        /// Members keep Orders 1 through 15; a new member would take 16.
        /// </summary>
        [DataMember(Order = 1)]
        public int ID { get; set; }

        [DataMember(Order = 2)]
        public string Name { get; set; }

        [DataMember(Order = 3)]
        public int DatabaseID { get; set; }

        /// <summary>
        /// The file_id and type of the file on the SQL Server instance itself.
        /// </summary>
        [DataMember(Order = 4)]
        public int SqlFileID { get; set; }

        [DataMember(Order = 5)]
        public int SqlFileType { get; set; }

        [DataMember(Order = 6)]
        public string PhysicalName { get; set; }

        [DataMember(Order = 7)]
        public long PageCount { get; set; }

        [DataMember(Order = 8)]
        public double SizeMB { get; set; }

        [DataMember(Order = 9)]
        public byte State { get; set; }

        [DataMember(Order = 10)]
        public int MaxSize { get; set; }

        [DataMember(Order = 11)]
        public int Growth { get; set; }

        [DataMember(Order = 12)]
        public bool IsPercentGrowth { get; set; }

        [DataMember(Order = 13)]
        public DateTime Found { get; set; }

        [DataMember(Order = 14)]
        public DateTime Removed { get; set; }

        [DataMember(Order = 15)]
        public DateTime LastUpdate { get; set; }
    }
}
