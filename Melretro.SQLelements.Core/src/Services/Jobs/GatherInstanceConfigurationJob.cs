/*
 * Refreshes the stored picture of one SQL Server instance: it opens one connection, checks that
 * the server version is supported, then runs a fixed chain of steps covering instance properties,
 * hosts, server hardware and OS, databases, configuration options, network adapters and DBCC
 * CHECKDB status. The order matters: instance properties update the cached Clustered and
 * CaseSensitive flags that the host and database steps read, and hosts are rewritten before the
 * server step reloads them to reach passive nodes. All steps share one CollectorState built from
 * the connection. An exception in any step is logged and skips the remaining steps, and the
 * connection is disposed in every case.
 */
namespace Melretro.SQLelements.Core.Services.Jobs {
   using System;
   using System.Collections.Generic;
   using System.Linq;

   using Melretro.SQLelements.Common;
   using Melretro.SQLelements.Common.Extensions;
   using Melretro.SQLelements.Common.Helpers;
   using Melretro.SQLelements.Common.SqlServer;
   using Melretro.SQLelements.Core.Alerts;
   using Melretro.SQLelements.Core.Repository;
   using Melretro.SQLelements.Core.Repository.Data;
   using Melretro.SQLelements.Core.Services.Collectors;
   using Melretro.SQLelements.Core.Services.Collectors.WMI;
   using Melretro.SQLelements.Core.Services.Collectors.SQL;
   using Melretro.SQLelements.Core.Services.Shared;

   using TracerX;

   /// <summary>
   /// Scheduled job that writes collected instance, server, database and alert data into the
   /// repository through RepositoryManager.
   /// </summary>
   class GatherInstanceConfigurationJob : BaseJob
   {
      static Logger logX = Logger.GetLogger("GatherInstanceConfigurationJob");

      public GatherInstanceConfigurationJob(Scheduler scheduler, Instance instance)
         : base(scheduler, JobType.GatherInstanceConfiguration, instance) {
      }


      public override JobSchedule GetDefaultJobSchedule() {
         // 1440 minutes times 60 gives 86400, which matches a daily run only if RunEvery counts
         // seconds.
         return new JobSchedule(){JobType = this.JobType, SQLInstanceID = this.SQLInstanceID, Active = true, RunEvery = 1440 * 60}; // once a day
      }

      public override void SubJobPerform() {
         using (TracerX.CallEnder ce = logX.InfoCall(string.Format("GatherInstanceConfigurationJob.SubJobPerform({0})", this.SQLInstanceName))) {
            // Runs before every check, so the last-run time is recorded even when the instance is
            // missing, disabled, unsupported or the run throws.
            UpdateLastRun();

            try {
               if (this._SQLInstance == null) {
                  logX.Debug("no instance provided to collect data from");
                  return;
               }

               if (!this._SQLInstance.Enabled) {
                  logX.Debug("instance is disabled - skip collection");
                  return;
               }

               // Opened outside the inner try, so a failure to open goes straight to the outer
               // catch and nothing is disposed.
               ISqlConnection conn = this._SQLInstance.OpenConnection();
               try {
                  // build the connection info...
                  SqlServerConnectionInfo ci = this._SQLInstance.GetConnectionInfo();
                  // When UseOleForWmi is set, the state carries no WMI helper;
                  // UpdateServerConfiguration then falls back to the cached Clustered flag for the
                  // active host.
                  CollectorState s = new CollectorState(ci, conn, this._SQLInstance.UseOleForWmi ? null : new WmiHelper(){Authentication = this._SQLInstance.WmiAuthToken});

                  SqlServerVersion version;
                  // Returning here still passes through the finally block, so the connection is
                  // disposed.
                  if (!IsSupportedVersion(conn, out version)) {
                     return;
                  }

                  // Update Instance properties (CASE, Collation, SQL Edition, SQL Version, Security, Port)
                  UpdateInstanceProperties(ci, conn, version, s);

                  // update the associated hosts...
                  UpdateInstanceHosts(ci, conn, version, s);

                  // collect the configuration for the active servers...
                  UpdateServerConfiguration(ci, conn, version, s);

                  // update the databases...
                  UpdateDatabases(ci, conn, version, s);

                  // update the configurations...
                  UpdateInstanceConfigurationOptions(ci, conn, version, s);

                  // update the network adapters...
                  UpdateNetworkAdapters(version, s);

                  // Update Database DBCC CHECKDB status
                  UpdateDatabasesCheckDB(ci, conn, version, s);
               } finally {
                  if (conn != null) {
                     conn.Dispose();
                  }
               }
            } catch (Exception ex) {
               // Catches failures from every step, so one failing step ends the run for this
               // instance without stopping the scheduler.
               ExceptionLogger.Log(logX, string.Format("GatherInstanceConfigurationJob.SubJobPerform() Exception for instance {0}", this.SQLInstanceName), ex);
            }
         }
      }

      /// <summary>
      /// Writes the collected values both to a fresh repository copy and to this job's cached
      /// instance, so later steps in the same run see them. If the collector reports invalid data,
      /// nothing changes and earlier cached values remain.
      /// </summary>
      void UpdateInstanceProperties(SqlServerConnectionInfo ci, ISqlConnection conn, SqlServerVersion ver, CollectorState s) {
         var props = new InstancePropertiesCollector(ver, s);
         props.Run();
         if (!props.IsDataValid)
            return;

         // Holds the shared instances lock across the read, change and write, so other users of
         // that lock cannot interleave an update of the same row.
         lock (RepositoryManager.Locks.instances) {
            Instance i = RepositoryManager.p_GetInstanceByID(this.SQLInstanceID);
            if (i == null) {
               logX.ErrorFormat("UpdateInstanceProperties failed to pull instance {0} ({1})", this.SQLInstanceName, this.SQLInstanceID);
               return;
            }
            i.Clustered = this._SQLInstance.Clustered = props.IsClustered;
            i.CaseSensitive = this._SQLInstance.CaseSensitive = props.IsCaseSensitive;
            i.SqlEdition = this._SQLInstance.SqlEdition = props.Edition;
            i.SqlVersion = this._SQLInstance.SqlVersion = props.ProductVersion;
            i.IsIntegratedSecurityOnly = this._SQLInstance.IsIntegratedSecurityOnly = props.IsIntegratedSecurityOnly;
            i.Port = this._SQLInstance.Port = props.Port;
            RepositoryManager.p_UpdateInstance(i);
            // Collation is stored by its own call rather than as a field on the Instance object.
            RepositoryManager.p_UpdateInstanceCollation(i.ID, props.Collation);
         }
      }

      /// <summary>
      /// Splits on dots, spaces and parentheses, drops empty pieces and joins the first three, e.g.
      /// "6.1.7601 (Service Pack 1)" gives "6", "1", "7601", "Service", … and returns "6.1.7601".
      /// Input with fewer than three pieces is returned unchanged.
      /// </summary>
      public static string FormatWindowsVersion(string p) {
         var versionParts = p.Split(new char[]{'.', ' ', '(', ')'}, StringSplitOptions.RemoveEmptyEntries);
         if (versionParts == null)
            return p;
         if (versionParts.Length < 3)
            return p;
         return string.Format("{0}.{1}.{2}", versionParts[0], versionParts[1], versionParts[2]);
      }

      /// <summary>
      /// Builds the current host list in upper case: cluster nodes from WMI, or from SQL Server
      /// when WMI gives nothing, plus the physical NetBIOS name of the node running the instance.
      /// It then deletes stored hosts missing from that list and marks the local node as the active
      /// host.
      /// </summary>
      void UpdateInstanceHosts(SqlServerConnectionInfo ci, ISqlConnection conn, SqlServerVersion ver, CollectorState s) {
         // Snapshot taken before any inserts, so the pruning loop below only ever considers hosts
         // that existed before this run.
         InstanceHostCollection hosts = RepositoryManager.p_GetInstanceHosts(this.SQLInstanceID);

         var activeHosts = new List<string>();
         if (_SQLInstance.Clustered ) {
            var wmiClusterInfo = new WMIMSClusterNodeCollector(ver, s);
            wmiClusterInfo.Run();
            List<string> lst;

            if (wmiClusterInfo.IsDataValid && !wmiClusterInfo.ClusterNodes.IsNullOrEmpty()) {
               foreach(var node in wmiClusterInfo.ClusterNodes) {
                  activeHosts.Add(node.Name.ToUpper());
                  RepositoryManager.p_InsertInstanceHost(this.SQLInstanceID, node.Name.ToUpper());
               }
               
            } else {
               try {
                  logX.InfoFormat("Failed to pull cluster information from WMI for {0}.  Trying to pull from dmv.", ci.InstanceName);
                  lst = SqlServerHelper.GetClusterNodes(conn);
                  foreach(String hostname in lst) {
                     activeHosts.Add(hostname.ToUpper());
                     RepositoryManager.p_InsertInstanceHost(this.SQLInstanceID, hostname.ToUpper());
                  }
                  
               } catch (Exception ex) {
                  ExceptionLogger.Log(logX, string.Format("Failed to pulled cluster nodes for {0}", ci.InstanceName), ex);
                  // When both WMI and the SQL fallback fail, the method ends here: the local host
                  // is not added, stale hosts are not pruned and no active host is set.
                  return;
               }
            }
         }

         string local_hostname = SqlServerHelper.GetComputerNamePhysicalNetBIOS(conn).ToUpper();
         // Compared case-insensitively so a host already present under different casing is not
         // added twice.
         if (!activeHosts.Contains(local_hostname, StringComparer.InvariantCultureIgnoreCase)) {
            activeHosts.Add(local_hostname);
            RepositoryManager.p_InsertInstanceHost(this.SQLInstanceID, local_hostname);
         }

         foreach(var host in hosts) {
            // Case-insensitive match keeps a stored "node1" when "NODE1" was collected.
            if (!activeHosts.Contains(host.Name, StringComparer.InvariantCultureIgnoreCase)) {
               RepositoryManager.p_DeleteInstanceHost(host.ID);
            }
         }
         // Reloaded so rows inserted above, with their IDs, can be found for the active-host
         // update.
         hosts = RepositoryManager.p_GetInstanceHosts(this.SQLInstanceID);

         foreach(var host in hosts) {
            // The first stored host matching the local name, ignoring case, becomes the active
            // host and ends the method.
            if (String.Compare(host.Name, local_hostname, true) == 0) {
               RepositoryManager.p_SetActiveInstanceHost(this.SQLInstanceID, host.ID);
               return;
            }
         }
         logX.ErrorFormat("Failed to find the host {1} for instance {0} in the repository", this.SQLInstanceName, local_hostname);
      }


      /// <summary>
      /// Two passes over the repository databases: the first refreshes the last CHECKDB time from
      /// the server, the second feeds each enabled database except tempdb through cloned "never
      /// checked" and "long time since check" alert definitions, whose notifications are queued
      /// once at the end.
      /// </summary>
      void UpdateDatabasesCheckDB(SqlServerConnectionInfo ci, ISqlConnection conn, SqlServerVersion ver, CollectorState state) {
         DatabaseAlertDefinition neverCheckdbAlert = (DatabaseAlertDefinition)AlertManager.Default[AlertMetrics.DatabaseCheckDBNever].Clone();
         DatabaseAlertDefinition longCheckdbAlert = (DatabaseAlertDefinition)AlertManager.Default[AlertMetrics.DatabaseCheckDBLongTime].Clone();
         var dbs = RepositoryManager.p_GetDatabases(this.SQLInstanceID);

         // First pass: collect last_dbcc_checkdb, update data repository if time
         // value has changed
         foreach (Database db in dbs)
         {
            // Only online, enabled databases are queried; the others keep their stored timestamp.
            if (db.Availability == DatabaseAvailabilityTypes.Online && db.Enabled)
            {
               LastDbccCheckdbCollector lastDbccCheckdb = new LastDbccCheckdbCollector(ver, db.Name, state);
               lastDbccCheckdb.Run();

               // Writes only on change, and also updates the in-memory object so the alert pass
               // below sees the new time.
               if (lastDbccCheckdb.IsDataValid && db.LastDbccCheckdb != lastDbccCheckdb.Timestamp)
               {
                  db.LastDbccCheckdb = lastDbccCheckdb.Timestamp;
                  RepositoryManager.p_UpdateDatabaseDbccCheckDb(db.ID, lastDbccCheckdb.Timestamp);
               }
            }
         }

         // Covers enabled databases whatever their availability, so an offline database is judged
         // by its stored timestamp. The tempdb test is case-sensitive.
         foreach(var db in dbs) {
            if (db.Enabled && !db.Name.Equals("tempdb")) {
               neverCheckdbAlert.Process(_SQLInstance, db.ID, db, JobType);
               longCheckdbAlert.Process(_SQLInstance, db.ID, db, JobType);
            }
         }

         neverCheckdbAlert.QueueNotifications();
         longCheckdbAlert.QueueNotifications();
      }


      /// <summary>
      /// SyncDatabases runs first and its Databases dictionary drives the alerts, with each key
      /// passed as the database ID. A synced database whose repository row is disabled is skipped;
      /// one with no repository match is still processed.
      /// </summary>
      void UpdateDatabases(SqlServerConnectionInfo ci, ISqlConnection conn, SqlServerVersion ver, CollectorState state) {
         DatabaseAlertDefinition neverBackupAlert = (DatabaseAlertDefinition)AlertManager.Default[AlertMetrics.DatabaseNeverBackupUp].Clone();
         DatabaseAlertDefinition staleBackupAlert = (DatabaseAlertDefinition)AlertManager.Default[AlertMetrics.DatabaseStaleBackup].Clone();
         DatabaseAlertDefinition tempdbFileSizeAlert = (DatabaseAlertDefinition)AlertManager.Default[AlertMetrics.TempdbFileSizeInconsistent].Clone();
         DatabaseAlertDefinition autoShrinkAlert = (DatabaseAlertDefinition)AlertManager.Default[AlertMetrics.DatabaseAutoShrinkEnabled].Clone();

         SyncDatabases sync = new SyncDatabases();
         sync.Run(this._SQLInstance, ver, state);

         DatabaseCollection dbs = RepositoryManager.p_GetDatabases(this.SQLInstanceID);
         Melretro.SQLelements.Core.Repository.Data.Database repo_db = null;

         foreach(var db in sync.Databases) {
            if (dbs != null) {
               // The ignore-case argument is the inverse of the instance's case sensitivity, so on
               // a case-insensitive instance "Sales" matches "SALES".
               repo_db = dbs.Find((repoDb) => 0 == String.Compare(repoDb.Name, db.Value.Name, !this._SQLInstance.CaseSensitive));
               if (repo_db != null && !repo_db.Enabled)
                  continue;
            }

            autoShrinkAlert.Process(this._SQLInstance, db.Key, db.Value, this.JobType);
            // tempdb gets the file-size consistency check instead of the backup checks; the
            // auto-shrink check applies to every processed database.
            if (db.Value.Name.Equals("tempdb")) {
               tempdbFileSizeAlert.Process(this._SQLInstance, db.Key, db.Value, this.JobType);
            } else {
               neverBackupAlert.Process(this._SQLInstance, db.Key, db.Value, this.JobType);
               staleBackupAlert.Process(this._SQLInstance, db.Key, db.Value, this.JobType);
            }
            
         }

         // Queued only after all databases are processed, once per alert definition.
         neverBackupAlert.QueueNotifications();
         staleBackupAlert.QueueNotifications();
         autoShrinkAlert.QueueNotifications();
         tempdbFileSizeAlert.QueueNotifications();
      }

      /// <summary>
      /// Stores every option the collector reports, runs the xp_cmdshell and optimize-for-ad-hoc
      /// alerts on their matching options, then deletes stored options no longer reported. If the
      /// collector's data is invalid, the stored options are left untouched.
      /// </summary>
      void UpdateInstanceConfigurationOptions(SqlServerConnectionInfo ci, ISqlConnection conn, SqlServerVersion ver, CollectorState state) {
         InstanceConfigurationAlertDefinition xcmdAlert = (InstanceConfigurationAlertDefinition)AlertManager.Default[AlertMetrics.InstanceXpCmdShellEnabled];
         InstanceConfigurationAlertDefinition optAdhocAlert = (InstanceConfigurationAlertDefinition)AlertManager.Default[AlertMetrics.InstanceOptimizeAdhocEnabled];

         InstanceConfigurationCollection oldCfgs = RepositoryManager.p_GetInstanceConfigurations(this.SQLInstanceID);
         List<int> activeConfigs = new List<int>();

         InstanceConfigurationsCollector configs = new InstanceConfigurationsCollector(ver, state);
         configs.Run();

         if (configs.IsDataValid) {
            foreach (InstanceConfigurationOption conf in configs.Configs) {
               activeConfigs.Add(conf.ConfigurationId);

               RepositoryManager.p_InsertUpdateInstanceConfiguration(SQLInstanceID, conf.ConfigurationId, conf.Name, conf.Value,
                  conf.Minimum, conf.Maximum, conf.ValueInUse, conf.Description);

               // Other configuration IDs are stored but raise no alert here.
               switch ((InstanceConfigurations)conf.ConfigurationId) {
                  case InstanceConfigurations.OptimizeAdHocWorkloads:
                     optAdhocAlert.Process(this._SQLInstance, conf, JobType);
                     break;

                  case InstanceConfigurations.xp_cmdshell:
                     xcmdAlert.Process(this._SQLInstance, conf, JobType);
                     break;
               }
            }

            // oldCfgs was loaded before the inserts above, so only options absent from this run's
            // result are deleted.
            foreach (InstanceConfiguration oldCfg in oldCfgs) {
               if (!activeConfigs.Contains(oldCfg.ConfigurationId)) {
                  RepositoryManager.p_DeleteInstanceConfiguration(SQLInstanceID, oldCfg.ConfigurationId);
               }
            }
         }
      }

      /// <summary>
      /// Collects server configuration for the active node through the instance's own state, then
      /// for every other stored host through a new WMI state aimed at that host name. A host is
      /// mapped to its server only when collection returns a result.
      /// </summary>
      void UpdateServerConfiguration(SqlServerConnectionInfo ci, ISqlConnection conn, SqlServerVersion ver, CollectorState s) {
         using (CallEnder ce = logX.InfoCall(string.Format("UpdateServerConfiguration - {0}:{1}", ci.InstanceName, ver)))
         {
            // Determine active server details...
            ServerConfiguration svrInfo = UpdateServerConfiguration(ver, s, conn);
            // The active node name as SQL Server reports it, upper-cased for the comparison with
            // stored hosts.
            string hostname = SqlServerHelper.GetComputerNamePhysicalNetBIOS(conn).ToUpper();
            if (svrInfo != null) {
               MapInstanceToServer(hostname, svrInfo.ServerID);
               logX.InfoFormat("Map active instance host {0} - {1}:{2}", ci.InstanceName, hostname, svrInfo.ServerID);
            }

            // Next, for each passive host determine server details..
            var hosts = RepositoryManager.p_GetInstanceHosts(this.SQLInstanceID);
            if (hosts == null) {
               logX.InfoFormat("Failed to load hosts for {0}", ci.InstanceName);
               return;
            }
            foreach( var host in hosts ) {
               if ( host == null )
                  continue;
               if (String.Compare(host.Name, hostname, true) != 0) {
                  logX.InfoFormat("Read server config for {0} and passive server {1}", ci.InstanceName, host.Name);
                  // Passive hosts always get a WMI helper, even when the instance is set to use
                  // OLE for WMI.
                  svrInfo = UpdateServerConfiguration(ver, new CollectorState(new WmiHelper(){Authentication = this._SQLInstance.WmiAuthToken}, host.Name), conn);
                  if (svrInfo == null) {
                     logX.InfoFormat("Failed to read server config for {0} and passive server {1}", ci.InstanceName, host.Name);
                  } else {
                     logX.InfoFormat("Mapping server config for {0} and passive server {1}:{2}", ci.InstanceName, host.Name, svrInfo.ServerID);
                     MapInstanceToServer(host.Name, svrInfo.ServerID);
                  }
               }
            }
         }
      }


      /// <summary>
      /// Collects OS, computer system and processor details, upserts the server row and its
      /// configuration, and returns the result. It returns null, writing nothing, when computer
      /// system data is invalid.
      /// </summary>
      ServerConfiguration UpdateServerConfiguration(SqlServerVersion ver, CollectorState s, ISqlConnection conn) {
         var newInfo = new ServerConfiguration();

         var osCollector = new WMIOperatingSystemCollector(ver, s);
         osCollector.Run();
         if (osCollector.IsDataValid) {
            newInfo.Os = osCollector.OsInfo.OperatingSystem;
            newInfo.OsVersion = osCollector.OsInfo.Version;
            newInfo.SpMajorVersion = osCollector.OsInfo.ServicePackMajorVersion;
            newInfo.SpMinorVersion = osCollector.OsInfo.ServicePackMinorVersion;
         }

         // 51655 - Wmi can be disabled by system administrators - in which case
         // we need to use sql server discovery. In this case, we will need the computer version info
         // to determine if we can use the legacy queries or DMV's
         // Default to Windows 2003
         int assumeOsMajorVersion = 5;
         // When the OS collector failed, OsVersion stays empty and major version 5 is assumed. An
         // OS version string that System.Version cannot parse throws, and SubJobPerform's catch
         // ends the run.
         if (!string.IsNullOrEmpty(newInfo.OsVersion)) {
            /* Do not change major version number */
            System.Version tmp = new System.Version(newInfo.OsVersion);
            assumeOsMajorVersion = tmp.Major;
         }

         var csCollector = new WMIComputerSystemCollector(ver, s, assumeOsMajorVersion);
         csCollector.Run();
         if (!csCollector.IsDataValid)
            return null;

         // The server row is keyed from name, DNS host name and domain, and the returned ID links
         // the configuration and host mapping to it.
         newInfo.ServerID = RepositoryManager.p_InsertUpdateServer(csCollector.CsInfo.Name, csCollector.CsInfo.DNSHostName, csCollector.CsInfo.Domain);
         newInfo.Manufacturer = csCollector.CsInfo.Manufacturer;
         newInfo.Model = csCollector.CsInfo.Model;
         newInfo.TotalPhysicalMemory = csCollector.CsInfo.TotalPhysicalMemory;
         // WMI reports CurrentTimeZone in minutes from UTC, so -300 becomes -5.0 hours.
         newInfo.UtcOffset = csCollector.CsInfo.CurrentTimeZone / 60.0;
         newInfo.IsVirtual = csCollector.CsInfo.IsVirtual;

         // For an OS major version above 5, the core counts come from WMI; otherwise they come
         // from SQL Server, and they stay unset if that query fails.
         if (assumeOsMajorVersion > 5) {
            newInfo.PhysicalCores = csCollector.CsInfo.NumberOfProcessors;
            newInfo.LogicalCores = csCollector.CsInfo.NumberOfLogicalProcessors;
         }
         else {
            int logCores, physCores;
            if(SqlServerHelper.GetProcessorInfo(conn, out logCores, out physCores)) {
               newInfo.LogicalCores = logCores;
               // Worked example: logCores 8 and physCores 2 give PhysicalCores 4; Math.Max keeps a
               // reported 0 from dividing by zero.
               newInfo.PhysicalCores = logCores / Math.Max(physCores, 1);
            }
         }

         var processorInfo = new WMIProcessorCollector(ver, s);
         processorInfo.Run();
         // Only the first processor's speed and name are kept.
         if (processorInfo.IsDataValid && processorInfo.Procs.Count > 0)
         {
             newInfo.CpuSpeedsMhz = processorInfo.Procs[0].MaxClockSpeed.ToString();
             newInfo.CpuName = processorInfo.Procs[0].Name;
         }

         // Uses the WMI cluster check on the target machine when a helper exists, otherwise the
         // cached instance flag set by UpdateInstanceProperties.
         newInfo.Clustered = s.Wmi != null ? s.Wmi.IsClustered(s.MachineName) : _SQLInstance.Clustered;

         RepositoryManager.p_InsertUpdateServerConfiguration(newInfo);
         return newInfo;
      }

      /// <summary>
      /// Joins adapters to their configurations by Index and stores each joined adapter with its IP
      /// address. Stored adapters not seen this run are marked removed. Both collectors must
      /// succeed, or nothing is touched.
      /// </summary>
      void UpdateNetworkAdapters(SqlServerVersion ver, CollectorState s) {
         var adapterCollector = new WMINetworkAdapterCollector(ver, s);
         adapterCollector.Run();
         if (!adapterCollector.IsDataValid)
            return;

         var adapterConfigCollector = new WMINetworkAdapterConfigCollector(ver, s);
         adapterConfigCollector.Run();
         if (!adapterConfigCollector.IsDataValid)
            return;

         NetworkAdapterCollection adaptersActive = RepositoryManager.p_GetNetworkAdaptersByInstance(this.SQLInstanceID);
         List<string> activeAdapters = new List<string>();
         foreach (WMINetworkAdapter adapter in adapterCollector.NetworkAdapters) {
            var adapterConfig = adapterConfigCollector.Configs.FirstOrDefault(c => c.Index == adapter.Index);
            if (adapterConfig != null) {
               // Adapters with no matching configuration are ignored entirely, and so are those
               // whose lower-cased PNP ID starts with "root" and that have no IP address.
               string adapterPNPDeviceID = adapter.PNPDeviceID.ToLower();
               // ignoring certain adapters
               if (adapterPNPDeviceID.StartsWith("root") && string.IsNullOrEmpty(adapterConfig.IPAddress))
                  continue;

               // Added before the insert, so an adapter whose insert fails still counts as active
               // and is not removed below.
               activeAdapters.Add(adapter.Name);
               // Each insert failure is logged on its own so the remaining adapters are still
               // stored.
               try {
                  RepositoryManager.p_InsertUpdateNetworkAdapter(this.SQLInstanceID, adapter.Name, adapterConfig.IPAddress);
               } catch(Exception ex) {
                  ExceptionLogger.Log(logX, string.Format("Failed to update network adapter: SQLInstanceID:{0}, Name:{1}", this.SQLInstanceID, adapter.Name), ex);
               }
            }
         }

         foreach (NetworkAdapter adapter in adaptersActive) {
            if (!adapter.IsRemoved) {
               // Find returns null when no name matches, which counts as gone; matching follows
               // the instance's case sensitivity.
               if (string.IsNullOrEmpty(activeAdapters.Find(delegate(string x) { return 0 == String.Compare(adapter.Name, x, !this._SQLInstance.CaseSensitive); })))
               {
                  RepositoryManager.p_RemoveNetworkAdapter(adapter.ID);
               }
            }
         }
      }


      /// <summary>
      /// Ensures a host row exists for the instance and links it to the given server ID; an empty
      /// or null host name is ignored.
      /// </summary>
      void MapInstanceToServer(string hostname, int server_id) {
         if (!string.IsNullOrEmpty(hostname)) {
            int hostid = RepositoryManager.p_InsertInstanceHost(this.SQLInstanceID, hostname);
            RepositoryManager.p_UpdateInstanceHostServer(hostid, server_id);
         }
      }
   }
}
