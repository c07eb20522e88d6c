/*
 * Contract for reading, listing, adding or updating, and deleting user records, with lookup by
 * user name or by auth token.
 */
using System.Collections.Generic;
using Pelvenia.Common.Model.Security;

namespace Pelvenia.Security
{
    public interface IUsersManager
    {
        UserInformation GetUserInformation(string userName);
        UserInformation GetUserInformationByToken(string authToken);

        List<UserInformation> GetUserList();

        void AddOrUpdateUser(UserInformation userInfo);
        void DeleteUser(string userName);
    }
}
