/*
 * Gives each test the same starting state: a new XML store with two roles and two users with
 * permanent tokens, configured into the static PelveniaSecurity. Because that state is shared, the
 * assembly attribute turns off parallel test runs.
 */
using System;
using System.IO;
using Pelvenia.Security;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Pelvenia.Security.Tests
{
    internal static class TestStore
    {
        /// <summary>
        /// The store holds no passwords. Configure gives alice hers, so admin has none until a test
        /// sets it.
        /// </summary>
        private const string Xml = @"<Security>
  <Roles>
    <Role><Name>Administrator</Name><Description>All rights</Description></Role>
    <Role><Name>Operator</Name><Description>Runs jobs</Description></Role>
  </Roles>
  <Users>
    <User><Username>admin</Username><PermToken>admin-token</PermToken><Roles><Role>Administrator</Role></Roles></User>
    <User><Username>alice</Username><PermToken>alice-token</PermToken><Roles><Role>Operator</Role></Roles></User>
  </Users>
</Security>";

        /// <summary>Writes a new store file, configures PelveniaSecurity on it and gives alice the password "alice-pw".</summary>
        public static string Configure()
        {
            // Each call writes a new GUID-named file, so no test sees another test's changes.
            var path = Path.Combine(Path.GetTempPath(), "pelvenia-" + Guid.NewGuid() + ".xml");
            File.WriteAllText(path, Xml);
            PelveniaSecurity.ConfigureSecurity(path);
            PelveniaSecurity.SetUserPassword("alice", "alice-pw");
            return path;
        }
    }
}
