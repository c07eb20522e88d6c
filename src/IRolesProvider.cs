/*
 * Contract for reading the role catalogue and a user's roles and details, looked up either by
 * identity or user name or by an auth token.
 */
using System.Collections.Generic;
using System.Security.Principal;
using Pelvenia.Common.Model.Security;

namespace Pelvenia.Security
{
    public interface IRolesProvider
    {
        IEnumerable<UserRole> GetRoles();
        IEnumerable<UserRole> GetUserRoles(IIdentity user);
        IEnumerable<UserRole> GetUserRolesByToken(string authToken);
        UserInformation GetUserInformation(string userName);
        UserInformation GetUserInformationByToken(string authToken);
    }
}
