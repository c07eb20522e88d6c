/*
 * Checks how PelveniaPrincipal finds its user in the configured store. When it is given an
 * identity, it goes by the identity's name; when it is given a null identity, it goes by the
 * token, and a null or unknown token yields Anonymous.
 */
using System.Security.Principal;
using Xunit;

namespace Pelvenia.Security.Tests
{
    public class PelveniaPrincipalTests
    {
        [Fact]
        public void RolesOfTheUserAnswerIsInRoleAndAdministratorAnswersEveryRole()
        {
            TestStore.Configure();

            var alice = new PelveniaPrincipal(new GenericIdentity("alice", "Basic"), "");
            // Role names match regardless of case; the store spells this role Operator.
            Assert.True(alice.IsInRole("operator"));
            Assert.False(alice.IsInRole(Constants.AdministratorRole));

            var admin = new PelveniaPrincipal(new GenericIdentity("admin", "Basic"), "");
            Assert.True(admin.IsInRole("Operator"));
            // A holder of the Administrator role answers true even for a role that exists nowhere
            // in the store.
            Assert.True(admin.IsInRole("AnyRoleAtAll"));

            Assert.False(new PelveniaPrincipal(new GenericIdentity("nobody", "Basic"), "").IsInRole("Operator"));
        }

        [Fact]
        public void ATokenGivesItsUserAndNoValidTokenGivesAnonymous()
        {
            TestStore.Configure();

            var byToken = new PelveniaPrincipal(null, "alice-token");
            Assert.Equal("alice", byToken.Identity.Name);
            Assert.True(byToken.IsInRole("Operator"));

            // Both a null token and an unknown token give the Anonymous identity, which holds no
            // roles.
            foreach (var token in new[] { null, "unknown" })
            {
                var anonymous = new PelveniaPrincipal(null, token);
                Assert.Equal("Anonymous", anonymous.Identity.Name);
                Assert.False(anonymous.IsInRole("Operator"));
            }
        }
    }
}
