/*
 * Collects performance counters for one SQL Server instance over WMI, stores each raw sample in
 * the repository and computes "cooked" values by pairing a fresh sample with the previously stored
 * raw sample for the same metric and object. SubJobPerform opens one connection and
 * CollectorState, checks version support and WMI availability (feeding the instance-down alert),
 * then runs the network, instance, database and volume updates in that order. The network,
 * database and volume passes share one pattern: collect, match results to repository objects by
 * name, cook and save objects that already have a full baseline, store raw samples, register
 * unknown objects, then collect again to cook the objects that lacked a baseline. Instance-level
 * counters are all stored under object ID 0.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using TracerX;
using Melretro.SQLelements.Common;
using Melretro.SQLelements.Common.Extensions;
using Melretro.SQLelements.Common.Helpers;
using Melretro.SQLelements.Common.SqlServer;
using Melretro.SQLelements.Core.Alerts;
using Melretro.SQLelements.Core.Enums;
using Melretro.SQLelements.Core.Repository;
using Melretro.SQLelements.Core.Repository.Data;
using Melretro.SQLelements.Core.Services.Collectors;
using Melretro.SQLelements.Core.Services.Collectors.WMI;
using Melretro.SQLelements.Core.Services.Collectors.SQL;
using Melretro.SQLelements.Core.Services.Shared;

namespace Melretro.SQLelements.Core.Services.Jobs
{
	/// <summary>
	/// Keeps no per-run fields of its own; counter baselines carry from one run to the next only
	/// through the repository's raw performance data.
	/// </summary>
	internal class GatherInstancePerformanceJob : BaseJob
	{
		private static Logger logX = Logger.GetLogger("GatherInstancePerformanceJob");

		public GatherInstancePerformanceJob(Scheduler scheduler, Instance instance)
			: base(scheduler, JobType.GatherInstancePerformance, instance)
		{
		}

        /// <summary>
        /// Default schedule for this job type and instance: active, with RunEvery set to 360.
        /// </summary>
        public override JobSchedule GetDefaultJobSchedule()
        {
            return new JobSchedule
                {
                    JobType = this.JobType,
                    SQLInstanceID = SQLInstanceID,
                    Active = true,
                    RunEvery = 360
                };
        }

		public override void SubJobPerform()
		{
			using (logX.InfoCall(string.Format("GatherInstancePerformanceJob.SubJobPerform({0})",SQLInstanceName)))
			{
                // Called before any check, so the last-run time is recorded even when the instance
                // is missing, disabled or unsupported, or the collection throws.
                UpdateLastRun();
				try
				{
					if (_SQLInstance == null)
					{
						logX.Debug("no instance provided to collect data from");
						return;
					}

					if (!_SQLInstance.Enabled)
					{
						logX.Debug("instance is disabled - skip collection");
						return;
					}

					// The connection and the CollectorState built below are shared by every update
					// step and stay open until all four steps finish.
					using (var conn = _SQLInstance.OpenConnection())
					{
						var ci = _SQLInstance.GetConnectionInfo();
						// With OLE-for-WMI enabled the state gets a null WmiHelper; otherwise it
						// gets a WmiHelper carrying the instance's WMI authentication token.
						var state = new CollectorState(ci, conn, _SQLInstance.UseOleForWmi ? null : new WmiHelper
						{
							Authentication = _SQLInstance.WmiAuthToken
						});

						SqlServerVersion ver;
						// An unsupported version ends the run before the availability check, so no
						// instance-status alert is processed for it.
						if (!IsSupportedVersion(conn, out ver))
							return;

					    // The cast requires the alert registered under InstanceDown to be an
					    // InstanceStatusAlertDefinition; any other type throws
					    // InvalidCastException, which the outer catch logs.
					    InstanceStatusAlertDefinition def =
					        (InstanceStatusAlertDefinition)AlertManager.Default[AlertMetrics.InstanceDown];

						var avail = CheckWmiAvailability(conn);
					    // The availability result goes to alert processing on every run, whether
					    // or not WMI is reachable.
					    def.Process(_SQLInstance, avail);
						// Collection runs only when connected. Each step reads the stored raw data
						// again at its start, so samples saved by an earlier step are already
						// present for the later ones.
						if (avail == WmiAvailability.Connected)
						{
						    UpdateNetworkIo(ci, conn, ver, state);

						    UpdateInstancePerformance(ci, conn, ver, state);

						    UpdateDatabasePerformance(ci, conn, ver, state);

                            UpdateVolumeIo(ci, conn, ver, state);
						}
					}
				}
				catch (Exception ex)
				{
					// Any exception from the steps above is logged and swallowed here, ending this
					// run for the instance.
					ExceptionLogger.Log(logX, string.Format("GatherInstancePerformanceJob.SubJobPerform() Exception for instance {0}",SQLInstanceName),ex);
				}
			}
		}

		/// <summary>
		/// Probes WMI reachability and maps the outcome, or the exception it raises, to a
		/// WmiAvailability value.
		/// </summary>
		private WmiAvailability CheckWmiAvailability(ISqlConnection conn)
		{
			using (var xc = logX.DebugCall(string.Format("VerifyWmiConnection({0})",_SQLInstance.Name)))
			{
				// The OLE route makes no WMI query. It checks that OLE Automation is enabled and
				// then that the login is sysadmin, in that order, so a non-sysadmin login with OLE
				// disabled reports OleAutomationDisabled.
				if (_SQLInstance.UseOleForWmi)
				{
					if (!SqlServerHelper.IsOleEnabled(conn))
						return WmiAvailability.OleAutomationDisabled;
					if (!SqlServerHelper.IsSysAdmin(conn))
						return WmiAvailability.NotSysadmin;
					return WmiAvailability.Connected;
				}

				try
				{
					var ci = _SQLInstance.GetConnectionInfo();
					// The OLE case has already returned, so this conditional always yields a
					// WmiHelper.
					var state = new CollectorState(ci, conn, _SQLInstance.UseOleForWmi ? null : new WmiHelper
					{
						Authentication = _SQLInstance.WmiAuthToken
					});

					var scope = state.GetWmiScope();
					// A small query of Win32_ComputerSystem names serves as the connectivity
					// probe.
					var q = new ObjectQuery("select Name from Win32_ComputerSystem");
					var o = new EnumerationOptions();
					using (var s = new ManagementObjectSearcher(scope, q, o))
					{
						// A result of zero or less is only logged and the method still reports
						// Connected; only an exception marks WMI as unavailable.
						if (s.ForEachAndDispose(null) <= 0)
							logX.DebugFormat("Failed to read Win32_ComputerSystem for {0}", _SQLInstance.Name);
					}
					return WmiAvailability.Connected;
				}
				catch (Exception e)
				{
					// Exception types are tested in order: timeout, unauthorized access, COM, then
					// ManagementException error codes.
					if (e is TimeoutException)
						return WmiAvailability.ServerConnectionTimeout;
					if (e is UnauthorizedAccessException)
						return WmiAvailability.AccessDenied;
					if (e is COMException)
						return WmiAvailability.COMException;
					var me = e as ManagementException;
					if (me != null)
					{
						// AccessDenied and PrivilegeNotHeld both map to AccessDenied, and
						// ShuttingDown maps to UnknownError. Any other code, or any other
						// exception type, falls through to UnknownError.
						switch (me.ErrorCode)
						{
							case ManagementStatus.AccessDenied:
							case ManagementStatus.PrivilegeNotHeld:
								return WmiAvailability.AccessDenied;

							case ManagementStatus.Timedout:
								return WmiAvailability.ServerConnectionTimeout;

							case ManagementStatus.ShuttingDown:
								return WmiAvailability.UnknownError;

							case ManagementStatus.LocalCredentials:
								return WmiAvailability.LocalCredentialsRequired;
						}
					}
					return WmiAvailability.UnknownError;
				}
			}
		}

        /// <summary>
        /// Cooks and saves disk I/O for volumes that already have a complete baseline, registers
        /// volumes unknown to the repository, then collects a second time to cook the rest.
        /// </summary>
        private void UpdateVolumeIo(SqlServerConnectionInfo ci, ISqlConnection conn, SqlServerVersion ver, CollectorState state)
        {
            // Snapshots of known volumes and the last raw samples are taken before collecting;
            // cooking compares the new samples against these.
            var existingVolumes = RepositoryManager.p_GetVolumes(SQLInstanceID);

            var lastCounters = RepositoryManager.p_GetRawPerformanceData(SQLInstanceID);

            var missing = new List<WMIPerfLogicalDisk>();
            var missingVolume = false;

            var collector = new WMIPerfLogicalDiskCollector(ver,state);
            collector.Run();
            // If the first collection is invalid, nothing is stored for volumes on this run.
            if (!collector.IsDataValid)
                return;

            foreach (var d in collector.Disks)
            {
                // The third argument is ignoreCase, so names compare case-insensitively unless the
                // instance is case sensitive.
                var existing = existingVolumes.Find(v => 0 == string.Compare(d.Name, v.Name, !_SQLInstance.CaseSensitive));
                if (existing == null)
                {
                    missing.Add(d);
                    missingVolume = true;
                    continue;
                }

                // Example: a disk reporting 5 counters with only 3 stored disk-I/O rows for its
                // volume lacks a full baseline, so it is deferred to the second pass instead of
                // being cooked now.
                var existingMetricsCount =
                    lastCounters.Count(p => p.IsDiskIoCounter && p.ObjectID == existing.ID);

                if (existingMetricsCount < d.Counters.Count)
                {
                    missing.Add(d);
                }
                else
                {
                    UpdateVolumeIoMetrics(existing, d, lastCounters);
                }
                // Raw samples are stored after cooking, so cooking used the previous sample. What
                // is stored here becomes the next baseline, or the first one for deferred disks.
                InsertUpdateRawCounters(existing.ID, d.Counters);
            }

            // When every disk matched a volume with a full baseline, the work is done.
            if (missing.Count <= 0)
                return;

            // New volumes are registered only when some disk had no volume row at all; disks that
            // merely lacked counters go straight to the second pass.
            if (missingVolume)
            {
                // The operating-system collector supplies the system name stored with each new
                // volume.
                var os = new WMIOperatingSystemCollector(ver,state);
                os.Run();

                var vol = new WMIVolumeCollector(ver,state);
                vol.Run();
                if (!vol.IsDataValid)
                    return;

                foreach (var volume in vol.Volumes)
                {
                    // Only volumes that still have no repository row are inserted.
                    if (existingVolumes.Find(v => 0 == string.Compare(volume.Name, v.Name, !_SQLInstance.CaseSensitive)) == null)
                    {
                        var id = 0;

                        try
                        {
                            id = RepositoryManager.p_InsertUpdateVolume(SQLInstanceID,
                                volume.Name,
                                volume.DeviceID,
                                volume.DriveLetter,
                                volume.DriveType,
                                volume.Capacity,
                                volume.FreeSpace,os.OsInfo.SystemName);
                        }
                        catch(Exception ex)
                        {
                            ExceptionLogger.Log(logX,
                                                String.Format("Failed to insert volume {0} for instance {1}",
                                                              volume.Name, SQLInstanceName), ex);
                            // After a failed insert, no raw counters are stored for that volume.
                            // With no volume row, the second pass skips it, because
                            // UpdateVolumeIoMetrics returns on a null volume.
                            continue;
                        }

                        // Counters from the first collection become the new volume's baseline
                        // under the ID the insert returned.
                        var perfVol = missing.Find(d => 0 == string.Compare(volume.Name, d.Name, !_SQLInstance.CaseSensitive));
                        if (perfVol != null)
                        {
                            InsertUpdateRawCounters(id, perfVol.Counters);
                        }
                    }
                }

                // Volumes are read again so the second pass can find the rows just inserted.
                existingVolumes = RepositoryManager.p_GetVolumes(SQLInstanceID);
            }

            // Raw data is read again so the baselines written above are what the second collection
            // is cooked against.
            lastCounters = RepositoryManager.p_GetRawPerformanceData(SQLInstanceID);

            // Samples from this second collection are cooked but never stored. The next run's
            // baseline for these disks is therefore the first collection's sample.
            var refetch = new WMIPerfLogicalDiskCollector(ver,state);
            refetch.Run();
            if (!refetch.IsDataValid)
                return;

            foreach (var d in missing)
            {
                // pd is null when the disk is absent from the second collection;
                // UpdateVolumeIoMetrics then returns without writing.
                var pd = refetch.Disks.FirstOrDefault(x => 0 == string.Compare(d.Name, x.Name, !_SQLInstance.CaseSensitive));
                UpdateVolumeIoMetrics(existingVolumes.Find(v => 0 == string.Compare(d.Name, v.Name, !_SQLInstance.CaseSensitive)), pd, lastCounters);
            }
        }

        /// <summary>
        /// Cooks each counter against the stored sample with the same metric and volume ID (null
        /// when none exists), then writes five values. Failures are logged per volume.
        /// </summary>
        private void UpdateVolumeIoMetrics(Volume v, WMIPerfLogicalDisk disk, List<RawPerformanceCounter> lastCounters)
        {
            if (v == null)
                return;

            if (disk == null)
                return;

            try
            {
                foreach (var c in disk.Counters)
                {
                    // Local copy captured by the lambda so the search uses the current counter.
                    var cc = c;
                    c.CalculateCooked(lastCounters.Find(p => p.Metric == cc.Metric && p.ObjectID == v.ID));
                }

                // Read and write rates are cast to uint, dropping any fraction; queue length and
                // time percentages are passed uncast.
                RepositoryManager.p_UpdateVolumeIo(v.ID, (uint) disk.DiskReadsPerSec.Cooked, (uint) disk.DiskWritesPerSec.Cooked, disk.AvgDiskQueueLength.Cooked, disk.PercentDiskTime.Cooked, disk.PercentIdleTime.Cooked);
            }
            catch (Exception ex)
            {
                ExceptionLogger.Log(logX,String.Format("GatherInstancePerformanceJob.UpdateVolumeIoMetrics() Exception for volume {0} on instance {1}",v.Name, SQLInstanceName),ex);
            }
        }

        /// <summary>
        /// Stores each counter's raw value and timestamp keyed by instance, metric and object ID,
        /// with 0 used for instance-level counters. A null list does nothing, and a failing counter
        /// is logged without stopping the rest.
        /// </summary>
        private void InsertUpdateRawCounters(int object_id, IList<WMIPerfCounter> counters)
        {
            if (counters == null)
                return;

            foreach (var c in counters)
            {
                try
                {
                    RepositoryManager.p_InsertUpdateRawPerformanceData(SQLInstanceID, c.Metric, object_id, c.Raw, c.Timestamp);
                }
                catch (Exception ex)
                {
                    ExceptionLogger.Log(logX, string.Format("GatherInstancePerformanceJob.InsertUpdateRawCounters() Exception for metric {0}, object {1} on instance {2}",c.Metric,object_id,SQLInstanceName), ex);
                }
            }
        }

		/// <summary>
		/// Same two-pass pattern as volumes. Performance-counter names are compared with stored
		/// adapter names after ConvertToPerfName rewrites the stored ones.
		/// </summary>
		private void UpdateNetworkIo(SqlServerConnectionInfo ci, ISqlConnection conn, SqlServerVersion ver, CollectorState state)
		{
			var existingAdapters = RepositoryManager.p_GetNetworkAdaptersByInstance(SQLInstanceID);
			var lastCounters = RepositoryManager.p_GetRawPerformanceData(SQLInstanceID);

			var missing = new List<WMIPerfNetworkInterface>();
			var missingAdapter = false;

            var collector = new WMIPerfNetworkInterfaceCollector(ver,state);
            collector.Run();

            if (!collector.IsDataValid)
                return;

            foreach (var a in collector.Adapters)
            {
                // The stored adapter name is converted before comparing, because the counter
                // collector reports the rewritten form.
                var existing = existingAdapters.Find(na => 0 == string.Compare(a.Name, ConvertToPerfName(na.Name), !_SQLInstance.CaseSensitive));
                if (existing == null)
                {
                    missing.Add(a);
                    missingAdapter = true;
                    continue;
                }

                var existingMetricsCount =
                    lastCounters.Count(
                        p => p.IsNetworkIoCounter && p.ObjectID == existing.ID);

                if (existingMetricsCount < a.Counters.Count)
                {
                    missing.Add(a);
                }
                else
                {
                    UpdateNetworkIoMetrics(existing, a, lastCounters);
                }
                InsertUpdateRawCounters(existing.ID, a.Counters);
            }

			if (missing.Count <= 0)
				return;

			// Registering new adapters requires valid results from both the adapter collection and
			// the configuration collection; otherwise the method ends.
			if (missingAdapter)
			{
				var adapters = new WMINetworkAdapterCollector(ver,state);
				adapters.Run();
				if (!adapters.IsDataValid)
					return;
				var configs = new WMINetworkAdapterConfigCollector(ver,state);
				configs.Run();
				if (!configs.IsDataValid)
					return;


				foreach(var adapter in adapters.NetworkAdapters)
				{
					// Both sides here carry plain adapter names, so no conversion is applied.
					if (existingAdapters.Find(na => 0 == string.Compare(adapter.Name, na.Name, !_SQLInstance.CaseSensitive)) == null)
					{
						// Configuration is paired by Index; an adapter without a matching
						// configuration is not registered.
						var c = configs.Configs.FirstOrDefault(m => m.Index == adapter.Index);
						if (c != null)
						{
						    var pnpDeviceID = adapter.PNPDeviceID.ToLower();
						    // An adapter whose PNP device ID starts with "root" in any case and
						    // has no IP address is skipped. The same adapter with an IP address is
						    // registered.
						    if (!(pnpDeviceID.StartsWith("root") && string.IsNullOrEmpty(c.IPAddress)))
						    {
						        var id = 0;
						        try
						        {
						            id = RepositoryManager.p_InsertUpdateNetworkAdapter(SQLInstanceID, adapter.Name,
						                                                                c.IPAddress);
						        }
						        catch (Exception ex)
						        {
						            ExceptionLogger.Log(logX,
						                                string.Format("Failed to update network adapter: SQLInstanceID:{0}, Name:{1}",
						                                              SQLInstanceID, adapter.Name), ex);
						            continue;
						        }

						        // The converted name links the new adapter to its counters from
						        // the first collection, which become its baseline.
						        var perfAdapter = missing.Find(
						            x => 0 == string.Compare(x.Name, ConvertToPerfName(adapter.Name), !_SQLInstance.CaseSensitive));
						        if (perfAdapter != null)
						        {
						            InsertUpdateRawCounters(id, perfAdapter.Counters);
						        }
						    }
						}
					}
				}
				existingAdapters = RepositoryManager.p_GetNetworkAdaptersByInstance(SQLInstanceID);
			}

			lastCounters = RepositoryManager.p_GetRawPerformanceData(SQLInstanceID);

            var refetch = new WMIPerfNetworkInterfaceCollector(ver,state);
            refetch.Run();
            if (!refetch.IsDataValid)
                return;

            foreach (var a in missing)
            {
                var pn = refetch.Adapters.FirstOrDefault(x => 0 == string.Compare(a.Name, x.Name, !_SQLInstance.CaseSensitive));
                // The stored adapter is found through its converted name; a null adapter or null
                // counter set makes UpdateNetworkIoMetrics return.
                UpdateNetworkIoMetrics(existingAdapters.Find(na => 0 == string.Compare(a.Name, ConvertToPerfName(na.Name), !_SQLInstance.CaseSensitive)), pn, lastCounters);
            }
		}

        /// <summary>
        /// Maps an adapter name to its counter-instance form, e.g. "Ethernet (A) #2/x" becomes
        /// "Ethernet [A] _2_x".
        /// </summary>
        private string ConvertToPerfName(string adapter)
        {
            return adapter.Replace('(', '[').Replace(')', ']').Replace('/', '_').Replace('#', '_');
        }

        /// <summary>
        /// Cooks each adapter counter against its stored sample and writes four cooked rates;
        /// failures are logged per adapter.
        /// </summary>
        private void UpdateNetworkIoMetrics(NetworkAdapter a, WMIPerfNetworkInterface p, List<RawPerformanceCounter> lastCounters)
		{
			if (a == null)
				return;

            if (p == null)
                return;

		    try
		    {
		        foreach (var c in p.Counters)
		        {
		            var cc = c;
		            c.CalculateCooked(lastCounters.Find(x => x.Metric == cc.Metric && x.ObjectID == a.ID));
		        }

                RepositoryManager.p_UpdateNetworkIo(a.ID
                    , p.BytesSentPerSec.Cooked
		            , p.BytesReceivedPerSec.Cooked
		            , p.PacketsSentPerSec.Cooked
		            , p.PacketsReceivedPerSec.Cooked
		            );
		    }
		    catch (Exception ex)
		    {
		        ExceptionLogger.Log(logX, string.Format("GatherInstancePerformanceJob.UpdateNetworkIoMetrics() Exception for network adapter {0} on instance {1}",a.Name,SQLInstanceName), ex);
		    }
		}

		/// <summary>
		/// Builds one history record from the server's general statistics counters and its own
		/// process counters, all baselined under object ID 0.
		/// </summary>
		private void UpdateInstancePerformance(SqlServerConnectionInfo ci, ISqlConnection conn, SqlServerVersion ver, CollectorState state)
		{
			InstancePerformanceHistory ph = null;

			// is there a record in the raw data table for these counters?  don't want to fetch raw values twice in one collection
			var lastCounters = RepositoryManager.p_GetRawPerformanceData(SQLInstanceID);
			var needRefetch = false;
			// Fewer than 7 stored instance counters at object 0 marks the baseline as incomplete,
			// and a second collection is taken before cooking.
			var metricsCount = lastCounters.Count(p => p.IsInstancePerfCounter && p.ObjectID == 0);
			if (metricsCount < 7)
			{
				needRefetch = true;
			}

			var sqlCollector = new WMIPerfSqlGeneralStatsCollector(ver,state,SQLInstanceName);
			sqlCollector.Run();
		    if (sqlCollector.IsDataValid)
		    {
                // Raw statistics are stored only when the first collection is valid.
                InsertUpdateRawCounters(0, sqlCollector.Stats.Counters);
		    }

		    var processCollector = new WMIPerfProcessCollector(ver ,state);
            processCollector.Run();
            // Only the server process is stored, since all instance counters share object ID 0.
            var pid = SqlServerHelper.GetProcessID(conn);
            if (processCollector.IsDataValid)
            {
                foreach (var p in processCollector.Processes)
                {
                    if ((int) p.IDProcess.Raw == pid)
                        InsertUpdateRawCounters(0, p.Counters);
                }
            }

			// On refetch the same collectors run again, replacing their first samples. Raw data is
			// then read again so the samples just stored serve as baselines; the second samples
			// are not stored.
			if (needRefetch)
			{
				sqlCollector.Run();
				
				processCollector.Run();

				lastCounters = RepositoryManager.p_GetRawPerformanceData(SQLInstanceID);
			}

			// Validity here reflects the latest run of the collector. Cooked values are cast to
			// long, and user connections to short.
			if (sqlCollector.IsDataValid)
			{
				foreach (var c in sqlCollector.Stats.Counters)
				{
					var cc = c;
					c.CalculateCooked(lastCounters.Find(x => x.Metric == cc.Metric && x.ObjectID == 0));
				}
				ph = new InstancePerformanceHistory
						 {
							 LoginsPerSec = (long) sqlCollector.Stats.LoginsPerSec.Cooked,
							 LogoutsPerSec = (long) sqlCollector.Stats.LogoutsPerSec.Cooked,
							 Transactions = (long) sqlCollector.Stats.Transactions.Cooked,
							 UserConnections = (short) sqlCollector.Stats.UserConnections.Cooked
						 };
			}

		    if (processCollector.IsDataValid)
		    {
                // Valid process data alone still produces a record, with the statistics fields
                // left at their defaults.
                if (ph == null)
                {
                    ph = new InstancePerformanceHistory();
                }

                foreach (var p in processCollector.Processes)
                {
                    if ((int) p.IDProcess.Raw != pid)
                        continue;
                    foreach (var c in p.Counters)
                    {
                        var cc = c;
                        c.CalculateCooked(lastCounters.Find(x => x.Metric == cc.Metric && x.ObjectID == 0));
                    }
                }

                var sqlp = processCollector.Processes.FirstOrDefault(p => (int) p.IDProcess.Cooked == pid);
                var configs = RepositoryManager.p_GetServerConfigurationByInstanceId(SQLInstanceID);
                if (sqlp != null && configs != null)
                {
                    // Percent memory is working set × 100 ÷ total physical memory, rounded half
                    // away from zero. A working set of 1,250 against 10,000 gives 12.5, stored as
                    // 13.
                    double memory = sqlp.WorkingSet.Cooked*100;
                    memory /= configs.TotalPhysicalMemory;
                    ph.PercentMemory = (int) Math.Round(memory, MidpointRounding.AwayFromZero);

                    // Processor time is truncated to an int.
                    ph.PercentProcessorTime = (int) sqlp.PercentProcessorTime.Cooked;
                }
            }

			// Nothing is written when neither collector produced valid data.
			if (ph != null)
			{
                try
                {
                    RepositoryManager.p_UpdateInstancePerformance(SQLInstanceID,
                                                                   ph.PercentProcessorTime,
                                                                   ph.PercentMemory,
                                                                   ph.UserConnections,
                                                                   ph.LoginsPerSec,
                                                                   ph.LogoutsPerSec,
                                                                   ph.Transactions);
                }
                catch (Exception ex)
                {
                    ExceptionLogger.Log(logX, string.Format("GatherInstancePerformanceJob.UpdateInstancePerformance() Exception for instance {0}",SQLInstanceName), ex);
                }
			}
		}

		/// <summary>
		/// Same two-pass pattern for databases. Databases disabled in the repository are skipped
		/// entirely, with no raw counters stored.
		/// </summary>
		private void UpdateDatabasePerformance(SqlServerConnectionInfo ci, ISqlConnection conn, SqlServerVersion ver, CollectorState state)
		{
			var existingDatabases = RepositoryManager.p_GetDatabases(SQLInstanceID);
			var lastCounters = RepositoryManager.p_GetRawPerformanceData(SQLInstanceID);

			var missing = new List<WMIPerfSqlDatabase>();
			var missingDatabase = false;

		    var collector = new WMIPerfSqlDatabaseCollector(ver ,state,SQLInstanceName);
            collector.Run();
            if (!collector.IsDataValid)
                return;

            foreach (var pd in collector.Databases)
            {
                var existing =
                    existingDatabases.Find(d => 0 == string.Compare(pd.Name, d.Name, !_SQLInstance.CaseSensitive));
                if (existing == null)
                {
                    missing.Add(pd);
                    missingDatabase = true;
                    continue;
                }
                if (!existing.Enabled)
                    continue;

                var existingMetricsCount = lastCounters.Count(
                    p => p.IsDatabasePerfCounter && p.ObjectID == existing.ID);

                if (existingMetricsCount < pd.Counters.Count)
                {
                    missing.Add(pd);
                }
                else
                {
                    UpdateDatabasePerformance(existing, pd, lastCounters);
                }
                InsertUpdateRawCounters(existing.ID, pd.Counters);
            }

			if (missing.Count <= 0)
				return;

			if (missingDatabase)
			{
                // No insert call is made here. New database IDs come from the keys of
                // SyncDatabases' Databases, and those keys receive the first-collection counters.
                var state2 = new SyncDatabases();
                state2.Run(_SQLInstance, ver, state);
                foreach (var db in state2.Databases)
                {
                    if (
                        existingDatabases.Find(
                            x =>
                            0 == string.Compare(db.Value.Name, x.Name, !_SQLInstance.CaseSensitive)) ==
                        null)
                    {
                        var d = missing.Find(x => 0 == string.Compare(x.Name, db.Value.Name, !_SQLInstance.CaseSensitive));
                        if (d != null)
                        {
                            InsertUpdateRawCounters(db.Key, d.Counters);
                        }
                    }
                }

				// Databases are read again so the second pass can find the new rows.
				existingDatabases = RepositoryManager.p_GetDatabases(SQLInstanceID);
			}

			// Raw data is read again so the second pass cooks against the baselines just stored.
			lastCounters = RepositoryManager.p_GetRawPerformanceData(SQLInstanceID);

		    // Second-collection samples are cooked only, never stored.
		    var refetch = new WMIPerfSqlDatabaseCollector(ver ,state,SQLInstanceName);
            refetch.Run();
            if (!refetch.IsDataValid)
                return;

            foreach (var pd in missing)
            {
                // d is null when the database has vanished from the second collection, and the
                // repository lookup may be null too; either one makes the overload below return.
                var d = refetch.Databases.FirstOrDefault(x => 0 == string.Compare(pd.Name, x.Name, !_SQLInstance.CaseSensitive));
                UpdateDatabasePerformance(
                    existingDatabases.Find(
                        x => 0 == string.Compare(pd.Name, x.Name, !_SQLInstance.CaseSensitive)), d, lastCounters);
            }
		}

		/// <summary>
		/// Cooks each database counter against its stored sample and writes transactions per second
		/// as a long; failures are logged per database.
		/// </summary>
		private void UpdateDatabasePerformance(Database d, WMIPerfSqlDatabase p, List<RawPerformanceCounter> lastCounters)
		{
			if (d == null)
				return;

            if (p == null)
                return;

		    try
		    {
		        foreach (var c in p.Counters)
                {
                    var cc = c;
                    c.CalculateCooked(lastCounters.Find(x => x.Metric == cc.Metric && x.ObjectID == d.ID));
                }

                RepositoryManager.p_UpdateDatabasePerformance(d.ID, (long)p.TransactionsPerSec.Cooked);
		    }
		    catch (Exception ex)
		    {
		        ExceptionLogger.Log(logX, string.Format("GatherInstancePerformanceJob.UpdateDatabasePerformance() Exception for database {0} on instance {1}",d.Name,SQLInstanceName), ex);
		    }
		}
	}
}
