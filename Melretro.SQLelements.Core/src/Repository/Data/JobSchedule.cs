/*
 * Holds one job's scheduling settings, either built in code (as the discovery jobs' default
 * schedules are) or loaded from a database row through the SqlDataReader constructor. The per-day
 * boolean properties and Description are read-only views computed from Days and JobType, so they
 * never need to be stored separately.
 */
#region

using System;
using System.Data.SqlClient;
using Melretro.SQLelements.Common.Extensions;
using Melretro.SQLelements.Common.Flags;
using Melretro.SQLelements.Core.Repository.Cache;
using Melretro.SQLelements.Core.Services.Jobs;

#endregion

namespace Melretro.SQLelements.Core.Repository.Data
{
    [Serializable]
    public class JobSchedule
    {
        private static TracerX.Logger _logX =
            TracerX.Logger.GetLogger("Melretro.SQLelements.Core.Services.Jobs.JobSchedule");

        /// <summary>
        /// Interval presets in seconds (60 is a minute, 3600 an hour, 86400 a day), meant as values
        /// for RunEvery.
        /// </summary>
        public const int RunEveryHalfMinute = 30;
        public const int RunEveryMinute = 60;
        public const int RunEverySixMinutes = 360;
        public const int RunEveryHour = 3600;
        public const int RunEveryDay = 86400;
        /// <summary>
        /// RunOnce is int.MaxValue rather than a real period; as seconds that is roughly 68 years.
        /// </summary>
        public const int RunOnce = int.MaxValue;

        public JobType JobType;
        /// <summary>
        /// Days is a flags value, and each Dow* property tests one bit: Days = Monday | Friday
        /// makes DowMonday and DowFriday true and the other five false.
        /// </summary>
        public DaysOfWeek Days;
        public string Description { get { return JobType.GetDescription(); } }
        public bool DowSunday { get { return Days.HasFlag(DaysOfWeek.Sunday); } }
        public bool DowMonday { get { return Days.HasFlag(DaysOfWeek.Monday); } }
        public bool DowTuesday { get { return Days.HasFlag(DaysOfWeek.Tuesday); } }
        public bool DowWednesday { get { return Days.HasFlag(DaysOfWeek.Wednesday); } }
        public bool DowThursday { get { return Days.HasFlag(DaysOfWeek.Thursday); } }
        public bool DowFriday { get { return Days.HasFlag(DaysOfWeek.Friday); } }
        public bool DowSaturday { get { return Days.HasFlag(DaysOfWeek.Saturday); } }
        public int SQLInstanceID;
        public bool Active;
        /// <summary>
        /// LastRun and LastRunScheduled start at DateTime.MinValue, so a schedule built in code
        /// carries no prior run.
        /// </summary>
        public DateTime LastRun = DateTime.MinValue;
        public DateTime LastRunScheduled = DateTime.MinValue;
        /// <summary>
        /// Defaults to true, so an initializer that sets only RunEvery, as the discovery jobs'
        /// defaults do, yields an interval-based schedule.
        /// </summary>
        public bool UseInterval = true;
        public DateTime RunAtTime = DateTime.MinValue;
        public int RunEvery;

        public JobSchedule() { }

        /// <summary>
        /// Reads the row at the reader's current position. job_type and days_of_week are stored as
        /// ints and cast to enums, so a number with no matching name becomes an unnamed enum value
        /// instead of failing.
        /// </summary>
        public JobSchedule(SqlDataReader dataReader)
        {
            JobType = (JobType)dataReader.ReadColumn<int>("job_type");
            SQLInstanceID = dataReader.ReadColumn<int>("instance_id");
            Active = dataReader.ReadColumn<bool>("active");
            RunEvery = dataReader.ReadColumn<int>("run_every");
            LastRun = dataReader.ReadColumn<DateTime>("last_run");
            LastRunScheduled = dataReader.ReadColumn<DateTime>("last_run_scheduled");
            UseInterval = dataReader.ReadColumn<bool>("use_interval");
            RunAtTime = dataReader.ReadColumn<DateTime>("run_at_time");
            Days = (DaysOfWeek)dataReader.ReadColumn<int>("days_of_week");
        }
    }
}
