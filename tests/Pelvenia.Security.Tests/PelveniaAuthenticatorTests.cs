/*
 * Checks each AuthenticatorType against the store from TestStore. Internal checks the store
 * password and sets Thread.CurrentPrincipal to a PelveniaPrincipal holding the user's roles; None
 * accepts anyone; Basic refuses even a store user; Ldap binds to the LdapDirectory fixture, which
 * xUnit starts once for the whole class.
 */
using System.Threading;
using Xunit;

namespace Pelvenia.Security.Tests
{
    public class PelveniaAuthenticatorTests : IClassFixture<LdapDirectory>
    {
        [Fact]
        public void InternalChecksTheStoresPasswordAndSetsThePrincipal()
        {
            TestStore.Configure();
            var authenticator = new PelveniaAuthenticator(AuthenticatorType.Internal);

            Assert.True(authenticator.Authenticate("alice", "alice-pw"));
            var principal = Assert.IsType<PelveniaPrincipal>(Thread.CurrentPrincipal);
            Assert.Equal("alice", principal.Identity.Name);
            Assert.True(principal.IsInRole("Operator"));

            Assert.False(authenticator.Authenticate("alice", "wrong"));
        }

        [Fact]
        public void NoneAcceptsAnyoneAndBasicNoOne()
        {
            TestStore.Configure();

            Assert.True(new PelveniaAuthenticator(AuthenticatorType.None).Authenticate("nobody", "anything"));
            // alice's password is right for the store, yet Basic still refuses her.
            Assert.False(new PelveniaAuthenticator(AuthenticatorType.Basic).Authenticate("alice", "alice-pw"));
        }

        [Fact]
        public void LdapBindsToTheDirectoryAsTheUser()
        {
            TestStore.Configure();
            var authenticator = new PelveniaAuthenticator(AuthenticatorType.Ldap);

            Assert.True(authenticator.Authenticate(LdapDirectory.Person, LdapDirectory.Password));
            // The principal's name is the full DN that was passed as the user name.
            Assert.Equal(LdapDirectory.Person, Thread.CurrentPrincipal.Identity.Name);

            Assert.False(authenticator.Authenticate(LdapDirectory.Person, "wrong"));
        }
    }
}
