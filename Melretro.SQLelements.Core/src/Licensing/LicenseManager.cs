using System;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Security.Cryptography;
using System.Text;
using Melretro.SQLelements.Common;
using Melretro.SQLelements.Common.Helpers;
using Melretro.SQLelements.Common.SqlServer;
using Melretro.SQLelements.Core.Repository;
using Melretro.SQLelements.Core.Repository.Data;
using Melretro.SQLelements.Core.Services;
using Microsoft.Win32;
using BBS.License;
using TracerX;

#nullable enable

namespace Melretro.SQLelements.Core.Licensing
{
    /// <summary>
    /// Holds the one cached licence for the process; every read and replacement of it goes through
    /// _lock so enforcement and key changes do not interleave.
    /// </summary>
    internal static class LicenseManager
    {
        /// <summary>
        /// MinValue makes the first interval check always run, since any interval is shorter than
        /// the time elapsed since then.
        /// </summary>
        private static DateTime _lastChecked = DateTime.MinValue;

        private static readonly object _lock = new object();
        private static LicenseSummary? _currentLicense;
        private static readonly Logger _logX = Logger.GetLogger(nameof(LicenseManager));

        /// <summary>
        /// Returns true iff there is no license or it IsExpired.
        /// </summary>
        public static bool IsExpired()
        {
            // No licence counts as expired, so callers treat a missing key the same as a lapsed
            // one.
            if (CurrentLicense == null)
            {
                return true;
            }
            return DateTime.Now >= CurrentLicense.Expiration;
        }

        public static void Log()
        {
            try
            {
                if (CurrentLicense != null)
                {
                    _logX.InfoFormat("License - ExpirationDate:{0} IsExpired:{1}", CurrentLicense.Expiration, IsExpired());
                }
                else
                {
                    _logX.Info("License - No license found!");
                }
            }
            catch (Exception e)
            {
                ExceptionLogger.Log(_logX, $"{nameof(LicenseManager)}.{nameof(Log)}() Exception", e);
            }
        }

        /// <summary>
        /// Returns the current license as previously determined by calling one of the CheckLicense methods.
        /// </summary>
        /// <returns>A LicenseSummary object for the current license.</returns>
        public static LicenseSummary CurrentLicense
        {
            get
            {
                lock (_lock)
                {
                    // The first read loads the licence lazily and also enforces it, which can
                    // resume or suspend collection as a side effect of a getter.
                    if (_currentLicense == null)
                    {
                        CheckLicense(true);
                    }
                    // Can still be null here when the summary could not be built, because
                    // GetLicenseSummary returns null on any exception.
                    return _currentLicense;
                }
            }
        }

        public static DateTime LastChecked
        {
            get
            {
                return LicenseManager._lastChecked;
            }
        }



        /// <summary>
        /// Checks the current license if more than the specified interval has expired since
        /// the last check. If the license check fails, the exception is caught and logged.
        /// </summary>
        public static void CheckLicenseIfIntervalExpired(TimeSpan interval)
        {
            // Only enforced checks move LastChecked, so calls to CheckLicense(false) do not
            // postpone the next periodic check.
            if ((DateTime.Now - LastChecked) > interval)
            {
                _logX.DebugFormat("Checking license since the last check was at {0} and the interval {1} expired.", LastChecked, interval);
                try
                {
                    CheckLicense(true);
                }
                catch (Exception x)
                {
                    // Failures are swallowed so a periodic caller keeps running; LastChecked is
                    // left unchanged and the next call retries.
                    _logX.Error("Daily license check failed:", x);
                }
            }
        }

        /// <summary>
        /// Check the registered instances against the license.
        /// If enforce is true, starts or suspends collection for all servers based on the result.
        /// </summary>
        public static LicenseSummary CheckLicense(bool enforce)
        {
            using (_logX.DebugCall())
            {
                lock (_lock)
                {
                    // A null result means the lookup threw; the previous licence is then kept and
                    // enforced again instead of being cleared.
                    LicenseSummary license = GetLicenseSummary(null);
                    CheckLicense(enforce, license ?? _currentLicense);
                    // Returns the fresh result, which may be null even though the cached licence
                    // was kept.
                    return license;
                }
            }
        }

        /// <summary>
        /// Makes the provided license the current one and logs its state.
        /// If enforce is true, resumes or suspends collection for all servers based on the license.
        /// </summary>
        private static void CheckLicense(bool enforce, LicenseSummary license)
        {
            using (_logX.DebugCall())
            {
                _logX.Debug("enforce = ", enforce);
                // Replaces the cached licence even when not enforcing, so a dry check still
                // changes what CurrentLicense returns.
                _currentLicense = license;

                if (_currentLicense != null)
                {
                    if (_currentLicense.Status == LicenseStatus.OK)
                    {
                        if (enforce)
                        {
                            Scheduler.Instance.ResumeAllCollection();
                        }

                        //Log a warning event if the license is about to expire
                        var expiresIn = _currentLicense.Expiration - DateTime.Now;
                        // Trials warn inside their last 7 days and other licences inside 14; a
                        // permanent licence expires at MaxValue and never falls inside either
                        // window.
                        int days = _currentLicense.IsTrial ? 7 : 14;
                        if (expiresIn < TimeSpan.FromDays(days))
                        {
                            var message = string.Format("License will expire soon: {0}", _currentLicense.ToString());
                            _logX.Warn(message);
                            try
                            {
                                // The event log write is optional, so a failure there is only
                                // logged and never stops enforcement.
                                TracerX.Logger.EventLogging.EventLog.WriteEntry(message, EventLogEntryType.Warning, 31000, 1);
                            }
                            catch (Exception e)
                            {
                                _logX.Error("Error writing to the event log for message:\n {0} \nError: {1}", message, e.ToString());
                            }
                        }

                        // Only a non-trial licence in OK state writes the registry marker.
                        if (!_currentLicense.IsTrial)
                        {
                            WriteRegistryMarker();
                        }
                    }
                    else
                    {
                        _logX.ErrorFormat("License Violation: {0}", _currentLicense.ToString());
                        if (enforce)
                        {
                            Scheduler.Instance.SuspendAllCollection();
                        }
                    }
                }
                else
                {
                    _logX.Error("License Violation: No license found!");
                    if (enforce)
                    {
                        Scheduler.Instance.SuspendAllCollection();
                    }
                }

                // The timestamp is set after enforcement has run, so a check that threw above does
                // not count as done.
                if (enforce)
                {
                    _lastChecked = DateTime.Now;
                }
            }
        }

        /// <summary>
        /// A null or empty key means "use the stored key"; only in that case is a trial created
        /// when nothing is stored, so an explicit key is never replaced by a trial.
        /// </summary>
        public static LicenseSummary GetLicenseSummary(string? key)
        {
            using (_logX.DebugCall())
                try
                {
                    int servers = -1;
                    string? repository = null;
                    bool keyIsNull = true;
                    if (String.IsNullOrEmpty(key))
                    {
                        _logX.Debug("key is null, will get key from repository.");
                        LicenseKey? repoKey = RepositoryManager.p_GetLicenseKey();
                        if (repoKey != null)
                        {
                            key = repoKey.Key;
                        }
                    }
                    else
                    {
                        keyIsNull = false;
                    }

                    // The server count and repository name come from the live repository, because
                    // both feed the count and scope checks in SummarizeKey.
                    using (var con = RepositoryManager.OpenConnection())
                    {
                        repository = SqlServerHelper.GetSqlServerName(con);
                        servers = RepositoryManager.p_CountRegisteredInstances(con);
                    }

                    if (keyIsNull && String.IsNullOrEmpty(key))
                    {
                        key = CreateTrial(repository);
                    }

                    LicenseSummary summary = LicenseSummary.SummarizeKey(servers, repository, key);
                    _logX.Info("Returning license: ", summary);
                    return summary;
                }
                catch (Exception e)
                {
                    _logX.Fatal(e);
                    // Every failure, including a database error, turns into null rather than an
                    // exception.
                    return null;
                }
        }

        /// <summary>
        /// Create a trial license key for the specified repository and save it in the repository.
        /// </summary>
        /// <returns>
        /// The license key as a string.
        /// </returns>
        private static string CreateTrial(string instance)
        {
            using (_logX.DebugCall())
            {
                DateTime created = RepositoryManager.f_GetRepositoryCreationDate();
                BBSLic lic = new BBSLic();
                lic.ExpirationDate = created.AddDays(14);
                lic.IsTrial = true;
                lic.Limit1 = BBSLic.Unlimited;
                lic.ProductID = 3500;
                lic.ProductVersion = new Version(1, 0);
                // Ties the trial to this repository name so SummarizeKey rejects it for another
                // repository.
                lic.SetScopeHash(instance);

                string keyString = lic.GetKeyString(LicensePW());
                AddKeyUnchecked(keyString);
                return keyString;
            }
        }

        /// <summary>
        /// Adds the product license key.
        /// </summary>
        /// <param name="key">The product license key to add.</param>
        /// <exception cref="ApplicationException">
        /// The specified license key is invalid. See the exception message for more details.
        /// </exception>
        public static LicenseSummary AddLicenseKey(string key)
        {
            using (_logX.DebugCall())
                lock (_lock)
                {
                    // If this lookup fails it returns null and the next line throws
                    // NullReferenceException instead of ApplicationException.
                    LicenseSummary currentLice = GetLicenseSummary(null);
                    LicenseSummary newLice = LicenseSummary.SummarizeKey(currentLice.MonitoredServers, currentLice.Repository, key);
                    string message = string.Empty;
                    switch (newLice.Status)
                    {
                        case LicenseStatus.OK:
                            if (!string.IsNullOrEmpty(newLice.Comment))
                            {
                                message = newLice.Comment;
                            }
                            else if ((currentLice.Status == LicenseStatus.OK) && !currentLice.IsPermanent && ((currentLice.Expiration > newLice.Expiration)))
                            {
                                message = "Existing license cannot be replaced by a new license with earlier expiration date.";
                            }
                            break;
                        case LicenseStatus.CountExceeded:
                            message = "The number of currently monitored servers is greater than the number allowed by the specified key.";
                            break;
                        case LicenseStatus.Expired:
                            message = "License has expired.";
                            break;
                        default:
                            message = !string.IsNullOrEmpty(newLice.Comment) ? newLice.Comment : "Internal error in license check.";
                            break;
                    }

                    if (!string.IsNullOrEmpty(message))
                    {
                        throw new ApplicationException(message);
                    }

                    // The stored key is read back and enforced, so the summary returned comes from
                    // the repository rather than from the key argument.
                    AddKeyUnchecked(key);
                    LicenseSummary summary = GetLicenseSummary(null);
                    CheckLicense(true, summary);
                    return summary;
                }
        }

        /// <summary>
        /// Updates the count of registered instances.
        /// </summary>
        public static void UpdateRegisteredInstanceCount()
        {
            try
            {
                // Not locked and not null-checked; when no licence is cached the
                // NullReferenceException is caught and logged.
                _currentLicense.MonitoredServers = RepositoryManager.p_CountRegisteredInstances();
            }
            catch (Exception e)
            {
                ExceptionLogger.Log(_logX, $"{nameof(LicenseManager)}.{nameof(UpdateRegisteredInstanceCount)}() Exception", e);
            }
        }

        /// <summary>
        /// Adds the license key to the repository and doesn't do any key validation.
        /// </summary>
        /// <param name="licenseKey">The license key to add.</param>
        private static void AddKeyUnchecked(string licenseKey)
        {
            RepositoryManager.p_InsertLicenseKey(licenseKey);
        }

        /// <summary>
        /// Creates a password from the machine name and the process id
        /// </summary>
        /// <returns>an array of bytes from the password string after they've been hashed by sha1</returns>
        [SuppressMessage("Microsoft.Security", "CA5354:SHA1CannotBeUsed", Justification = "False positive since we use it only for hashing, not encrypting.")]
        private static byte[] LicensePW()
        {
            // The key password hashes the machine name plus the current process id, so it differs
            // for each process run.
            using (var sha = new SHA1Managed())
            {
                Process thisProcess = Process.GetCurrentProcess();
                string PW = thisProcess.MachineName + thisProcess.Id;
                var encoding = new UnicodeEncoding();
                return sha.ComputeHash(encoding.GetBytes(PW));
            }
        }

        /// <summary>
        /// Writes a DWORD value to the registry from which it will be collected by the setup-time configuration packager.
        /// </summary>
        public static void WriteRegistryMarker()
        {
            RegistryKey? key = null;
            try
            {
                // Writing under HKLM needs administrative rights; failure is only logged as a
                // warning.
                key = Registry.LocalMachine.CreateSubKey(@"Software\Melretro\SQLelements", RegistryKeyPermissionCheck.ReadWriteSubTree);
                key.SetValue("ConfigInfo", 1, RegistryValueKind.DWord);
            }
            catch (Exception e)
            {
                _logX.Warn("Error writing configinfo marker to registry: ", e.Message);
            }
            finally
            {
                if (key != null)
                {
                    key.Close();
                }
            }
        }
    }
}
