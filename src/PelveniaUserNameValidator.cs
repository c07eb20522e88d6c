/*
 * Checks WCF user name and password credentials and, on success, sets the thread principal to a
 * PelveniaPrincipal built on a Basic identity. When BypassSecurity is true, any credentials are
 * accepted and the current Windows identity is used instead. Failed checks are logged and reported
 * to the caller as a fault naming the user.
 */
using System;
using System.Configuration;
using System.IdentityModel.Selectors;
using System.Security.Principal;
using System.ServiceModel;
using System.Threading;
using Pelvenia.Common;

namespace Pelvenia.Security
{
    public class PelveniaUserNameValidator : UserNamePasswordValidator
    {
        public override void Validate(string username, string password)
        {
            if((ConfigurationManager.AppSettings["BypassSecurity"] ?? string.Empty).ToLower() == "true")
            {
                Thread.CurrentPrincipal = new PelveniaPrincipal(WindowsIdentity.GetCurrent(), string.Empty);
                return;
            }

            if(username == null || password == null)
            {
                throw new ArgumentNullException();
            }

            var authInfo = PelveniaSecurity.VerifyCredentials(username, password);

            // A null result counts as a failed login, and so does a result with a non-empty
            // FailedLoginMessage.
            if(authInfo != null && string.IsNullOrEmpty(authInfo.FailedLoginMessage))
            {
                var pelveniaPrincipal = new PelveniaPrincipal(new GenericIdentity(username, "Basic"), string.Empty);
                Thread.CurrentPrincipal = pelveniaPrincipal;
            }
            else
            {
                EventLogger.CreateEvent(EventCriticality.Error, "PelveniaUserNameValidator:Validate", "Unknown Username or Incorrect Password for User: " + username);
                throw new FaultException("Unknown Username or Incorrect Password [" + username + "]");
            }
        }
    }
}
