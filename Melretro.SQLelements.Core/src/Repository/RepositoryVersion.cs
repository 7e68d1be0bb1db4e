/*
 * Builds one Version from two embedded resource texts, once per process in the static constructor,
 * and exposes it through an instance property.
 */
namespace Melretro.SQLelements.Core.Repository
{
	using System;

	using System.IO;
	using System.Reflection;

	class RepositoryVersion
	{
		static Version version;


		static RepositoryVersion()
		{
			string s1, s2;

			var asm = Assembly.GetExecutingAssembly();
			using(var sr = new StreamReader(asm.GetManifestResourceStream("Melretro.SQLelements.Core.Repository.Version.sqlelements.version")))
			{
				s1 = sr.ReadToEnd();
			}

			using (var sr = new StreamReader(asm.GetManifestResourceStream("Melretro.SQLelements.Core.Repository.Version.Revision.txt")))
			{
				s2 = sr.ReadToEnd();
			}


			// For example, "2.1.0" and "57" give 2.1.0.57.
			version = new Version(string.Format("{0}.{1}", s1.Trim(), s2.Trim()));

		}


		public Version Version { get { return version; } }
	}
}
