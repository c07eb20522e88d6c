/*
 * Checks that PelveniaUserNameValidator sets Thread.CurrentPrincipal to the user's
 * PelveniaPrincipal when the password is right, and otherwise throws. A wrong password or an
 * unknown user gives a FaultException.
 */
using System;
using System.ServiceModel;
using System.Threading;
using Xunit;

namespace Pelvenia.Security.Tests
{
    public class PelveniaUserNameValidatorTests
    {
        [Fact]
        public void TheRightPasswordSetsThePrincipalOfTheUser()
        {
            TestStore.Configure();

            new PelveniaUserNameValidator().Validate("alice", "alice-pw");

            var principal = Assert.IsType<PelveniaPrincipal>(Thread.CurrentPrincipal);
            Assert.Equal("alice", principal.Identity.Name);
            Assert.True(principal.IsInRole("Operator"));
            Assert.False(principal.IsInRole(Constants.AdministratorRole));
        }

        [Fact]
        public void AWrongPasswordAnUnknownUserOrNoPasswordIsRefused()
        {
            TestStore.Configure();
            var validator = new PelveniaUserNameValidator();

            Assert.Throws<FaultException>(() => validator.Validate("alice", "wrong"));
            Assert.Throws<FaultException>(() => validator.Validate("nobody", "alice-pw"));
            // A null password throws ArgumentNullException rather than a fault.
            Assert.Throws<ArgumentNullException>(() => validator.Validate("alice", null));
        }
    }
}
