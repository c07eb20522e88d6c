using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Principal;
using System.Threading;
using Pelvenia.Common;
using Pelvenia.Common.Model.Security;

namespace Pelvenia.Security
{
    /// <summary>
    /// Principal whose roles come from the static roles provider; SetRoleProvider must run before
    /// any instance is constructed.
    /// </summary>
    public class PelveniaPrincipal : IPrincipal
    {
        /// <summary>
        /// External Provider for retreiving users' roles
        /// </summary>
        private static IRolesProvider _rolesProvider;

        /// <summary>
        /// All locks will use this instance as a lock to ensure thread safety while gettingsetting rolesprovider
        /// </summary>
        private static readonly object StaticLock = new object();

        private readonly string _authToken;
        private readonly IIdentity _identity;
        private readonly bool _isServiceAccount;

        /// <summary>
        /// Current Roles of the user
        /// </summary>
        private readonly List<UserRole> _roles;

        /// <summary>
        /// Create an instance of <see cref="PelveniaPrincipal"/>
        /// </summary>
        /// <param name="identity">An identity instance as specified by the actual authentication mechanism (LDAP, Basic etc)
        /// This is a mandatory field, unless authtoken is provided</param>
        /// <param name="authToken">The authtoken to be used if user identity is not provided</param>
        /// <param name="forceServiceAccount">Specify true to tell the principal that this is a service account.</param>
        public PelveniaPrincipal(IIdentity identity, string authToken, bool forceServiceAccount = false)
        {
            _authToken = authToken;

            var roles = default(IEnumerable<UserRole>);

            // With no identity, the token is resolved to a user. A resolved user gets a "Token"
            // identity and token roles; otherwise the principal is Anonymous with no roles.
            if(identity == null)
            {
                if(!string.IsNullOrEmpty(authToken))
                {
                    var userInfo = _rolesProvider.GetUserInformationByToken(authToken);
                    if(userInfo != null)
                    {
                        identity = new GenericIdentity(userInfo.Username, "Token");
                        roles = _rolesProvider.GetUserRolesByToken(authToken);
                    }
                    else
                    {
                        EventLogger.CreateEvent(EventCriticality.Error, "PelveniaPrincipal:Constructor", "No valid identity / token found for the given authToken");
                    }
                }

                if(identity == null)
                {
                    // Anonymous User
                    identity = new GenericIdentity("Anonymous", "None");
                }
            }
            else
            {
                // An explicit identity takes precedence: the token is stored but not used for the
                // lookup.
                roles = _rolesProvider.GetUserRoles(identity);
            }

            // A provider returning null roles yields an empty list, so IsInRole never meets null.
            _roles = (roles ?? Enumerable.Empty<UserRole>()).ToList();
            _identity = identity;

            if(identity != null)
            {
                var winIdentity = WindowsIdentity.GetCurrent();

                // The service account is the account the process runs as, matched by name ignoring
                // case. forceServiceAccount applies only when no Windows identity is available.
                _isServiceAccount = winIdentity != null
                    ? winIdentity.Name.Equals(identity.Name, StringComparison.InvariantCultureIgnoreCase)
                    : forceServiceAccount;
            }
        }

        /// <summary>
        /// Tells whether this principal is a principal that has logged in using the service account credentials
        /// </summary>
        public bool IsServiceAccount
        {
            get { return _isServiceAccount; }
        }

        /// <summary>
        /// Current Principal of the client
        /// </summary>
        public static PelveniaPrincipal Current
        {
            // Null when the thread principal is unset or of another type.
            get { return Thread.CurrentPrincipal as PelveniaPrincipal; }
        }

        #region Implementation of IPrincipal

        /// <summary>
        /// Identity of the client, as specified by LDAP/Basic/or other auth mechanism
        /// </summary>
        public IIdentity Identity
        {
            get { return _identity; }
        }

        /// <summary>
        /// Given a role, tells if this principal (User) has that role
        /// </summary>
        /// <param name="role"></param>
        /// <returns>True if the role is currently active for the user, or if the roles administrator</returns>
        public bool IsInRole(string role)
        {
            // Service accounts pass every role check.
            if(_isServiceAccount)
            {
                return true;
            }

            // Holding the administrator role satisfies any requested role. Names compare ignoring
            // case under the current culture.
            var inRole = _roles.Any(r => string.Equals(r.Name, Constants.AdministratorRole, StringComparison.CurrentCultureIgnoreCase)
                                        || string.Equals(r.Name, role, StringComparison.CurrentCultureIgnoreCase));

            return inRole;
        }
        #endregion

        /// <summary>
        /// Static method that is used to set the <see cref="IRolesProvider"/>
        /// </summary>
        /// <param name="rolesProvider">An implementer of <see cref="IRolesProvider"/></param>
        public static void SetRoleProvider(IRolesProvider rolesProvider)
        {
            // Null is ignored, so an installed provider is never cleared.
            if(rolesProvider == null)
                return;

            lock(StaticLock)
            {
                _rolesProvider = rolesProvider;
            }
        }
    }
}
