// Stand-in for the commercial BBS.License licensing library (License4Net.dll), which is not
// available here. It holds only the members the product calls.
// It REFUSES EVERY KEY, the product's own trial included: LoadKeyString never returns NoError,
// whatever string it is given, so no licence can be installed and the product reports
// "Key is not a valid license key." There is no key format behind it: GetKeyString encodes none
// of the fields and returns an opaque token that carries no licence, and there is no decoder.
using System;

namespace BBS.License
{
    /// <summary>The results of <see cref="BBSLic.LoadKeyString"/>.</summary>
    public enum LicErr
    {
        /// <summary>The key was loaded. The stand-in never returns it.</summary>
        NoError,

        /// <summary>The key was made with a creation date in the future.</summary>
        FutureFile,

        /// <summary>The key is not a licence key; the stand-in returns it for every key.</summary>
        InvalidKey
    }

    /// <summary>
    /// A licence description: the fields a key would carry, set by the caller before
    /// <see cref="GetKeyString"/> or, in the real library, read back after
    /// <see cref="LoadKeyString"/>. Here no key is ever loaded.
    /// </summary>
    public class BBSLic
    {
        /// <summary>The value of a limit that means no limit.</summary>
        public const int Unlimited = -1;

        private string scope;

        /// <summary>The date the licence runs out.</summary>
        public DateTime ExpirationDate { get; set; }

        public bool IsTrial { get; set; }

        /// <summary>The first limit of the licence; the product uses it for the number of monitored servers.</summary>
        public int Limit1 { get; set; }

        /// <summary>The second limit of the licence.</summary>
        public int Limit2 { get; set; }

        public int ProductID { get; set; }

        public Version ProductVersion { get; set; }

        /// <summary>Never set here: no key is ever loaded.</summary>
        public bool IsEnterprise { get { return false; } }

        /// <summary>Never set here: no key is ever loaded, and <see cref="ExpirationDate"/> always applies.</summary>
        public bool IsPermanent { get { return false; } }

        /// <summary>Whole days from now until <see cref="ExpirationDate"/>; negative once it has passed.</summary>
        public int DaysToExpiration { get { return (int)Math.Floor((ExpirationDate - DateTime.Now).TotalDays); } }

        public bool IsExpired { get { return DateTime.Now >= ExpirationDate; } }

        /// <summary>Ties the licence to a scope, e.g. a repository name.</summary>
        public void SetScopeHash(string scope)
        {
            this.scope = scope;
        }

        /// <summary>Returns true when <paramref name="scope"/> is the scope the licence is tied to.</summary>
        public bool CheckScopeHash(string scope)
        {
            return this.scope != null && string.Equals(this.scope, scope, StringComparison.Ordinal);
        }

        /// <summary>
        /// Returns an opaque token in place of a key: a fresh "refused-" marker with a random GUID,
        /// which carries none of the fields and which <see cref="LoadKeyString"/> refuses like any
        /// other string. The password is not used.
        /// </summary>
        public string GetKeyString(byte[] password)
        {
            return "refused-" + Guid.NewGuid().ToString("N");
        }

        /// <summary>
        /// Would load the fields from a key; the stand-in refuses every key, its own tokens
        /// included, returns <see cref="LicErr.InvalidKey"/> and leaves the fields as they were.
        /// </summary>
        public LicErr LoadKeyString(string key)
        {
            return LicErr.InvalidKey;
        }
    }
}
