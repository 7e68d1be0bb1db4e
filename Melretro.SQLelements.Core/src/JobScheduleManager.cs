/*
 * Caches job schedules from the repository in memory, grouped by SQL instance id, and writes
 * schedule changes through to both the cache and the repository. Every public method takes the one
 * shared lock, so lookups, reloads and updates never overlap. Readers call RefreshCache, which
 * reloads everything only when the cache has never loaded or is more than a minute old. Last-run
 * updates patch the cached object in place and then persist it. Interval changes and inserts
 * persist first and then call RefreshCache.
 */
#region

using System;
using System.Collections.Generic;
using System.Linq;
using Melretro.SQLelements.Common.Extensions;
using Melretro.SQLelements.Core.Repository;
using Melretro.SQLelements.Core.Repository.Data;
using Melretro.SQLelements.Core.Services.Jobs;
using TracerX;

#endregion

namespace Melretro.SQLelements.Core
{
  internal static class JobScheduleManager
  {
    private static Logger _logX = Logger.GetLogger("JobScheduleManager");
    private static object _lock = new object();
    /// <summary>
    /// UTC time of the last reload; MinValue guarantees that the first RefreshCache call loads.
    /// </summary>
    private static DateTime _asof = DateTime.MinValue;

    // key = SQLInstanceID
    // value = list of JobSchedule
    private static Dictionary<int, List<JobSchedule>> _schedules = null;

    public static JobSchedule GetJobSchedule(JobType jobType, int instance_id)
    {
      lock (_lock)
      {
        RefreshCache();
        return GetJobScheduleInternal(jobType, instance_id);
      }
    }

    public static List<JobSchedule> GetJobSchedules(JobType jobType)
    {
      lock (_lock)
      {
        // list of schedules for specified job type
        // just return JobSchedule objects for specified JobType
        // not a list of different job schedules by instance
        List<JobSchedule> schedules = new List<JobSchedule>();

        RefreshCache();
        if (_schedules != null)
        {
          // Returns at most one schedule per instance, the first of the requested type in load
          // order.
          foreach (int instance_id in _schedules.Keys)
          {
            List<JobSchedule> jobSchedules = null;
            _schedules.TryGetValue(instance_id, out jobSchedules);
            if (!jobSchedules.IsNullOrEmpty())
            {
              JobSchedule jobSchedule = jobSchedules.FirstOrDefault(i => i.JobType == jobType);
              if (jobSchedule != null) schedules.Add(jobSchedule);
            }
          }
        }
        return schedules;
      }
    }

    /// <summary>
    /// Callers must already hold _lock. It never reloads, so before the first load it returns null
    /// and the update methods then only write to the repository.
    /// </summary>
    private static JobSchedule GetJobScheduleInternal(JobType jobType, int instance_id)
    {
      // check if cache has been initialized
      if (_schedules == null)
      {
        return null;
      }

      JobSchedule schedule = null;

      List<JobSchedule> jobSchedules = null;
      _schedules.TryGetValue(instance_id, out jobSchedules);
      if (jobSchedules.IsNullOrEmpty())
      {
        return schedule;
      }

      return jobSchedules.FirstOrDefault(i => i.JobType == jobType);
    }

    private static void RefreshCache()
    {
      // Example: after a load at 10:00:00 UTC, a call at 10:00:59 reuses the cache, while one at
      // 10:01:01 finds _asof earlier than now minus one minute and reloads.
      if (_schedules == null || _asof < DateTime.UtcNow.AddMinutes(-1))
      {
        // The timestamp and the empty dictionary are set before querying, so an empty result stays
        // cached for a minute instead of querying again on every call.
        _asof = DateTime.UtcNow;
        _schedules = new Dictionary<int, List<JobSchedule>>();
        JobScheduleCollection jobSchedules = RepositoryManager.p_GetAllJobSchedules();
        if (jobSchedules.IsNullOrEmpty()) return;
        List<JobSchedule> jsList = null;
        foreach (JobSchedule js in jobSchedules)
        {
          // Creates the instance's list the first time its id appears, then appends, which keeps
          // the repository's order within each instance.
          if (!_schedules.TryGetValue(js.SQLInstanceID, out jsList))
          {
            _schedules.Add(js.SQLInstanceID, jsList = new List<JobSchedule>());
          }
          if (jsList != null)
          {
            jsList.Add(js);
          }
        }
      }
    }

    public static void UpdateJobScheduleLastRunScheduled(JobType jobType, int instance_id, DateTime utcDate)
    {
      lock (_lock)
      {
        // The cached object is changed in place, so later lookups see the new time without a
        // reload; the repository write happens whether or not the schedule was cached.
        JobSchedule js = GetJobScheduleInternal(jobType, instance_id);
        if (js != null)
        {
          js.LastRunScheduled = utcDate;
        }
        RepositoryManager.p_UpdateJobScheduleLastRunScheduled(jobType, instance_id, utcDate);
      }
    }

    public static void UpdateJobScheduleLastRun(JobType jobType, int instance_id, DateTime utcDate)
    {
      lock (_lock)
      {
        JobSchedule js = GetJobScheduleInternal(jobType, instance_id);
        if (js != null)
        {
          js.LastRun = utcDate;
        }
        RepositoryManager.p_UpdateJobScheduleLastRun(jobType, instance_id, utcDate);
      }
    }

    public static void UpdateJobScheduleInterval(JobType jobType, int runEvery)
    {
      lock (_lock)
      {
        RepositoryManager.p_UpdateJobScheduleInterval(jobType, runEvery);
        RefreshCache();
      }
    }

    public static JobSchedule InsertJobSchedule(JobSchedule jobSchedule)
    {
      lock (_lock)
      {
        JobSchedule js = RepositoryManager.p_InsertJobSchedule(jobSchedule);
        // RefreshCache reloads only when stale, so the cache may not yet contain the new row; the
        // steps below add it by hand.
        RefreshCache();
        // Refresh cache with new schedule.
        if (_schedules == null) return js;

        List<JobSchedule> dd = null;
        if (!_schedules.TryGetValue(js.SQLInstanceID, out dd))
        {
          // this is the first schedule for this instance
          // so make sure to initialize dictionary
          _schedules.Add(js.SQLInstanceID, dd = new List<JobSchedule>());
        }
        if (dd.IsNull()) return js;

        // remove any job schedule that exist for this instance and the same job type
        dd.RemoveAll(i => i.JobType == js.JobType);
        dd.Add(js);
        return js;
      }
    }
  }
}
