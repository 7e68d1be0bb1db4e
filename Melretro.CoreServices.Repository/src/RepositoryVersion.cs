/*
 * Builds the repository version once, in the static constructor, by joining the trimmed text of
 * two embedded resources with a dot; each instance's Version returns that shared value.
 */
using System;
using System.IO;
using System.Reflection;

namespace Melretro.CoreServices.Repository
{
    
    class RepositoryVersion
    {
        public Version Version
        {
            get {return version;}
        }
        
        static RepositoryVersion()
        {
            Assembly thisExe = System.Reflection.Assembly.GetExecutingAssembly();

            string tempVersion;
            using (StreamReader reader = new StreamReader(thisExe.GetManifestResourceStream("Melretro.CoreServices.Repository.Version.SQLcommon.version")))
            {
                tempVersion = reader.ReadToEnd();
            }

            string tempRevision;
            using (StreamReader reader = new StreamReader(thisExe.GetManifestResourceStream("Melretro.CoreServices.Repository.Version.Revision.txt")))
            {
                tempRevision = reader.ReadToEnd();
            }

            version = new Version(String.Format("{0}.{1}", tempVersion.Trim(), tempRevision.Trim()));
        }

        private static Version version;
    }
}
