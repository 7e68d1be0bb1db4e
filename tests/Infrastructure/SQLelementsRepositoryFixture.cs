using System;
using System.IO;
using Melretro.SQLelements.Core;
using Melretro.SQLelements.Core.Repository;
using Xunit;

namespace Melretro.Tests.Infrastructure
{
    /// <summary>
    /// The SQLelements repository on a SQL stand-in, created as the service creates it: RepositoryManager.Initialize
    /// with the integrated login. RepositoryManager is static, so every test that uses it joins this collection.
    /// </summary>
    public sealed class SQLelementsRepositoryFixture : IDisposable
    {
        private readonly string ntlmUsers;

        public SQLelementsRepositoryFixture()
        {
            Sql = new StandInSqlServer();
            // Mono's SqlClient asks GSSAPI (gss-ntlmssp) for the integrated login, which reads its account from this file.
            ntlmUsers = Path.Combine(Sql.DataFolder + "-ntlm");
            File.WriteAllText(ntlmUsers, "LOCAL:sqlelements:secret\n");
            Environment.SetEnvironmentVariable("NTLM_USER_FILE", ntlmUsers);
            CoreSettings.RepositoryHost = Sql.InstanceName;
            Initialized = RepositoryManager.Initialize();
        }

        public StandInSqlServer Sql { get; private set; }

        /// <summary>What RepositoryManager.Initialize returned.</summary>
        public bool Initialized { get; private set; }

        public void Dispose()
        {
            Sql.Dispose();
            File.Delete(ntlmUsers);
        }
    }

    [CollectionDefinition("SQLelementsRepository")]
    public class SQLelementsRepositoryCollection : ICollectionFixture<SQLelementsRepositoryFixture>
    {
    }
}
