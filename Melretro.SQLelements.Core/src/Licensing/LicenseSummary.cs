/*
 * Turns a license key string, the count of currently monitored servers and the repository name
 * into a serializable summary of validity, license type, expiry and server limits. SummarizeKey is
 * the only place that builds an instance: it parses the key with BBSLic, copies its fields and
 * then picks a status through ordered checks. When a check after expiry or server count fails, the
 * status stays at the default KeyNotValid and Comment says why. ToString and the nested renderer
 * turn a summary into readable text for users and for logs.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using BBS.License;
using Melretro.SQLelements.Core.Repository.Data;
using Melretro.SQLelements.Core.Services;
using TracerX;

namespace Melretro.SQLelements.Core.Licensing
{
    [Serializable]
    public class LicenseSummary
    {
        public string KeyString; // license key for use in saving in the repository kepa table and passing between client and service.
        public string Repository = string.Empty; // repository name
        /// <summary>
        /// Starts as KeyNotValid, so any path through SummarizeKey that never assigns a status
        /// reports an invalid key.
        /// </summary>
        public LicenseStatus Status = LicenseStatus.KeyNotValid;
        /// <summary>
        /// Defaults to true and is only overwritten once a key parses, so an empty or unparsable
        /// key yields a trial-flagged summary.
        /// </summary>
        public bool IsTrial = true;
        public bool IsPermanent;
        private static readonly Logger Log = Logger.GetLogger(nameof(LicenseSummary));

        public DateTime Expiration = DateTime.MinValue.ToUniversalTime();
        public int DaysToExpire = -1;
        public int LicensedServers; // number of servers allowed from the license
        public int MonitoredServers; // number of servers currently monitored
        public bool LicenseAboutToExpire = false;
        public string? Comment;
        public bool IsEnterprise;

        /// <summary>
        /// Private, so instances come only from SummarizeKey and serialization.
        /// </summary>
        private LicenseSummary()
        {
        }

        static LicenseSummary()
        {
            // Registers the nested renderer for this type, so logging calls that are passed a
            // summary write its field list instead of the multi-line ToString text.
            RendererMap.Put(typeof(LicenseSummary), new LicenseSummaryRenderer());
        }

        public bool IsNotFull
        {
            // True when the license is unlimited or still has spare slots. For example, 10
            // licensed and 9 monitored gives true, while 10 licensed and 10 monitored gives false.
            get { return (LicensedServers == BBSLic.Unlimited) || (LicensedServers > MonitoredServers); }
        }

        public bool IsUnlimited
        {
            get { return LicensedServers == BBSLic.Unlimited; }
        }

        public override string ToString()
        {
            var summary = new StringBuilder();

            if( Status == LicenseStatus.OK )
            {
                if (IsNotFull)
                {
                    summary.AppendLine("License Status: OK");
                }
                else
                {
                    // OK is still reported when the server count equals the limit; adding one more
                    // server is what would exceed it.
                    summary.AppendLine("License Status: OK, but no more servers can be added.");
                }
            }
            else if( Status == LicenseStatus.Expired )
            {
                summary.AppendLine("License Status: Expired");
            }
            else if( Status == LicenseStatus.CountExceeded )
            {
                summary.AppendLine("License Status: The number of monitored servers exceeds the maximum allowed.");
            }
            else if( Status == LicenseStatus.KeyNotValid )
            {
                summary.AppendLine("License Status: No valid license keys were found.");
            }
            else
            {
                summary.AppendLine("Unexpected license status in LicenseSummary.ToString().");
            }

            // The details are skipped for an invalid key, since the fields would still hold
            // defaults or partly parsed values.
            if (Status != LicenseStatus.KeyNotValid)
            {
                summary.AppendLine("Repository: " + Repository);
                if (IsTrial)
                {
                    summary.AppendLine("License Type: Trial");
                }
                else
                {
                    summary.AppendLine("License Type: Production");
                }
                if (IsPermanent)
                {
                    summary.AppendLine("Expiration Date: Never");
                }
                else
                {
                    summary.AppendLine("Expiration Date: " + Expiration.ToShortDateString());
                }
                // A value of -1 is printed as "Unlimited" rather than as a number.
                if (LicensedServers == -1)
                {
                    summary.AppendLine("Maximum Monitored Servers: Unlimited");
                }
                else
                {
                    summary.AppendLine("Maximum Monitored Servers: " + LicensedServers);
                }
                summary.AppendLine("Currently Monitored Servers: " + MonitoredServers);
            }
            return summary.ToString();
        }

        /// <summary>
        /// Returns a new LicenseSummary instance based on the passed arguments, and any error or other information in the returned LicenseSummary.
        /// </summary>
        /// <param name="monitoredServers">The number of servers currently monitored with the repository as indicated per the "scope" argument</param>
        /// <param name="scope">The name/identifier of the repository in which the currently monitored instances are recorded</param>
        /// <param name="key">The license key</param>
        public static LicenseSummary SummarizeKey(int monitoredServers, string scope, string key)
        {
            using (Log.DebugCall("SummarizeKeys"))
            {
                // By default, we are trial
                LicenseSummary summary = new LicenseSummary();
                summary.MonitoredServers = monitoredServers;
                summary.Repository = scope;
                // The raw key is kept even when it fails validation, so callers can still store or
                // pass it on.
                summary.KeyString = key;
                if (string.IsNullOrEmpty(key))
                {
                    // With an empty key, the summary is returned with KeyNotValid status and no
                    // Comment.
                    Log.Error("Key is null in SummarizeKeys.");
                }
                else
                {
                    // Summarize the licenses:
                    BBSLic desc = new BBSLic();
                    LicErr err = desc.LoadKeyString(key);
                    if (err == LicErr.NoError)
                    {
                        summary.IsTrial = desc.IsTrial;
                        summary.LicensedServers = desc.Limit1;
                        summary.IsEnterprise = desc.IsEnterprise;
                        if (desc.IsPermanent)
                        {
                            summary.IsPermanent = true;
                            // Permanent keys get the maximum date and a DaysToExpire of -1, and
                            // LicenseAboutToExpire stays false.
                            summary.Expiration = DateTime.MaxValue.ToUniversalTime();
                            summary.DaysToExpire = -1;
                        }
                        else
                        {
                            summary.Expiration = desc.ExpirationDate;
                            summary.DaysToExpire = desc.DaysToExpiration;
                            if (desc.IsTrial)
                            {
                                // Trial keys warn under 7 days left and production keys under 30.
                                // For example, a production key with 20 days left is flagged,
                                // while a trial key with 20 days left is not.
                                if (desc.DaysToExpiration < 7) summary.LicenseAboutToExpire = true;
                            }
                            else
                            {
                                if (desc.DaysToExpiration < 30) summary.LicenseAboutToExpire = true;
                            }
                        }
                        // The order of these checks matters: an expired key reports Expired even
                        // if it is also for another product or repository, and only the first two
                        // outcomes set a non-default status.
                        if (desc.IsExpired)
                        {
                            summary.Status = LicenseStatus.Expired;
                        }
                        else if ((summary.MonitoredServers > desc.Limit1) && (desc.Limit1 != BBSLic.Unlimited))
                        {
                            summary.Status = LicenseStatus.CountExceeded;
                        }
                        else if (desc.ProductID != 3500)
                        {
                            summary.Comment = "Key is for another product.";
                        }
                        else if (!desc.IsEnterprise && !desc.CheckScopeHash(scope))
                        {
                            summary.Comment = string.Format("Key is not for repository '{0}'.", scope);
                        }
                        else if (!IsLicenseReasonable(desc))
                        {
                            summary.Comment = "Key is invalid.";
                        }
                        else
                        {
                            summary.Status = LicenseStatus.OK;
                        }

                    }
                    else if (err == LicErr.FutureFile)
                    {
                        // A key that reports a future creation date keeps the KeyNotValid status
                        // but gets its own Comment.
                        summary.Comment = "Key has future creation date.";
                    }
                    else
                    {
                        // Setting desc to null keeps the description debug line below from logging
                        // an object that failed to load.
                        desc = null;
                        summary.Comment = "Key is not a valid license key.";
                        Log.Warn("Could not parse key '", key, "'. Error code = ", err);
                    }
                    Log.Debug("key = ", key);
                    Log.Debug("Comment = ", summary.Comment);
                    if (desc != null) Log.Debug("Description = ", desc);
                }
                Log.Debug("Returning LicenseSummary: ", summary);
                return summary;
            }
        }

        /// <summary>
        /// Removes dashes and surrounding whitespace from the license keys then does a non-case-sensitive compare.
        /// Returns true when there is a match.
        /// </summary>
        public static bool KeysAreEqual(string k1, string k2)
        {
            // If either key is null the result is false, even when both are null.
            if (k1 == null || k2 == null)
            {
                return false;
            }

            if (k1 == k2)
            {
                return true;
            }

            // Dashes are removed before trimming, then the keys are compared ignoring case. For
            // example, " AB-cd" and "abcd" both become "ABcd"/"abcd" and match.
            k1 = k1.Replace("-", string.Empty).Trim();
            k2 = k2.Replace("-", string.Empty).Trim();

            return string.Compare(k1, k2, true) == 0;
        }

        /// <summary>
        /// Returns true if the license is reasonable.
        /// </summary>
        public static bool IsLicenseReasonable(BBSLic license)
        {
            // Trial keys must not be permanent and must have between 0 and 90 days left,
            // inclusive.
            if (license.IsTrial)
            {
                if (license.IsPermanent)
                {
                    return false;
                }

                if (license.DaysToExpiration < 0)
                {
                    return false;
                }

                if (license.DaysToExpiration > 90)
                {
                    return false;
                }
            }
            else // Production license
            {
                if (license.DaysToExpiration < 0)
                {
                    return false;
                }

                // Production keys may have at most 400 days left, except when the value equals
                // short.MaxValue. For example, 365 passes and 401 fails.
                if (license.DaysToExpiration > 400 && license.DaysToExpiration != short.MaxValue)
                {
                    return false;
                }
            }

            // Limit1 must fall in the range -1 to 5000.
            if (license.Limit1 < -1) // -1 means unlimited instances.
            {
                return false;
            }

            if (license.Limit1 > 5000)
            {
                return false;
            }

            // Limit2 is checked only for range here: -2 to 10000.
            if (license.Limit2 < -2 || license.Limit2 > 10000)
            {
                return false;
            }

            // A key cannot be both enterprise and permanent.
            if (license.IsEnterprise && license.IsPermanent)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Renderer that prints the summary object to the log files.
        /// </summary>
        private class LicenseSummaryRenderer : IObjectRenderer
        {
            public void RenderObject(Object obj, TextWriter writer)
            {
                // Objects that are not summaries produce no output at all.
                LicenseSummary? lis = obj as LicenseSummary;

                if (lis == null)
                {
                    return;
                }

                // Only status, expiry, trial flag and the two server counts are written; Comment
                // and the key string are left out of the logs.
                writer.WriteLine("Status = {0}", lis.Status);
                writer.WriteLine("Expiration = {0}", lis.Expiration);
                writer.WriteLine("IsTrial = {0}", lis.IsTrial);
                writer.WriteLine("LicensedServers = {0}", lis.LicensedServers);
                writer.WriteLine("MonitoredServers = {0}", lis.MonitoredServers);
            }
        }
    }
}
