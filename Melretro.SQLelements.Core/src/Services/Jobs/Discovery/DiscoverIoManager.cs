namespace Melretro.SQLelements.Core.Services.Jobs.Discovery {
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Linq;

    using Melretro.SQLelements.Common;
    using Melretro.SQLelements.Common.Helpers;
    using Melretro.SQLelements.Core.Repository;
    using Melretro.SQLelements.Core.Repository.Data;

    using TracerX;

    /// <summary>
    /// The discovery IO manager is used to manage incoming discovery data without
    /// blocking discovery threads and slowing down discovery.
    /// </summary>
    public sealed class DiscoverIoManager : IDisposable, IEqualityComparer<DiscoverDomain> {
        /// <summary>
        /// The log x
        /// </summary>
        private static Logger LOGX = Logger.GetLogger("DiscoverIoManager");
        /// <summary>
        /// The _instance
        /// </summary>
        private static DiscoverIoManager _instance;
        /// <summary>
        /// The _writer timer
        /// </summary>
        private ServiceTimer _writerTimer;
        /// <summary>
        /// The _instances
        /// </summary>
        private BlockingCollection<string> _instances;
        /// <summary>
        /// The _known instances
        /// </summary>
        private ConcurrentDictionary<string, object> _knownInstances;

        /// <summary>
        /// Prevents a default instance of the <see cref="DiscoverIoManager"/> class from being created.
        /// </summary>
        private DiscoverIoManager() {
            // The collection holds names awaiting save. The dictionary remembers names already
            // queued so each one is queued once.
            _instances = new BlockingCollection<string>();
            _knownInstances = new ConcurrentDictionary<string, object>();
            // Pending names are saved every 60000 ms (one minute) on a timer, which keeps database
            // writes off the discovery threads.
            _writerTimer = new ServiceTimer(WriteTimerCallback, 60000);
            _writerTimer.Start();
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="DiscoverIoManager"/> class.
        /// </summary>
        static DiscoverIoManager() {
            // The single shared instance is created by the static constructor, and its timer
            // starts on first use of the class.
            _instance = new DiscoverIoManager();
        }

        /// <summary>
        /// Gets the instance.
        /// </summary>
        /// <value>The instance.</value>
        public static DiscoverIoManager Instance {
            get { return _instance; }
        }

        /// <summary>
        /// Adds the domains.
        /// </summary>
        /// <param name="domains">The domains.</param>
        internal void AddDomains(List<DiscoverDomain> domains) {
            var knownDomains = RepositoryManager.p_GetDomains();
            // Except uses this class's comparer, so a domain counts as known when its DnsName
            // matches ignoring case. Duplicates within the input are also dropped.
            var difference = domains.Except(knownDomains, this);
            foreach (var domain in difference) {
                if (domain.Name.Equals("WORKGROUP")) {
                    continue;
                }

                RepositoryManager.p_InsertUpdateDiscoverDomain(domain);
            }
        }

        /// <summary>
        /// Adds the instance.
        /// </summary>
        /// <param name="instanceName">Name of the instance.</param>
        public void AddInstance(string instanceName) {
            // Names are normalized before deduplication so variants that normalize alike are
            // queued once.
            string normalizedInstanceName =
                SqlServerHelper.NormalizeSqlServerInstanceName(instanceName, false);
            LOGX.VerboseFormat("Discovered " + normalizedInstanceName);
            // Only the first sighting since the last Initialize is queued, and later sightings are
            // ignored.
            if (_knownInstances.TryAdd(normalizedInstanceName, OBJECT)) {
                _instances.TryAdd(normalizedInstanceName);
            }
        }

        /// <summary>
        /// The OBJECT field.
        /// </summary>
        private static object OBJECT = new object();

        /// <summary>
        /// Writes the timer callback.
        /// </summary>
        /// <param name="state">The state.</param>
        private void WriteTimerCallback(object state) {
            PersistNewInstances();
        }

        /// <summary>
        /// Persists the new instances.
        /// </summary>
        private void PersistNewInstances() {
            // Early exit on ticks with nothing pending.
            if (_instances.Count == 0) {
                return;
            }

            List<string> instances = new List<string>();


            string instance;
            // Keeps draining until no item arrives for one second, so names added during the drain
            // join this batch. Every drain ends with a one-second wait.
            while (_instances.TryTake(out instance, 1000)) {
                instances.Add(instance);
            }

            // The timer and Initialize both drain here, so the collection may have been emptied
            // since the count check.
            if (instances.Count == 0) {
                return;
            }

            // Returns how many names were new to the store, which can be fewer than the batch
            // size.
            var countAdded = InstanceManager.InsertDiscoveredInstances(instances);

            LOGX.InfoFormat("Discovered {0} new instances added from batch of {1} instances", countAdded, instances.Count);
            foreach (var inst in instances) {
                LOGX.VerboseFormat("Discovered instance: {0}", inst);
            }
        }

        /// <summary>
        /// Initializes this instance.
        /// </summary>
        public void Initialize() {
            // Pending names are flushed before the known set is cleared so nothing queued earlier
            // is lost. Afterwards every name found is queued again.
            PersistNewInstances();
            _knownInstances.Clear();
        }

        /// <summary>
        /// To detect redundant calls.
        /// </summary>
        private bool disposed;

        #region IDisposable Support

        /// <summary>
        /// Performs application-defined tasks associated with
        /// freeing, releasing, or resetting unmanaged resources.
        /// </summary>
        public void Dispose() {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Releases unmanaged and - optionally - managed resources.
        /// </summary>
        /// <param name="disposing">
        /// <c>true</c> to release both managed and unmanaged resources; <c>false</c> to release only unmanaged resources.
        /// </param>
        private void Dispose(bool disposing) {
            if (disposed) {
                return;
            }

            if (disposing) {
                _writerTimer.Dispose();
                _instances.Dispose();
            }

            disposed = true;
        }

        #endregion IDisposable Support

        /// <summary>
        /// Determines whether the specified objects are equal.
        /// </summary>
        /// <param name="x">The first object of type <paramref name="x" /> to compare.</param>
        /// <param name="y">The second object of type <paramref name="x" /> to compare.</param>
        /// <returns><c>true</c> if the specified objects are equal; otherwise, <c>false</c>.</returns>
        public bool Equals(DiscoverDomain x, DiscoverDomain y) {
            // Domains are equal when DnsName matches ignoring case, and DnsName must not be null
            // on either side.
            return x.DnsName.Equals(y.DnsName, StringComparison.InvariantCultureIgnoreCase);
        }

        /// <summary>
        /// Returns a hash code for this instance.
        /// </summary>
        /// <param name="obj">The obj.</param>
        /// <returns>A hash code for this instance, suitable for use in hashing algorithms and data structures like a hash table. </returns>
        public int GetHashCode(DiscoverDomain obj) {
            // Lower-cases the DnsName so names that are equal under Equals hash alike, for example
            // "Corp.Local" and "corp.local".
            return obj.DnsName.ToLower().GetHashCode();
        }
    }
}
