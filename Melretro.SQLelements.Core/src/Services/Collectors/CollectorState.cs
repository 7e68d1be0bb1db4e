using System;
using System.Collections.Generic;
using System.Management;
using Melretro.SQLelements.Common;
using Melretro.SQLelements.Common.Helpers;
using Melretro.SQLelements.Common.SqlServer;
using TracerX;

namespace Melretro.SQLelements.Core.Services.Collectors
{
    /// <summary>
    /// This is the common state used by all Collectors. It stores the ISqlConnection and/or the WmiHelper objects;
    /// Collectors have to make only one connection at the start and all subsequent requests to access more information
    /// will use this state object.
    /// </summary>
    internal class CollectorState
    {
        private string _machineName;
        private Dictionary<string, ManagementScope> _mapNamespaceToScope;
    		private object _lockScope = new object();
        private static readonly Logger logX = Logger.GetLogger("CollectorState");

        ///<summary>The ISqlConnection object; Use this to run TSQL.</summary>
        public ISqlConnection Connection { get; private set; }

        ///<summary>If you use a connection object (see above), you can also pass connection information for wmi access</summary>
        public SqlServerConnectionInfo ConnectionInfo { get; private set; }

        ///<summary>Do you want to access WMI from code or stored procedures using TSQL?</summary>
        public bool UseDirectWmi
        {
            // This turns true once GetWmiScope runs, because that method creates a WmiHelper when
            // none was given.
            get { return null != Wmi; }
        }

        ///<summary>The WmiHelper object; Use this to run WQL.</summary>
        public WmiHelper Wmi { get; private set; }

        /// <summary>
        /// This stays null until GetWmiScope runs, unless the WMI-only constructor supplied it.
        /// </summary>
        public string MachineName
        {
            get { return _machineName; }
        }

        /// <summary>
        /// Constructor with a connection object.
        /// </summary>
        /// <param name="info">WMI Access will create a new connection when certain data is being collected, so it needs the connection information to accomplish this.</param>
        /// <param name="conn">The ISqlConnection object which will be used on this instance of SQL Server.</param>
        public CollectorState(SqlServerConnectionInfo info, ISqlConnection conn) : this(info, conn, null) { }

        /// <summary>
        /// Creates a state object that only contains information about accesing WMI.
        /// </summary>
        /// <param name="wmi">You must create a WmiHelper object and pass it here, so logons are only attempted once and are cached afterward.</param>
        public CollectorState(WmiHelper wmi, string machineName) : this(null, null, wmi)
        {
            _machineName = machineName;
        }

        /// <summary>
        /// This constructor is called by the two above.
        /// </summary>
        public CollectorState(SqlServerConnectionInfo info, ISqlConnection conn, WmiHelper wmi) 
        {
            Connection = conn;
            ConnectionInfo = info;
            Wmi = wmi;
        }

        /// <summary>
        /// Get the WMI namespace for repeated access to WMI.
        /// </summary>
        /// <returns>A ManagementScope object which has access to the WMI namespace for the current computing being used.</returns>
        public ManagementScope GetWmiScope()
        {
            return GetWmiScope( WmiHelper.WMI_Namespace_CIMV2, false );
        }

        public ManagementScope GetWmiScope( string wmiNamespace, bool isPktPrivacy )
        {
          // A single lock covers the lazy dictionary, the WmiHelper creation, the name lookup and
          // the cache update.
          lock (_lockScope)
          {
            if ( null == _mapNamespaceToScope )
            {
              _mapNamespaceToScope = new Dictionary<string, ManagementScope>();
            }

            if ( null == Wmi )
            {
              // This prevents a huge problem with anything that uses a CollectorState that is not fully constructed, such as
              // calls to Collector.CollectAll.
              Wmi = new WmiHelper();
            }

            try
            {
              // The name is looked up only once. If the lookup throws, the field stays null and the
              // exception is passed on, so it is retried on the next call.
              if ( null == _machineName )
              {
                _machineName = GetMachineName();
              }
            }
            catch (Exception e)
            {
              ExceptionLogger.Log( string.Format( "GetWmiScope({0}) Exception:", wmiNamespace ), e );
              throw;
            }

            ManagementScope scope;
            // The cache is keyed by namespace only, so the first call for a namespace decides
            // which scope is stored.
            if ( !_mapNamespaceToScope.TryGetValue( wmiNamespace, out scope ) )
            {
              _mapNamespaceToScope.Add( wmiNamespace, scope = Wmi.GetManagementScope( wmiNamespace, _machineName, isPktPrivacy ) );
            }

            // A scope cached without packet privacy is replaced when privacy is requested, but
            // never downgraded: a later call with isPktPrivacy false returns the packet-privacy
            // scope already cached.
            if ( isPktPrivacy && scope.Options.Authentication != AuthenticationLevel.PacketPrivacy )
            {
              logX.DebugFormat( "Switching to use Packet Privacy for {0} on machine {1}", wmiNamespace, _machineName );
              _mapNamespaceToScope[wmiNamespace] = scope = Wmi.GetManagementScope( wmiNamespace, _machineName, isPktPrivacy );
            }
            return scope;
          }
        }

        private string GetMachineName()
        {
            if (Connection != null)
            {
                return SqlServerHelper.GetMachineName(Connection);
            }

            if (ConnectionInfo == null)
            {
                // With neither a connection nor connection info, an empty string is cached and
                // never looked up again.
                return string.Empty;
            }

            // This opens a temporary connection just to read the name, and it is disposed
            // afterward.
            using (ISqlConnection ci = SqlServerHelper.OpenConnection(ConnectionInfo))
            {
                return SqlServerHelper.GetMachineName(ci);
            }
        }
    }
}
