using System;

namespace Melretro.CoreServices.Common
{
    /// <summary>
    /// The service's runtime settings. Program copies them from the settings file at start-up and
    /// the HOST and DATABASE switches overwrite the repository values afterwards.
    /// </summary>
    public static class Constants
    {
        /// <summary>
        /// The service's port, 9275 unless the settings say otherwise.
        /// </summary>
        public static int ServicePort { get; set; } = 9275;

        public static string RepositoryHost { get; set; }

        public static string RepositoryDatabase { get; set; }

        public static string ServiceAdminAccount { get; set; }

        public static string ServiceAdminPassword { get; set; }

        /// <summary>
        /// The Id CoreServices got when it registered itself as an application, 0 until then.
        /// </summary>
        public static int CoreServicesApplicationID { get; set; }

        /// <summary>
        /// The root of every REST endpoint the service hosts, for example
        /// http://localhost:9275/EvbeRen. It is built from ServicePort each time it is read.
        /// </summary>
        public static string BaseUrl
        {
            get { return String.Format("http://localhost:{0}/EvbeRen", ServicePort); }
        }
    }
}
