// Stand-in for Pelvenia.MiniHttpd (the product's HTTP server, not available): authenticates a user by
// binding to the directory at basePath as that user. Under Mono, an empty basePath is the server that
// the host program's config names in mainsoft.directoryservices/settings.
using System;
using System.DirectoryServices;

namespace Pelvenia.MiniHttpd
{
    public class LdapAuthenticator : IAuthenticator
    {
        private readonly string basePath;

        public LdapAuthenticator(string basePath)
        {
            this.basePath = basePath;
        }

        public bool Authenticate(string username, string password)
        {
            try
            {
                using (var entry = new DirectoryEntry(basePath, username, password))
                {
                    entry.RefreshCache();
                    return true;
                }
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
