using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IdentityModel.Claims;
using System.IdentityModel.Policy;
using System.Net;
using System.Net.Sockets;
using System.Security.Principal;
using System.ServiceModel;
using System.ServiceModel.Web;
using System.Xml.Linq;

namespace Pelvenia.Security.Example
{
    /// <summary>
    /// A WCF web service as the product's services host it: each request gets a PelveniaPrincipal from
    /// PelveniaAuthorizationPolicy. Mono's WCF does not evaluate the policy itself, so the operation does.
    /// </summary>
    [ServiceContract]
    public class PrincipalService
    {
        [OperationContract]
        [WebGet(UriTemplate = "principal")]
        public string GetPrincipal()
        {
            var context = new PolicyEvaluationContext();
            object state = null;
            ((IAuthorizationPolicy)new PelveniaAuthorizationPolicy()).Evaluate(context, ref state);
            var principal = (IPrincipal)context.Properties["Principal"];
            return principal.Identity.Name + ", in the Administrator role: " + principal.IsInRole(Constants.AdministratorRole);
        }

        /// <summary>Hosts the service on a free port of 127.0.0.1 and asks it once with ?authToken=.</summary>
        public static string Ask(string authToken)
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var address = new Uri("http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port + "/");
            listener.Stop();

            var host = new WebServiceHost(typeof(PrincipalService), address);
            host.Open();
            try
            {
                using (var client = new WebClient())
                {
                    return XElement.Parse(client.DownloadString(new Uri(address, "principal?authToken=" + Uri.EscapeDataString(authToken ?? "")))).Value;
                }
            }
            finally
            {
                host.Close();
            }
        }
    }

    /// <summary>The evaluation context that WCF's authorization step would hand to the policy.</summary>
    public class PolicyEvaluationContext : EvaluationContext
    {
        private readonly List<ClaimSet> _claimSets = new List<ClaimSet>();
        private readonly Dictionary<string, object> _properties = new Dictionary<string, object>();

        public override ReadOnlyCollection<ClaimSet> ClaimSets
        {
            get { return _claimSets.AsReadOnly(); }
        }

        public override int Generation
        {
            get { return _claimSets.Count; }
        }

        public override IDictionary<string, object> Properties
        {
            get { return _properties; }
        }

        public override void AddClaimSet(IAuthorizationPolicy policy, ClaimSet claimSet)
        {
            _claimSets.Add(claimSet);
        }

        public override void RecordExpirationTime(DateTime expirationTime)
        {
        }
    }
}
