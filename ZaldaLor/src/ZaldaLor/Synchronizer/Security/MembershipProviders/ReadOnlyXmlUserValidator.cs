/*
 * Checks user names and passwords against an XML file of User elements, serving as both an ASP.NET
 * membership provider and an IUserValidator. Initialize must run first: it fills in a default
 * description and file path, requires an app-relative path, maps it to a disk path and demands
 * read permission. The first ValidateUser call loads the file under a lock into a case-insensitive
 * dictionary and keeps it for the life of the instance. Every other member throws
 * NotSupportedException, apart from GetHelpText and the two password flags, which return false.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Security.Permissions;
using System.Web;
using System.Web.Hosting;
using System.Web.Security;
using System.Xml;
using log4net;

namespace ZaldaLor.Synchronizer.Security.MembershipProviders
{
    public class ReadOnlyXmlUserValidator : MembershipProvider, IUserValidator
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof (ReadOnlyXmlUserValidator));
        public string Name;
        public string XmlFileName;
        /// <summary>
        /// Null until the first load succeeds. Keys compare case-insensitively; passwords compare
        /// exactly.
        /// </summary>
        private Dictionary<string, User> users;

        public bool ValidateUserAndCheckIfAdmin(string userName, string domain, string password, out bool isAdmin)
        {
            var valid = ValidateUser(userName, password);

            // The loader reads no role data, so any user who validates is also reported as an
            // admin. The domain argument is ignored.
            isAdmin = valid;

            return valid;
        }

        /// <summary>
        /// Returns the physical file path set by Initialize, or null before Initialize has run.
        /// </summary>
        public string GetHelpText()
        {
            return XmlFileName;
        }

        private class User
        {
            public string Password;
            public string Username;
        }

        #region Properties

        /// <summary>
        /// Both the getter and the setter throw, so any caller that reads ApplicationName on this
        /// provider fails.
        /// </summary>
        public override string ApplicationName
        {
            get { throw new NotSupportedException(); }
            set { throw new NotSupportedException(); }
        }

        public override bool EnablePasswordRetrieval
        {
            get { return false; }
        }

        public override bool EnablePasswordReset
        {
            get { return false; }
        }

        public override int MaxInvalidPasswordAttempts
        {
            get { throw new NotSupportedException(); }
        }

        public override int MinRequiredNonAlphanumericCharacters
        {
            get { throw new NotSupportedException(); }
        }

        public override int MinRequiredPasswordLength
        {
            get { throw new NotSupportedException(); }
        }

        public override int PasswordAttemptWindow
        {
            get { throw new NotSupportedException(); }
        }

        public override MembershipPasswordFormat PasswordFormat
        {
            get { throw new NotSupportedException(); }
        }

        public override string PasswordStrengthRegularExpression
        {
            get { throw new NotSupportedException(); }
        }

        public override bool RequiresQuestionAndAnswer
        {
            get { throw new NotSupportedException(); }
        }

        public override bool RequiresUniqueEmail
        {
            get { throw new NotSupportedException(); }
        }

        #endregion

        #region Methods

        public override bool ValidateUser(string username, string password)
        {
            // Null or empty credentials are rejected before the file is read, so they never
            // trigger a load.
            if (string.IsNullOrEmpty(username) || string.IsNullOrEmpty(password))
                return false;

            try
            {
                // Reads the file only on first use. After a successful load this is just a locked
                // null check.
                ReadMembershipDataStore();

                User user;
                if (users.TryGetValue(username, out user))
                {
                    // Ordinal, case-sensitive comparison against the password text exactly as it
                    // is stored in the file.
                    if (user.Password == password)
                    {
                        return true;
                    }
                }
                
                return false;
            }
            catch (Exception ex)
            {
                // Any failure, such as a missing file, malformed XML, a User without a required
                // child element or a duplicate name, is logged and reported as a failed login
                // instead of being thrown.
                Log.Error("Error loading users from xml data store", ex);

                return false;
            }
        }

        public override void Initialize(string name, NameValueCollection config)
        {
            // Defaults are filled in before base.Initialize, so the base class receives the final
            // name and description.
            Name = ValidateAndUpdateParams(name, config);

            // Initialize the abstract base class.
            base.Initialize(Name, config);

            // Maps an app-relative path such as the default ~/App_Data/security/users.xml to a
            // file path under the application's physical root.
            XmlFileName = GetPhysicalFilePath(config["xmlFileName"]);

            // Demand throws a SecurityException during Initialize if read access to the file is
            // not granted.
            ValidateFileAccessPermissions(XmlFileName);
        }

        private static string ValidateAndUpdateParams(string name, NameValueCollection config)
        {
            //if param is null
            if (config == null)
                throw new ArgumentNullException("config");

            //add def description if needed
            if (string.IsNullOrEmpty(config["description"]))
            {
                // Remove comes first because NameValueCollection.Add appends to an existing empty
                // value instead of replacing it, which would give ",Read-only XML membership
                // provider".
                config.Remove("description");
                config.Add("description", "Read-only XML membership provider");
            }

            //add def file path if needed
            if (string.IsNullOrEmpty(config["xmlFileName"]))
            {
                config.Remove("xmlFileName");
                config.Add("xmlFileName", "~/App_Data/security/users.xml");
            }

            // valid path?
            if (!VirtualPathUtility.IsAppRelative(config["xmlFileName"]))
                throw new ArgumentException("xmlFileName must be app-relative path");

            // provider name
            if (string.IsNullOrEmpty(name))
                name = "ReadOnlyXmlMembershipProvider";

            return name;
        }

        private static string GetPhysicalFilePath(string appRelativeFilePath)
        {
            // Joins the application's virtual root, with a trailing slash, to the app-relative
            // path, then maps the result to a disk path through the hosting environment.
            return
                HostingEnvironment.MapPath(
                    VirtualPathUtility.Combine(VirtualPathUtility.AppendTrailingSlash(HttpRuntime.AppDomainAppVirtualPath),
                                               appRelativeFilePath));
        }

        /// <summary>
        /// Read access is the only right demanded, since the provider never writes the file.
        /// </summary>
        private static void ValidateFileAccessPermissions(string physicalFilePath)
        {
            var p = new FileIOPermission(FileIOPermissionAccess.Read, physicalFilePath);
            p.Demand();
        }

        public override MembershipUser GetUser(string username, bool userIsOnline)
        {
            throw new NotSupportedException();
        }

        public override MembershipUserCollection GetAllUsers(int pageIndex, int pageSize, out int totalRecords)
        {
            throw new NotSupportedException();
        }

        public override int GetNumberOfUsersOnline()
        {
            throw new NotSupportedException();
        }

        public override bool ChangePassword(string username, string oldPassword, string newPassword)
        {
            throw new NotSupportedException();
        }

        public override bool ChangePasswordQuestionAndAnswer(string username, string password,
                                                             string newPasswordQuestion,
                                                             string newPasswordAnswer)
        {
            throw new NotSupportedException();
        }

        public override MembershipUser CreateUser(string username, string password, string email,
                                                  string passwordQuestion, string passwordAnswer,
                                                  bool isApproved, object providerUserKey, out MembershipCreateStatus status)
        {
            throw new NotSupportedException();
        }

        public override bool DeleteUser(string username, bool deleteAllRelatedData)
        {
            throw new NotSupportedException();
        }

        public override MembershipUserCollection FindUsersByEmail(string emailToMatch, int pageIndex, int pageSize,
                                                                  out int totalRecords)
        {
            throw new NotSupportedException();
        }

        public override MembershipUserCollection FindUsersByName(string usernameToMatch, int pageIndex, int pageSize,
                                                                 out int totalRecords)
        {
            throw new NotSupportedException();
        }

        public override string GetPassword(string username, string answer)
        {
            throw new NotSupportedException();
        }

        public override MembershipUser GetUser(object providerUserKey, bool userIsOnline)
        {
            throw new NotSupportedException();
        }

        public override string GetUserNameByEmail(string email)
        {
            throw new NotSupportedException();
        }

        public override string ResetPassword(string username, string answer)
        {
            throw new NotSupportedException();
        }

        public override bool UnlockUser(string userName)
        {
            throw new NotSupportedException();
        }

        public override void UpdateUser(MembershipUser user)
        {
            throw new NotSupportedException();
        }

        #endregion

        private void ReadMembershipDataStore()
        {
            // Locking on the instance makes concurrent first callers wait, so the file is loaded
            // once and the shared field is never seen half-filled.
            lock (this)
            {
                if (users == null)
                {
                    // Case-insensitive keys: "Admin" and "admin" are the same user, and a second
                    // entry with either spelling makes Add throw and fails the whole load.
                    var loaded = new Dictionary<string, User>(16, StringComparer.InvariantCultureIgnoreCase);

                    // With XmlResolver set to null, the document resolves no external entities or
                    // DTDs while loading.
                    var doc = new XmlDocument { XmlResolver = null };
                    doc.Load(XmlFileName);

                    // Matches User elements at any depth in the document, not just under the root.
                    var root = doc.GetElementsByTagName("User");
                    foreach (XmlNode user in root)
                    {
                        // Each User needs UserName and Password child elements. If either is
                        // missing, the indexer returns null and reading InnerText throws, which
                        // aborts the load.
                        var u = new User
                                    {
                                        Username = user["UserName"].InnerText,
                                        Password = user["Password"].InnerText            
                                    };

                        loaded.Add(u.Username, u);
                    }

                    // Assigned only after every entry has loaded, so a failed load leaves users
                    // null and the next ValidateUser call tries again.
                    users = loaded;
                }
            }
        }
    }
}
