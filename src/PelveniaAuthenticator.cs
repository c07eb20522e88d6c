/*
 * Implements IAuthenticator by choosing a strategy from the authenticator type: None accepts
 * everyone, Internal checks credentials against the PelveniaSecurity store, and Ldap or Basic hand
 * off to a wrapped authenticator. On success it sets the thread's current principal so later role
 * checks see this user.
 */
using System.Security.Principal;
using System.Threading;
using Pelvenia.Common.Model.Security;
using Pelvenia.MiniHttpd;

namespace Pelvenia.Security
{
    public class PelveniaAuthenticator : IAuthenticator
    {
        private readonly AuthenticatorType authenticatorType;
        private readonly IAuthenticator realAuthenticator;

        public PelveniaAuthenticator(AuthenticatorType type)
        {
            // Only Ldap and Basic get a wrapped authenticator; any other type leaves
            // realAuthenticator null, which counts as failure unless the type is None or Internal.
            switch (type)
            {
                case AuthenticatorType.Ldap:
                    realAuthenticator = new LdapAuthenticator("");
                    break;
                case AuthenticatorType.Basic:
                    realAuthenticator = new BasicAuthenticator();
                    break;
            }
            authenticatorType = type;
        }

        public bool Authenticate(string username, string password)
        {
            if (authenticatorType == AuthenticatorType.None)
            {
                return true;
            }

            var authenticated = false;

            if (authenticatorType == AuthenticatorType.Internal)
            {
                UserInformation userInfo = PelveniaSecurity.VerifyCredentials(username, password);
                // A null result or a non-empty failure message both count as rejection.
                if (userInfo != null && string.IsNullOrEmpty(userInfo.FailedLoginMessage))
                {
                    authenticated = true;
                }
            }
            else
            {
                if (realAuthenticator == null)
                {
                    return false;
                }

                authenticated = realAuthenticator.Authenticate(username, password);
            }

            if (authenticated)
            {
                // Role checks on this principal go through the role provider that PelveniaSecurity
                // registers when configured.
                var user = new PelveniaPrincipal(new GenericIdentity(username, "Basic"), "", false);
                Thread.CurrentPrincipal = user;
            }
            return authenticated;
        }
    }
}
