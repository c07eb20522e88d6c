/*
 * Starts a private slapd for the LDAP tests. The constructor writes a config file and LDIF data
 * into a new temporary folder, loads the data with slapadd, starts slapd on the port named in the
 * mainsoft.directoryservices/settings section, and then waits until that port accepts connections.
 * Dispose kills the process named in the pid file and deletes the folder.
 */
using System;
using System.Collections.Specialized;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Threading;

namespace Pelvenia.Security.Tests
{
    /// <summary>An OpenLDAP slapd of its own, in a temporary folder, on the port that App.config names.</summary>
    public sealed class LdapDirectory : IDisposable
    {
        public const string Person = "uid=jdoe,dc=pelvenia,dc=test";
        public const string Password = "jdoe-pw";

        /// <summary>
        /// Formatting puts the temporary folder in place of {0}, so the database and the pid file
        /// both land where Dispose looks for them.
        /// </summary>
        private const string Config = @"include /etc/ldap/schema/core.schema
include /etc/ldap/schema/cosine.schema
include /etc/ldap/schema/inetorgperson.schema
modulepath /usr/lib/ldap
moduleload back_mdb
pidfile {0}/slapd.pid
database mdb
suffix ""dc=pelvenia,dc=test""
rootdn ""cn=admin,dc=pelvenia,dc=test""
directory {0}
";

        /// <summary>
        /// Person's entry stores Password as its userPassword, so a bind as Person succeeds only
        /// with that password.
        /// </summary>
        private const string Data = @"dn: dc=pelvenia,dc=test
objectClass: dcObject
objectClass: organization
dc: pelvenia
o: Pelvenia

dn: " + Person + @"
objectClass: inetOrgPerson
uid: jdoe
cn: John Doe
sn: Doe
userPassword: " + Password + @"
";

        private readonly string folder = Path.Combine(Path.GetTempPath(), "pelvenia-slapd-" + Guid.NewGuid());

        public LdapDirectory()
        {
            var port = int.Parse(((NameValueCollection)ConfigurationManager.GetSection("mainsoft.directoryservices/settings"))["port"]);
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, "slapd.conf"), string.Format(Config, folder));
            File.WriteAllText(Path.Combine(folder, "data.ldif"), Data);
            Run("slapadd", "-f slapd.conf -l data.ldif");
            Run("slapd", "-f slapd.conf -h ldap://127.0.0.1:" + port + "/");

            // Run returns once the launched slapd process exits, and that can happen before the
            // server listens. The loop therefore retries every 100 ms. The filter stops catching
            // at attempt 50, so the 51st refusal, about five seconds in, propagates.
            for (var attempt = 0; ; attempt++)
            {
                try
                {
                    using (new TcpClient("127.0.0.1", port)) return;
                }
                catch (SocketException) when (attempt < 50)
                {
                    Thread.Sleep(100);
                }
            }
        }

        private void Run(string program, string arguments)
        {
            // The working directory is the folder, which lets the relative slapd.conf and
            // data.ldif arguments resolve. A non-zero exit throws.
            var start = new ProcessStartInfo("/usr/sbin/" + program, arguments) { WorkingDirectory = folder, UseShellExecute = false };
            using (var process = Process.Start(start))
            {
                process.WaitForExit();
                if (process.ExitCode != 0)
                    throw new InvalidOperationException(program + " exited with " + process.ExitCode);
            }
        }

        public void Dispose()
        {
            var pidFile = Path.Combine(folder, "slapd.pid");
            if (File.Exists(pidFile))
            {
                using (var slapd = Process.GetProcessById(int.Parse(File.ReadAllText(pidFile).Trim())))
                {
                    slapd.Kill();
                    slapd.WaitForExit(5000);
                }
            }
            Directory.Delete(folder, true);
        }
    }
}
