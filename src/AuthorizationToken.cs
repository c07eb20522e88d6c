/*
 * A token given to a user, with its lifetime; once Expires has passed, the token no longer
 * verifies.
 */
using System;

namespace Pelvenia.Common.Model.Security
{
    public class AuthorizationToken
    {
        public string AuthToken { get; set; }
        public DateTime Created { get; set; }
        public DateTime Expires { get; set; }
    }
}
