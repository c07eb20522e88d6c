/*
 * Exposes the user store through static methods backed by one configured SecurityManager, which
 * serves as roles provider, users manager and store manager at once. ConfigureSecurity must run
 * first; until then every accessor throws InvalidOperationException. Login checks a password
 * against the stored salted hash, caches a freshly hashed copy per username in a process-wide pool
 * to shortcut later checks, and issues short-lived session tokens. Writes save the whole store,
 * and password changes or deletions empty the pool.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Pelvenia.Common;
using Pelvenia.Common.Model.Security;

namespace Pelvenia.Security
{
    public class PelveniaSecurity
    {
        private static PelveniaSecurity _instance;

        private readonly SecurityManager _securityManager;
        private readonly string _storeLocation;
        private readonly object _syncLock = new object();
        private static readonly object StaticLock = new object();

        /// <summary>
        /// Loading happens here, so a missing or malformed store file makes ConfigureSecurity
        /// throw; the loaded manager is then registered as PelveniaPrincipal's role provider.
        /// </summary>
        protected PelveniaSecurity(string storeLocation)
        {
            _storeLocation = storeLocation;
            _securityManager = new SecurityManager(storeLocation);
            _securityManager.Load();
            PelveniaPrincipal.SetRoleProvider(_securityManager);
        }

        /// <summary>
        /// Calling again replaces the instance and reloads from the new location; the static pool
        /// of cached hashes is not cleared.
        /// </summary>
        public static void ConfigureSecurity(string storeLocation)
        {
            lock (StaticLock)
            {
                _instance = new PelveniaSecurity(storeLocation);
            }
        }

        private static PelveniaSecurity Current
        {
            get
            {
                lock (StaticLock)
                {
                    if (_instance == null)
                    {
                        throw new InvalidOperationException("PelveniaSecurity has not been configured!");
                    }
                    return _instance;
                }
            }
        }

        private static IRolesProvider RolesProvider
        {
            get { return Current._securityManager; }
        }

        private static IUsersManager UsersManager
        {
            get { return Current._securityManager; }
        }

        private static IStoreManager StoreManager
        {
            get { return Current._securityManager; }
        }

        public static List<UserInformation> GetUsers()
        {
            return UsersManager.GetUserList();
        }

        /// <summary>
        /// Always returns true; the change is written together with every other user and role.
        /// </summary>
        public static bool UpdateUser(UserInformation userInformation)
        {
            UsersManager.AddOrUpdateUser(userInformation);
            StoreManager.Save();
            return true;
        }

        public static List<UserRole> GetRoles()
        {
            return RolesProvider.GetRoles().ToList();
        }

        /// <summary>
        /// Maps the username exactly as the caller gave it to a combined iterations:salt:hash
        /// string from PasswordHash.CreateHash; keys here are not cleaned or lowercased like the
        /// store's.
        /// </summary>
        private static readonly ConcurrentDictionary<string, string> passwordPool = new ConcurrentDictionary<string, string>();

        public static UserInformation Login(string username, string password, bool needToken, bool isLocal)
        {
            var result = new UserInformation();
            bool returnOk = false;

            if (username == null)
            {
                return result;
            }

            // Fast path: a match against the pooled hash skips the stored salt and hash, but the
            // user must still exist in the store.
            if (passwordPool.ContainsKey(username) && password != null && PasswordHash.ValidatePassword(password, passwordPool[username]))
            {
                UserInformation pooledUser = UsersManager.GetUserInformation(username);
                if (pooledUser != null)
                {
                    returnOk = true;
                    result = pooledUser;
                }
            }

            if (!returnOk)
            {
                UserInformation foundUser = UsersManager.GetUserInformation(username);
                if (foundUser != null)
                {
                    // When isLocal is true a found user is accepted even if the password does not
                    // match, and no pooled hash is written in that case.
                    bool passwordValid = PasswordHash.ValidatePassword(password, foundUser.PasswordSalt, foundUser.PasswordHash);
                    if (passwordValid || isLocal)
                    {
                        returnOk = true;
                        result = foundUser;

                        if (passwordValid)
                        {
                            // CreateHash draws a new random salt, so the pooled string differs
                            // from the stored hash yet validates the same password.
                            passwordPool[username] = PasswordHash.CreateHash(password, out _, out _);
                        }

                        Console.ForegroundColor = ConsoleColor.DarkGreen;
                    }
                }
            }

            if (returnOk)
            {
                // These changes land on the stored UserInformation object itself, since the users
                // manager returns its own instance, but nothing is saved to the store here.
                result.LastConnection = DateTime.Now;
                if (needToken)
                {
                    var newToken = new AuthorizationToken();
                    newToken.AuthToken = Guid.NewGuid().ToString();
                    newToken.Created = DateTime.Now;
                    // Each successful lookup of this token in SecurityManager moves its expiry
                    // another ten minutes ahead.
                    newToken.Expires = DateTime.Now.AddMinutes(10);
                    if (result.SessionTokens == null)
                    {
                        result.SessionTokens = new List<AuthorizationToken>();
                    }
                    // Keeps at most ten tokens: with ten present, the oldest at index 0 is removed
                    // before the new one is added, leaving ten.
                    if (result.SessionTokens.Count > 9)
                    {
                        result.SessionTokens.RemoveAt(0);
                    }
                    result.SessionTokens.Add(newToken);
                    result.SessionToken = newToken.AuthToken;
                }
                result.IsAuthenticated = true;
                result.FailedLoginMessage = string.Empty;
            }

            if (!returnOk)
            {
                result.FailedLoginMessage = "Invalid username or password";
            }
            return result;
        }

        public static UserInformation VerifyCredentials(string username, string password)
        {
            var result = new UserInformation();

            // A pooled entry is decisive: a password that does not match it fails here without
            // consulting the stored hash.
            if (passwordPool.ContainsKey(username))
            {
                if (password != null && PasswordHash.ValidatePassword(password, passwordPool[username]))
                {
                    result = UsersManager.GetUserInformation(username);
                }
                else
                {
                    result.FailedLoginMessage = "Invalid username or password";
                }
            }
            else
            {
                EventLogger.CreateEvent(EventCriticality.Information, "VerifyCredentials", "Auto-Login for User: " + username);
                // Without a pooled entry a full login runs, which on success fills the pool so the
                // next call takes the branch above.
                result = PelveniaSecurity.Login(username, password, false, false);
                if (result == null || !result.IsAuthenticated)
                {
                    EventLogger.CreateEvent(EventCriticality.Error, "VerifyCredentials", "Auto-Login has failed for User: " + username + " with Reason: " + ((result != null) ? result.FailedLoginMessage : "Unknown"));
                }
            }

            return result;
        }

        public static UserInformation VerifyToken(string authToken)
        {
            return UsersManager.GetUserInformationByToken(authToken);
        }

        public static bool SetUserPassword(string username, string password)
        {
            UserInformation userInfo = UsersManager.GetUserInformation(username);
            if (userInfo != null)
            {
                string storedSalt;
                string hashPassword;
                // The combined string CreateHash returns is ignored; only salt and hash are
                // stored, and ValidatePassword rebuilds the combined form with the fixed iteration
                // count.
                PasswordHash.CreateHash(password, out storedSalt, out hashPassword);
                userInfo.PasswordSalt = storedSalt;
                userInfo.PasswordHash = hashPassword;
                StoreManager.Save();
                // Empties every user's cached hash, not just this one, so all users go through the
                // stored hash on their next check.
                passwordPool.Clear();
                return true;
            }
            return false;
        }

        public static void DeleteUser(string username)
        {
            UsersManager.DeleteUser(username);
            StoreManager.Save();
            passwordPool.Clear();
        }
    }
}
