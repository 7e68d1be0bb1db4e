/*
 * Stores named string settings in the repository and reads them back with typed defaults. Reads go
 * through GetProductConfig_stringValWithDefault, which looks a name up through RepositoryManager.
 * When the name is absent, it can insert the default, so the first read of a key also persists it.
 * The int and bool helpers build on that string path. Each one turns its default into text, and
 * its result back, in the same formats the matching setters write. The email settings, the
 * availability settings and the auto-registration flags are all built from these helpers. They
 * share the static CoreSettings object or use fixed key names.
 */
using System;
using System.Data.SqlClient;
using Melretro.SQLelements.Common.Extensions;
using TracerX;

namespace Melretro.SQLelements.Core.Repository.Data
{	
	
	/// <summary>
	/// One name/value pair. Equality uses both fields and the hash uses Name, so Name must be set
	/// before an instance goes into a hashed collection.
	/// </summary>
	[Serializable]
	internal class ProductConfig : ICloneable
	{

        /// <summary>
        /// Held for the whole lookup and insert, so two threads in this process that read the same
        /// missing key cannot both insert it.
        /// </summary>
        static object GetProductConfig_stringValWithDefault_lockObject = new object();

        public string Name { get; set; }

		public string Value { get; set; }

		public ProductConfig()
		{
		}

		
		public ProductConfig(string name, string value)
		{
			Name = name;
			Value = value;
		}

		
		
		public ProductConfig(SqlDataReader r)
		{			
			Name = r.ReadColumn<string>("Name");
			Value = r.ReadColumn<string>("Value");
		}

        /// <summary>
        /// Hashing on Name alone keeps the contract: objects that are equal by Name and Value
        /// always share a Name.
        /// </summary>
        public override int GetHashCode()
        {
            return Name.GetHashCode();
        }

        #region ICloneable Members
		public object Clone()
		{
			ProductConfig c = (ProductConfig)this.MemberwiseClone();

			return c;
		}

        /// <summary>
        /// A non-ProductConfig or null falls back to reference equality and so returns false.
        /// </summary>
        public override bool Equals(object obj)
        {
            ProductConfig pc = obj as ProductConfig;
            if (pc == null)
            {
                return base.Equals(obj);
            }
            else
            {
                return this.Name == pc.Name && this.Value == pc.Value;
            }
        }

		#endregion



        /// <summary>
        /// Always creates a missing key. Every typed getter and every settings reader in this class
        /// goes through this overload.
        /// </summary>
        public static string GetProductConfig_stringValWithDefault(string Name, string defaultValue) {
            return GetProductConfig_stringValWithDefault(Name, defaultValue, true);
        }

        /// <summary>
        /// Both outcomes hand back defaultValue on the first read: when the name is absent and
        /// creation is on, it stores the default and returns it. With creation off, a missing name
        /// returns null and nothing is written.
        /// </summary>
        public static string GetProductConfig_stringValWithDefault(string Name, string defaultValue, bool createValueIfDoesntExist)
        {
            lock (GetProductConfig_stringValWithDefault_lockObject)
            {
                ProductConfig productconfig = RepositoryManager.p_GetProductConfig_byName(Name);
                if (createValueIfDoesntExist && productconfig == null)
                {
                    productconfig = new ProductConfig();
                    productconfig.Name = Name;
                    productconfig.Value = defaultValue;
                    RepositoryManager.p_AddProductConfig(productconfig);
                    return defaultValue;
                }
                else
                {
                    return productconfig == null ? null : productconfig.Value;
                }
            }
        }

        /// <summary>
        /// The default goes in as text, so a missing key stores "25" for a default of 25 and parses
        /// back to 25. A stored value that is not an integer makes int.Parse throw.
        /// </summary>
        public static int GetProductConfig_intValWithDefault(string Name, int defaultValue)
        {
            string value = GetProductConfig_stringValWithDefault(Name, defaultValue.ToString());
            return int.Parse(value);
        }


        /// <summary>
        /// True only for "true" or "yes" in any case, or exactly "1". "Yes" gives true, while "0",
        /// "no" or " true" with a space give false. A missing key stores "true" or "false" from the
        /// default.
        /// </summary>
        public static bool GetProductConfig_boolValWithDefault(string Name, bool defaultValue)
        {
            string value = GetProductConfig_stringValWithDefault(Name, defaultValue ? "true" : "false");
            if ((value.ToLower().CompareTo("true") == 0) ||
                (value.CompareTo("1") == 0) ||
                (value.ToLower().CompareTo("yes") == 0))
                return true;
            else
                return false;
        }



        /// <summary>
        /// A null value is written as an empty string, so a later read returns "" rather than null.
        /// </summary>
        public static void SetProductConfig_stringVal(string Name, string Value)
        {
            ProductConfig pc = new ProductConfig();
            pc.Name = Name;
            if (Value == null)
            {
                pc.Value = "";
            }
            else
            {
                pc.Value = Value;
            }
            RepositoryManager.p_AddProductConfig(pc);
        }
        /// <summary>
        /// Writes the number as text so that GetProductConfig_intValWithDefault can parse it back.
        /// </summary>
        public static void SetProductConfig_intVal(string Name, int Value)
        {
            SetProductConfig_stringVal(Name, Value.ToString());
        }
        /// <summary>
        /// Writes "true" or "false", both of which the bool getter accepts.
        /// </summary>
        public static void SetProductConfig_boolVal(string Name, bool Value)
        {
            SetProductConfig_stringVal(Name, Value ? "true" : "false");
        }



        /// <summary>
        /// Each key that is absent is stored with its default during this call. The encrypted
        /// password lives under the key EMail.UserOther, the same key that WriteEmailSettings uses.
        /// </summary>
        public static void ReadEmailSettings()
        {
            CoreSettings.emailSettings.SmtpServerName = GetProductConfig_stringValWithDefault("EMail.SMTPServerName", "none");
            CoreSettings.emailSettings.SmtpServerPort = GetProductConfig_intValWithDefault("EMail.SMTPPortNumber", 25);
            CoreSettings.emailSettings.UseSSL = GetProductConfig_boolValWithDefault("EMail.UseSSL", false);
            CoreSettings.emailSettings.UserName = GetProductConfig_stringValWithDefault("EMail.UserName", "");
            CoreSettings.emailSettings.EncryptedPassword = GetProductConfig_stringValWithDefault("EMail.UserOther", "");
            CoreSettings.emailSettings.FromAddr = GetProductConfig_stringValWithDefault("EMail.FromAddr", "");
            CoreSettings.emailSettings.ReplyToAddr = GetProductConfig_stringValWithDefault("EMail.ReplyToAddr", "");
            CoreSettings.emailSettings.ToList = GetProductConfig_stringValWithDefault("EMail.ToList", "");
            CoreSettings.emailSettings.CCList = GetProductConfig_stringValWithDefault("EMail.CCList", "");
            CoreSettings.emailSettings.Footer = GetProductConfig_stringValWithDefault("EMail.Footer", "");
        }
        /// <summary>
        /// Reads the stored availability check options into CoreSettings, where the availability
        /// job and alerts take them; a missing key is stored with the value CoreSettings has.
        /// </summary>
        public static void ReadAvailabilitySettings()
        {
            // Settings are applied in order, so if one stored value fails to parse, the exception
            // leaves the fields after it unchanged while the earlier ones are already updated.
            CoreSettings.AvailabilityCheckInterval = GetProductConfig_intValWithDefault(CoreSettings.Availability_CheckInterval_Key, CoreSettings.AvailabilityCheckInterval);
            CoreSettings.AvailabilityCheckConnectTimeout = GetProductConfig_intValWithDefault(CoreSettings.Availability_ConnectTimeout_Key, CoreSettings.AvailabilityCheckConnectTimeout);
            CoreSettings.AvailabilityDownAlertWaitTime = GetProductConfig_intValWithDefault(CoreSettings.Availability_DownAlertWaitTime_Key, CoreSettings.AvailabilityDownAlertWaitTime);
            CoreSettings.AvailabilitySlowAlertWaitTime = GetProductConfig_intValWithDefault(CoreSettings.Availability_SlowAlertWaitTime_Key, CoreSettings.AvailabilitySlowAlertWaitTime);
        }
        /// <summary>
        /// Each field goes through its setter, so null strings are saved as "". Key names match
        /// ReadEmailSettings, and the encrypted password again goes under EMail.UserOther.
        /// </summary>
        public static void WriteEmailSettings()
        {
            SetProductConfig_stringVal("EMail.SMTPServerName", CoreSettings.emailSettings.SmtpServerName);
            SetProductConfig_intVal("EMail.SMTPPortNumber", CoreSettings.emailSettings.SmtpServerPort);
            SetProductConfig_boolVal("EMail.UseSSL", CoreSettings.emailSettings.UseSSL);
            SetProductConfig_stringVal("EMail.UserName", CoreSettings.emailSettings.UserName);
            SetProductConfig_stringVal("EMail.UserOther", CoreSettings.emailSettings.EncryptedPassword);
            SetProductConfig_stringVal("EMail.FromAddr", CoreSettings.emailSettings.FromAddr);
            SetProductConfig_stringVal("EMail.ReplyToAddr", CoreSettings.emailSettings.ReplyToAddr);
            SetProductConfig_stringVal("EMail.ToList", CoreSettings.emailSettings.ToList);
            SetProductConfig_stringVal("EMail.CCList", CoreSettings.emailSettings.CCList);
            SetProductConfig_stringVal("EMail.Footer", CoreSettings.emailSettings.Footer);
        }


        /// <summary>
        /// Each auto-registration flag below reads its key with a fixed default. Discovered,
        /// Unknown, Express and Developer default to true, the rest to false. Reading a flag whose
        /// key is missing stores that default.
        /// </summary>
        public static bool AutoRegisterDiscoveredInstances
        {
            get
            {
                return GetProductConfig_boolValWithDefault("General.AutoRegisterDiscoveredInstances", true);
            }
            set
            {
                SetProductConfig_boolVal("General.AutoRegisterDiscoveredInstances", value);
            }
        }

        /// <summary>
        /// Same pattern as the flag above: the getter may create the key, and the setter writes
        /// "true" or "false".
        /// </summary>
        public static bool AutoRegisterExcludeWebEditionInstances {
            get {
                return GetProductConfig_boolValWithDefault("General.AutoRegisterExcludeWebEditionInstances", false);
            }
            set {
                SetProductConfig_boolVal("General.AutoRegisterExcludeWebEditionInstances", value);
            }
        }
        public static bool AutoRegisterExcludeUnknownEditionInstances
        {
            get
            {
                return GetProductConfig_boolValWithDefault("General.AutoRegisterExcludeUnknownEditionInstances", true);
            }
            set
            {
                SetProductConfig_boolVal("General.AutoRegisterExcludeUnknownEditionInstances", value);
            }
        }
        public static bool AutoRegisterExcludeStandardEditionInstances
        {
            get
            {
                return GetProductConfig_boolValWithDefault("General.AutoRegisterExcludeStandardEditionInstances", false);
            }
            set
            {
                SetProductConfig_boolVal("General.AutoRegisterExcludeStandardEditionInstances", value);
            }
        }
        public static bool AutoRegisterExcludeOtherEditionInstances
        {
            get
            {
                return GetProductConfig_boolValWithDefault("General.AutoRegisterExcludeOtherEditionInstances", false);
            }
            set
            {
                SetProductConfig_boolVal("General.AutoRegisterExcludeOtherEditionInstances", value);
            }
        }
        public static bool AutoRegisterExcludeExpressEditionInstances
        {
            get
            {
                return GetProductConfig_boolValWithDefault("General.AutoRegisterExcludeExpressEditionInstances", true);
            }
            set
            {
                SetProductConfig_boolVal("General.AutoRegisterExcludeExpressEditionInstances", value);
            }
        }
        public static bool AutoRegisterExcludeEnterpriseEditionInstances
        {
            get
            {
                return GetProductConfig_boolValWithDefault("General.AutoRegisterExcludeEnterpriseEditionInstances", false);
            }
            set
            {
                SetProductConfig_boolVal("General.AutoRegisterExcludeEnterpriseEditionInstances", value);
            }
        }
        public static bool AutoRegisterExcludeDeveloperEditionInstances
        {
            get
            {
                return GetProductConfig_boolValWithDefault("General.AutoRegisterExcludeDeveloperEditionInstances", true);
            }
            set
            {
                SetProductConfig_boolVal("General.AutoRegisterExcludeDeveloperEditionInstances", value);
            }
        }
        public static bool AutoRegisterExcludeBIEditionInstances
        {
            get
            {
                return GetProductConfig_boolValWithDefault("General.AutoRegisterExcludeBIEditionInstances", false);
            }
            set
            {
                SetProductConfig_boolVal("General.AutoRegisterExcludeBIEditionInstances", value);
            }
        }


	}
}
