/*
 * Keeps users and roles in memory, keyed by cleaned username and by role name, and persists both
 * to one XML file. Load must run before any other member, because both dictionaries stay null
 * until LoadFromStore fills them. Reads and writes of the dictionaries take one lock; C# locks are
 * reentrant, so members such as AddUserRole can call GetUserInformation while holding it. Each
 * user holds its own role objects; a role saved by name is matched back to a defined role on load,
 * or stands alone if none matches.
 */
using System;
using System.Linq;
using System.Security.Principal;
using System.Xml.Linq;
using System.Collections.Generic;
using System.Xml;
using Pelvenia.Common.Model.Security;
using Pelvenia.Common;

namespace Pelvenia.Security
{
    public class SecurityManager : IRolesProvider, IUsersManager, IStoreManager
    {
        /// <summary>
        /// Members here touch these maps only under _syncLock, and LoadFromStore replaces both
        /// together.
        /// </summary>
        public Dictionary<string, UserRole> _roles;
        public Dictionary<string, UserInformation> _users;
        private readonly string _storeFile;
        private readonly object _syncLock = new object();

        public SecurityManager(string filename)
        {
            _storeFile = filename;
        }

        /// <summary>
        /// Uses the dictionary's default case-sensitive comparer, so "admin" does not find "Admin".
        /// </summary>
        private UserRole GetRole(string roleName)
        {
            lock (_syncLock)
            {
                if (_roles.ContainsKey(roleName))
                {
                    return _roles[roleName];
                }

                return null;
            }
        }

        /// <summary>
        /// Strips a domain prefix and lowercases: CORP\Alice gives alice and Bob gives bob. A name
        /// with a backslash always splits into at least two parts, so index 1 exists; with more
        /// backslashes only the second part is kept, so a\b\c gives b.
        /// </summary>
        private static string CleanUserName(string userName)
        {
            if (userName.Contains(@"\"))
            {
                string[] split = userName.Split('\\');
                if (split.Length > 0)
                {
                    return split[1].ToLower();
                }
            }

            return userName.ToLower();
        }

        /// <summary>
        /// Returns the stored instance itself, so callers that change it change the in-memory
        /// store.
        /// </summary>
        public UserInformation GetUserInformation(string userName)
        {
            if (string.IsNullOrEmpty(userName))
                return null;

            string user = CleanUserName(userName);
            lock (_syncLock)
            {
                if (_users.ContainsKey(user))
                {
                    return _users[user];
                }
                return null;
            }
        }

        /// <summary>
        /// Scans every user in turn and returns the first match, or null for an empty token or no
        /// match.
        /// </summary>
        public UserInformation GetUserInformationByToken(string authToken)
        {
            if (string.IsNullOrEmpty(authToken))
                return null;

            lock (_syncLock)
            {
                foreach (KeyValuePair<string, UserInformation> pair in _users)
                {
                    // A permanent token matches ignoring case and has no expiry check.
                    if (pair.Value.PermToken != null && pair.Value.PermToken.ToLower() == authToken.ToLower())
                    {
                        return pair.Value;
                    }
                    try
                    {
                        // Session tokens are checked only when the user's SessionToken string is
                        // set.
                        if (pair.Value.SessionToken != null)
                        {
                            foreach (AuthorizationToken tok in pair.Value.SessionTokens)
                            {
                                if (tok.AuthToken.ToLower() == authToken.ToLower())
                                {
                                    // An expired match ends the search for this user and the scan
                                    // moves to the next; an unexpired match has its expiry reset
                                    // to ten minutes from now, so tokens in use keep sliding.
                                    if (DateTime.Now > tok.Expires)
                                    {
                                        break;
                                    }
                                    tok.Expires = DateTime.Now.AddMinutes(10);
                                    return pair.Value;
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // An exception while reading one user's tokens, such as a null token list,
                        // is logged and the scan continues with the next user.
                        EventLogger.CreateEvent(EventCriticality.Error, "SecurityManager", "GetUserInformationByToken", ex);
                    }
                }
                return null;
            }
        }

        public List<UserInformation> GetUserList()
        {
            lock (_syncLock)
            {
                return _users.Values.ToList();
            }
        }

        public void AddOrUpdateUser(UserInformation userInfo)
        {
            lock (_syncLock)
            {
                string userName = CleanUserName(userInfo.Username);
                // Keeps the stored salt and hash when the incoming object carries neither, as when
                // details are edited without a new password; that branch does not copy the stored
                // PermToken, so the incoming object's value is kept. Otherwise, for a new user or
                // one sent with password fields, a new permanent token is issued and the previous
                // one stops matching.
                if (_users.ContainsKey(userName) && userInfo.PasswordSalt == null && userInfo.PasswordHash == null)
                {
                    userInfo.PasswordHash = _users[userName].PasswordHash;
                    userInfo.PasswordSalt = _users[userName].PasswordSalt;
                }
                else
                {
                    userInfo.PermToken = Guid.NewGuid().ToString();
                }
                // The incoming object replaces the stored one; the key is the cleaned name while
                // Username keeps its given form.
                _users[userName] = userInfo;
            }
        }

        public void DeleteUser(string userName)
        {
            lock (_syncLock)
            {
                string name = CleanUserName(userName);
                // Unknown names are ignored.
                if (_users.ContainsKey(name))
                {
                    _users.Remove(name);
                }
            }
        }

        public void AddUserRole(string userName, string roleName)
        {
            lock (_syncLock)
            {
                // GetUserInformation takes _syncLock again inside this lock, which the reentrant
                // lock allows; unknown user or role throws before the list changes.
                UserInformation user = GetUserInformation(userName);
                if (user == null)
                {
                    throw new InvalidOperationException(string.Format("Unknown user : {0}", userName));
                }
                UserRole role = GetRole(roleName);
                if (role == null)
                {
                    throw new InvalidOperationException(string.Format("Unknown role : {0}", roleName));
                }
                user.Roles.Add(role);
            }
        }

        public void RemoveUserRole(string userName, string roleName)
        {
            lock (_syncLock)
            {
                UserInformation user = GetUserInformation(userName);
                if (user == null)
                {
                    throw new InvalidOperationException(string.Format("Unknown user : {0}", userName));
                }
                // Matches by exact name within the user's own list, so a role loaded without a
                // definition can still be removed; an unknown role name is ignored.
                UserRole role = user.Roles != null ? user.Roles.FirstOrDefault(r => r.Name == roleName) : null;
                if (role != null)
                {
                    user.Roles.Remove(role);
                }

            }
        }
        #region IStoreManager members
        /// <summary>
        /// Returns the fallback, or DateTimeOffset.MinValue without one, when the element is
        /// missing or its text does not parse.
        /// </summary>
        static DateTimeOffset GetDateTimeOffsetOrDefault(XElement element, string value, DateTimeOffset? defaultValue = null)
        {
            XElement xe = element.Element(value);
            DateTimeOffset dt;
            if (xe != null)
            {
                if (DateTimeOffset.TryParse(xe.Value, out dt))
                {
                    return dt;
                }
            }

            return defaultValue ?? DateTimeOffset.MinValue;
        }

        /// <summary>
        /// A missing element gives the default, while a present but empty element gives an empty
        /// string.
        /// </summary>
        static string GetValueOrDefault(XElement element, string value, string defaultValue = null)
        {
            XElement xe = element.Element(value);

            return xe == null ? defaultValue : xe.Value;
        }


        /// <summary>
        /// Writes the whole store and overwrites the file; it takes no lock itself, so Save wraps
        /// it in _syncLock.
        /// </summary>
        void SaveToStore()
        {
            var separator = new XComment("*********************************************************");
            var emptyComment = new XComment("");

            var xmlRoot = new XElement("Security");

            // The comments only make the file readable and are ignored on load.
            xmlRoot.Add(separator,new XComment("  ROLES DEFINITIONS"),separator,emptyComment);

            var roles = new XElement("Roles");
            foreach (UserRole role in _roles.Values)
            {
                var r = new XElement("Role");
                r.Add(new XElement("Name", role.Name));
                // Roles are written with name and description only.
                r.Add(new XElement("Description", role.Description));
                roles.Add(r);
            }
            xmlRoot.Add(roles);

            xmlRoot.Add(separator, new XComment("  USERS DEFINITIONS"), separator, emptyComment);

            var users = new XElement("Users");
            foreach (UserInformation user in _users.Values)
            {
                // Null property values become empty elements, which load back as empty strings
                // rather than null.
                var u =
                    new XElement("User",
                            new XElement("Username", user.Username),
                            new XElement("Email", user.Email),
                            new XElement("Icon", user.Icon),
                            new XElement("ReadOnly", user.ReadOnly),
                            new XElement("PermToken", user.PermToken),
                            new XElement("CreationDate", user.CreationDate),
                            new XElement("LastConnection", user.LastConnection),
                            new XElement("PasswordHash", user.PasswordHash),
                            new XElement("PasswordSalt", user.PasswordSalt));

                // Only role names are written; LoadFromStore matches them back to the role
                // definitions.
                var roleElmts = new XElement("Roles");
                if (user.Roles != null)
                {
                    foreach (UserRole r in user.Roles)
                    {
                        roleElmts.Add(new XElement("Role", r.Name));

                    }
                }
                u.Add(roleElmts);

                users.Add(u);
            }

            xmlRoot.Add(users);

            xmlRoot.Save(_storeFile);
        }

        public void LoadFromStore()
        {
            var roles = new List<UserRole>();
            var users = new List<UserInformation>();

            XDocument xmlDocMaster;
            // The reader rejects any DTD and resolves no external resources.
            var readerSettings = new XmlReaderSettings
                                     {
                                         DtdProcessing = DtdProcessing.Prohibit,
                                         XmlResolver = null,
                                         IgnoreWhitespace = true
                                     };
            // A missing or unreadable file throws here and leaves the current dictionaries
            // untouched.
            using (XmlReader reader = XmlReader.Create(_storeFile, readerSettings))
            {
                xmlDocMaster = XDocument.Load(reader);
            }
            XElement xmlRoot = xmlDocMaster.Element("Security");

            // Without a Security root the method returns early, leaving the dictionaries as they
            // were, which is null on first load.
            if (xmlRoot == null)
                return;

            // Roles without a Name element are skipped; a missing Description becomes null.
            foreach (XElement role in xmlRoot.Elements("Roles").Elements("Role"))
            {
                XElement name = role.Element("Name");
                if (name != null)
                {
                    XElement desc = role.Element("Description");
                    var newRole = new UserRole {Name = name.Value, Description = desc != null ? desc.Value : null};
                    XElement rights = role.Element("Rights");
                    if (rights != null)
                        rights.Descendants("Right");
                    roles.Add(newRole);
                }
            }

            foreach (XElement user in xmlRoot.Elements("Users").Elements("User"))
            {
                // Users without a Username element are skipped.
                XElement login = user.Element("Username");
                if (login != null)
                {
                    // Descendants collects every Role element anywhere under the user, not only
                    // direct children of its Roles element.
                    IEnumerable<XElement> roleElements = user.Descendants("Role");

                    bool readOnly = false;
                    // A missing or unparsable ReadOnly value leaves readOnly false.
                    bool.TryParse(GetValueOrDefault(user, "ReadOnly", null), out readOnly);

                    var theUser = new UserInformation
                                      {
                                          Username = login.Value,
                                          PasswordHash = GetValueOrDefault(user, "PasswordHash"),
                                          PasswordSalt = GetValueOrDefault(user, "PasswordSalt"),
                                          Email = GetValueOrDefault(user,"Email"),
                                          Icon = GetValueOrDefault(user, "Icon"),
                                          ReadOnly = readOnly,
                                          PermToken = GetValueOrDefault(user, "PermToken"),
                                          CreationDate = GetDateTimeOffsetOrDefault(user, "CreationDate"),
                                          LastConnection = GetDateTimeOffsetOrDefault(user, "LastConnection"),
                                          Roles = new List<UserRole>()
                                      };

                    foreach (string role in roleElements.Select(r => r.Value))
                    {
                        // Names match ignoring case; a name with no definition gets a standalone
                        // role whose description is its name, and that role is not added to the
                        // role list.
                        UserRole theRole = roles.FirstOrDefault(r => r.Name.ToLower().Equals(role.ToLower(), StringComparison.InvariantCultureIgnoreCase)) ?? new UserRole
                                                                         {
                                                                             Name = role,
                                                                             Description = role
                                                                         };
                        theUser.Roles.Add(theRole);
                    }
                    users.Add(theUser);
                }
            }
            // Parsing runs outside the lock into local lists and only the swap is locked, so
            // readers see old or new data. ToDictionary throws on duplicate keys: two users whose
            // names clean alike throw before anything changes, while duplicate role names throw
            // after _users has been replaced.
            lock (_syncLock)
            {
                _users = users.ToDictionary(u => CleanUserName(u.Username), u => u);
                _roles = roles.ToDictionary(r => r.Name, r => r);
            }
        }
        #endregion

        #region IManager members
        /// <summary>
        /// Reads the file without holding the lock; only the final swap inside LoadFromStore is
        /// locked.
        /// </summary>
        public void Load()
        {
            LoadFromStore();
        }

        public void Save()
        {
            lock (_syncLock)
            {
                // Holding the lock keeps the dictionaries from changing while they are enumerated
                // for writing.
                SaveToStore();
            }
        }

        #endregion

        #region IRolesManager members
        public void AddOrUpdateRole(UserRole role)
        {
            lock (_syncLock)
            {
                // Changes stay in memory until Save runs; users keep their own role objects, so
                // replacing a role here does not change them.
                _roles[role.Name] = role;
            }
        }

        public void DeleteRole(string roleName)
        {
            lock (_syncLock)
            {
                // Users that already hold the role keep it, and it is still written under their
                // names on save.
                if (_roles.ContainsKey(roleName))
                {
                    _roles.Remove(roleName);
                }
            }
        }
        #endregion

        #region IRolesProvider members
        public IEnumerable<UserRole> GetUserRoles(IIdentity userIdentity)
        {
            lock (_syncLock)
            {
                // The identity name is cleaned first, so a domain-qualified name finds the same
                // user; returns a copy of the user's roles, or null for an unknown user.
                var info = GetUserInformation(userIdentity.Name);
                if (info != null)
                {
                    return info.Roles.ToList();
                }
                return null;
            }
        }

        public IEnumerable<UserRole> GetUserRolesByToken(string authToken)
        {
            lock (_syncLock)
            {
                // Goes through the token lookup, so a hit on a session token also extends its
                // expiry.
                var info = GetUserInformationByToken(authToken);
                if (info != null)
                {
                    return info.Roles.ToList();
                }
                return null;
            }
        }

        public IEnumerable<UserRole> GetRoles()
        {
            lock (_syncLock)
            {
                // Returns a copy so callers can enumerate it outside the lock.
                return _roles.Values.ToList();
            }
        }
        #endregion
    }
}
