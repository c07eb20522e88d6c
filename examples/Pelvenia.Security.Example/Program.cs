/*
 * Runs the security library's host-program steps in order against a store file and prints each
 * answer. The steps depend on one another: the password set in step 2 is the one that steps 3 to 5
 * check, and step 6 sends the session token from step 3's login to the hosted web service. The
 * process exits with 2 when there are not exactly three arguments, with 1 when the store does not
 * know the user, and with 0 otherwise.
 */
using System;
using System.Linq;
using System.Threading;

namespace Pelvenia.Security.Example
{
    /// <summary>Does what the library's host programs do, step by step, and prints each step's answer.</summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length != 3)
            {
                Console.Error.WriteLine("usage: mono Pelvenia.Security.Example.exe STORE USER PASSWORD");
                return 2;
            }
            string store = args[0], user = args[1], password = args[2];

            PelveniaSecurity.ConfigureSecurity(store);
            Console.WriteLine("1. ConfigureSecurity: {0} user(s), roles {1}", PelveniaSecurity.GetUsers().Count, string.Join(", ", PelveniaSecurity.GetRoles().Select(r => r.Name)));

            if (!PelveniaSecurity.SetUserPassword(user, password))
            {
                Console.WriteLine("2. SetUserPassword: unknown user {0}", user);
                return 1;
            }
            Console.WriteLine("2. SetUserPassword: password set for {0}", user);

            var login = PelveniaSecurity.Login(user, password, true, false);
            Console.WriteLine("3. Login: authenticated {0}, roles {1}, session token {2}", login.IsAuthenticated, string.Join(", ", login.Roles.Select(r => r.Name)), login.SessionToken);

            Console.WriteLine("4. PelveniaAuthenticator(Internal).Authenticate: {0}", new PelveniaAuthenticator(AuthenticatorType.Internal).Authenticate(user, password));

            // Validate returns nothing; the tests show that on success it sets
            // Thread.CurrentPrincipal to the user's principal, which is what the next line reads.
            new PelveniaUserNameValidator().Validate(user, password);
            Console.WriteLine("5. PelveniaUserNameValidator.Validate: principal {0}", Thread.CurrentPrincipal.Identity.Name);

            Console.WriteLine("6. Web service, ?authToken=<session token>: {0}", PrincipalService.Ask(login.SessionToken));
            return 0;
        }
    }
}
