/*
 * Calls the hosted PrincipalService three times: with the admin's permanent token, with a fresh
 * login's session token, and with no token. The last call must come back as Anonymous.
 */
using Pelvenia.Security.Example;
using Xunit;

namespace Pelvenia.Security.Tests
{
    public class PelveniaAuthorizationPolicyTests
    {
        [Fact]
        public void TheRequestsAuthTokenGivesItsUsersPrincipal()
        {
            TestStore.Configure();
            var session = PelveniaSecurity.Login("alice", "alice-pw", true, false);

            Assert.Equal("admin, in the Administrator role: True", PrincipalService.Ask("admin-token"));
            Assert.Equal("alice, in the Administrator role: False", PrincipalService.Ask(session.SessionToken));
            Assert.Equal("Anonymous, in the Administrator role: False", PrincipalService.Ask(null));
        }
    }
}
