/*
 * Serves both as a user's stored record (password hash and salt, permanent token, roles) and as
 * the result of a login. The tests read IsAuthenticated, SessionToken and FailedLoginMessage from
 * it, and expect SessionToken to equal the last AuthToken in SessionTokens.
 */
using System;
using System.Collections.Generic;

namespace Pelvenia.Common.Model.Security
{
    public class UserInformation
    {
        public string Username { get; set; }
        public string Email { get; set; }
        public string Icon { get; set; }
        public bool ReadOnly { get; set; }
        public string PermToken { get; set; }
        public DateTimeOffset CreationDate { get; set; }
        public DateTimeOffset LastConnection { get; set; }
        public string PasswordHash { get; set; }
        public string PasswordSalt { get; set; }
        public List<UserRole> Roles { get; set; }
        public string SessionToken { get; set; }
        public List<AuthorizationToken> SessionTokens { get; set; }
        public bool IsAuthenticated { get; set; }
        public string FailedLoginMessage { get; set; }
    }
}
