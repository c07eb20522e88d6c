/*
 * Exercises the static PelveniaSecurity API and SecurityManager, and each test starts from a fresh
 * store file through TestStore.Configure. Where a change must reach disk, the test checks it both
 * through PelveniaSecurity and through Reload, which loads the file into a new manager. Login,
 * VerifyCredentials and VerifyToken are tried with the users, passwords and tokens that the store
 * defines.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Pelvenia.Common.Model.Security;
using Xunit;

namespace Pelvenia.Security.Tests
{
    public class PelveniaSecurityTests
    {
        /// <summary>
        /// A new manager loaded from the path shows what the file holds now, apart from any state
        /// held in memory.
        /// </summary>
        private static SecurityManager Reload(string path)
        {
            var manager = new SecurityManager(path);
            manager.Load();
            return manager;
        }

        [Fact]
        public void ConfigureListsTheStoresUsersAndRoles()
        {
            TestStore.Configure();

            // Both lists are sorted before comparing, so their order does not matter.
            Assert.Equal(new[] { "admin", "alice" }, PelveniaSecurity.GetUsers().Select(u => u.Username).OrderBy(n => n));
            Assert.Equal(new[] { "Administrator", "Operator" }, PelveniaSecurity.GetRoles().Select(r => r.Name).OrderBy(n => n));
            Assert.Equal("Operator", PelveniaSecurity.GetUsers().Single(u => u.Username == "alice").Roles.Single().Name);
        }

        [Fact]
        public void UpdateUserAddsAUserAndKeepsAnExistingPassword()
        {
            var path = TestStore.Configure();

            // A new user given without a PermToken is saved with a generated one, as the reload
            // shows.
            Assert.True(PelveniaSecurity.UpdateUser(new UserInformation { Username = "bob", Roles = new List<UserRole>() }));
            var bob = Reload(path).GetUserInformation("bob");
            Assert.NotNull(bob);
            Assert.False(string.IsNullOrEmpty(bob.PermToken));

            // The update carries no password fields, yet the next login with alice-pw still
            // succeeds, so an update keeps the stored password.
            PelveniaSecurity.UpdateUser(new UserInformation { Username = "alice", Email = "alice@example.org", PermToken = "alice-token", Roles = new List<UserRole>() });
            Assert.Equal("alice@example.org", Reload(path).GetUserInformation("alice").Email);
            Assert.True(PelveniaSecurity.Login("alice", "alice-pw", false, false).IsAuthenticated);
        }

        [Fact]
        public void SetUserPasswordGivesANewPasswordOnlyToAKnownUser()
        {
            TestStore.Configure();

            Assert.True(PelveniaSecurity.SetUserPassword("admin", "new-secret"));
            Assert.True(PelveniaSecurity.Login("admin", "new-secret", false, false).IsAuthenticated);
            Assert.False(PelveniaSecurity.SetUserPassword("nobody", "secret"));
        }

        [Fact]
        public void LoginWithTheRightPasswordAuthenticatesAndGivesASessionToken()
        {
            TestStore.Configure();
            // The bound is set one second early, so a LastConnection up to a second before the
            // call still passes.
            var before = DateTimeOffset.Now.AddSeconds(-1);

            var result = PelveniaSecurity.Login("alice", "alice-pw", true, false);

            Assert.True(result.IsAuthenticated);
            Assert.Equal("alice", result.Username);
            Assert.True(result.LastConnection >= before);
            Assert.Equal(result.SessionToken, result.SessionTokens.Last().AuthToken);
            // FailedLoginMessage must be an empty string, not null, on success.
            Assert.Empty(result.FailedLoginMessage);
        }

        /// <summary>
        /// A wrong password and an unknown user both get the same message and no session token.
        /// </summary>
        [Theory]
        [InlineData("alice", "wrong")]
        [InlineData("nobody", "alice-pw")]
        public void LoginFailsForAWrongPasswordOrAnUnknownUser(string user, string password)
        {
            TestStore.Configure();

            var result = PelveniaSecurity.Login(user, password, true, false);

            Assert.False(result.IsAuthenticated);
            Assert.Equal("Invalid username or password", result.FailedLoginMessage);
            Assert.Null(result.SessionToken);
        }

        [Fact]
        public void LocalLoginLetsAKnownUserInWithoutThePassword()
        {
            TestStore.Configure();

            // When the fourth argument is true, a user the store knows is let in whatever the
            // password; an unknown user still is not.
            Assert.True(PelveniaSecurity.Login("alice", "wrong", false, true).IsAuthenticated);
            Assert.False(PelveniaSecurity.Login("nobody", "wrong", false, true).IsAuthenticated);
            // the local login cached no password
            Assert.NotEmpty(PelveniaSecurity.VerifyCredentials("alice", "wrong").FailedLoginMessage);
        }

        [Fact]
        public void VerifyCredentialsAcceptsTheCachedPasswordOnly()
        {
            TestStore.Configure();
            // A successful login with a password caches that password, and VerifyCredentials
            // compares later calls against it.
            PelveniaSecurity.Login("alice", "alice-pw", false, false);

            Assert.Equal("alice", PelveniaSecurity.VerifyCredentials("alice", "alice-pw").Username);
            Assert.Equal("Invalid username or password", PelveniaSecurity.VerifyCredentials("alice", "other").FailedLoginMessage);
        }

        [Fact]
        public void VerifyTokenGivesTheUserOfALiveToken()
        {
            TestStore.Configure();
            var session = PelveniaSecurity.Login("alice", "alice-pw", true, false);

            // Permanent tokens match regardless of case; the store holds this token in lower case.
            Assert.Equal("admin", PelveniaSecurity.VerifyToken("ADMIN-TOKEN").Username);
            Assert.Equal("alice", PelveniaSecurity.VerifyToken(session.SessionToken).Username);
            Assert.Null(PelveniaSecurity.VerifyToken("unknown"));

            // an update that gives no permanent token leaves the other users' tokens working
            PelveniaSecurity.UpdateUser(new UserInformation { Username = "admin", Roles = new List<UserRole>() });
            Assert.Equal("alice", PelveniaSecurity.VerifyToken("alice-token").Username);

            // Expiring the last token in place is enough to fail verification, so Login must
            // return the same token objects that VerifyToken checks.
            session.SessionTokens.Last().Expires = DateTime.Now.AddMinutes(-1);
            Assert.Null(PelveniaSecurity.VerifyToken(session.SessionToken));
        }

        [Fact]
        public void DeleteUserRemovesTheUserFromTheStore()
        {
            var path = TestStore.Configure();
            // This login caches alice's password, so DeleteUser must drop the cached entry too;
            // the re-added user's refused login proves it.
            PelveniaSecurity.Login("alice", "alice-pw", false, false);

            PelveniaSecurity.DeleteUser("alice");

            Assert.DoesNotContain(PelveniaSecurity.GetUsers(), u => u.Username == "alice");
            Assert.Null(Reload(path).GetUserInformation("alice"));

            // re-added, alice has no password: the one she logged in with before is refused
            PelveniaSecurity.UpdateUser(new UserInformation { Username = "alice", Roles = new List<UserRole>() });
            Assert.False(PelveniaSecurity.Login("alice", "alice-pw", false, false).IsAuthenticated);

            // alice logs in, then security is configured again on the store without her: her login is refused
            path = TestStore.Configure();
            PelveniaSecurity.Login("alice", "alice-pw", false, false);
            var manager = Reload(path);
            manager.DeleteUser("alice");
            manager.Save();
            PelveniaSecurity.ConfigureSecurity(path);
            Assert.False(PelveniaSecurity.Login("alice", "alice-pw", false, false).IsAuthenticated);
        }

        [Fact]
        public void SecurityManagerKeepsRolesAndUserRolesThroughSaveAndLoad()
        {
            var path = TestStore.Configure();
            var manager = Reload(path);

            // Adds Auditor, moves alice from Operator to it and deletes Operator before saving, so
            // the reload should hold exactly two roles.
            manager.AddOrUpdateRole(new UserRole { Name = "Auditor", Description = "Reads logs" });
            manager.AddUserRole("alice", "Auditor");
            manager.RemoveUserRole("alice", "Operator");
            manager.DeleteRole("Operator");
            manager.Save();

            var reloaded = Reload(path);
            Assert.Equal(new[] { "Administrator", "Auditor" }, reloaded.GetRoles().Select(r => r.Name).OrderBy(n => n));
            // The test expects lookup to drop the DOMAIN\ prefix and ignore case, so this name
            // finds alice.
            var alice = reloaded.GetUserInformation(@"DOMAIN\Alice");
            Assert.Equal("Reads logs", alice.Roles.Single().Description);
            // Saving and loading leave the password hash unchanged.
            Assert.Equal(manager.GetUserInformation("alice").PasswordHash, alice.PasswordHash);

            // Giving a role to an unknown user, or an unknown role to a known user, throws
            // InvalidOperationException.
            Assert.Throws<InvalidOperationException>(() => manager.AddUserRole("nobody", "Auditor"));
            Assert.Throws<InvalidOperationException>(() => manager.AddUserRole("alice", "Nothing"));
        }
    }
}
