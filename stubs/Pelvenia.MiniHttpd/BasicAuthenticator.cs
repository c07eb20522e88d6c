// Stand-in for Pelvenia.MiniHttpd (the product's HTTP server, not available): the server's own list
// of users and passwords. Nothing registers users with it here, so it accepts no one.
using System.Collections.Generic;

namespace Pelvenia.MiniHttpd
{
    public class BasicAuthenticator : IAuthenticator
    {
        private readonly Dictionary<string, string> users = new Dictionary<string, string>();

        public bool Authenticate(string username, string password)
        {
            string known;
            return username != null && users.TryGetValue(username, out known) && known == password;
        }
    }
}
