/*
 * WCF authorization policy that builds a PelveniaPrincipal on each evaluation and stores it under
 * the context's Principal property. It passes the first identity from the context's Identities
 * list and the authToken query parameter, so a request with neither yields an anonymous principal.
 * A BypassSecurity setting of true first replaces the identities with the current Windows
 * identity. Any failure while building the principal is rethrown as a SecurityException.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IdentityModel.Claims;
using System.IdentityModel.Policy;
using System.Security.Principal;
using System.ServiceModel;
using System.ServiceModel.Web;

namespace Pelvenia.Security
{
    public class PelveniaAuthorizationPolicy : IAuthorizationPolicy, IAuthorizationComponent
    {
        #region Implementation of IAuthorizationPolicy

        bool IAuthorizationPolicy.Evaluate(EvaluationContext evaluationContext, ref object state)
        {
            // The comparison lowercases the value, so True or TRUE also match; a missing setting
            // counts as false.
            if((ConfigurationManager.AppSettings["BypassSecurity"] ?? string.Empty).ToLower() == "true")
            {
                var identities = new List<IIdentity> { WindowsIdentity.GetCurrent() };
                evaluationContext.Properties["Identities"] = identities;
            }

            try
            {
                var authToken = string.Empty;
                // UriTemplateMatch is null when the request was not matched to a URI template, and
                // the token then stays empty.
                if(WebOperationContext.Current.IncomingRequest.UriTemplateMatch != null)
                {
                    authToken = WebOperationContext.Current.IncomingRequest.UriTemplateMatch.QueryParameters["authToken"];
                }

                var clientIdentity = GetClientIdentity(evaluationContext);
                var principal = new PelveniaPrincipal(clientIdentity, authToken);

                evaluationContext.Properties["Principal"] = principal;
                return true;
            }
            catch(Exception ex)
            {
                throw new System.Security.SecurityException("Unable to login: " + ex);
            }
        }

        ClaimSet IAuthorizationPolicy.Issuer
        {
            get { return ClaimSet.System; }
        }

        #endregion

        #region Implementation of IAuthorizationComponent

        string IAuthorizationComponent.Id
        {
            get { return _id.ToString(); }
        }

        #endregion

        /// <summary>
        /// Created once per instance, so the Id stays the same for the policy's lifetime.
        /// </summary>
        private readonly Guid _id = Guid.NewGuid();

        IIdentity GetClientIdentity(EvaluationContext evaluationContext)
        {
            object obj;
            evaluationContext.Properties.TryGetValue("Identities", out obj);

            if(obj != null)
            {
                var identities = obj as IList<IIdentity>;

                return identities[0];
            }

            return null;
        }


    }
}
