using System;
using System.DirectoryServices;
using System.DirectoryServices.AccountManagement;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Mail;
using System.Net.Sockets;
using Xunit;

namespace Synchronizer.Tests
{
    /// <summary>
    /// Active Directory lookups against the directory stand-in (stubs/DirectoryServer) through the replacement of
    /// System.DirectoryServices.AccountManagement (stubs/DirectoryServices), and mail through the SMTP stand-in
    /// (stubs/SmtpServer). TfsIdentityCaster, ActiveDirectoryProfileConfigurationService and Mail do not compile yet,
    /// so each test makes the calls those classes make, in their order, with the values they pass.
    /// </summary>
    public sealed class DirectoryAndMailTests : IDisposable
    {
        private readonly DirectoryServer.Server directory;
        private readonly SmtpServer.Server smtp;
        private readonly string mailFolder = Path.Combine(Path.GetTempPath(), "zaldalor-mails-" + Guid.NewGuid().ToString("N"));

        // The profile's AD settings (SyncProfile.CustomAdHost / CustomAdLogin / CustomAdPassword).
        private readonly string customAdHost;
        private const string CustomAdLogin = @"CORP\admin";
        private const string CustomAdPassword = "admin";

        public DirectoryAndMailTests()
        {
            int port = WebHostFixture.FreePort();
            directory = new DirectoryServer.Server(port, Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "directory-seed.json"));
            directory.Start();
            customAdHost = "127.0.0.1:" + port;
            smtp = new SmtpServer.Server(0, mailFolder);
            smtp.Start();
        }

        public void Dispose()
        {
            directory.Dispose();
            smtp.Dispose();
            if (Directory.Exists(mailFolder)) Directory.Delete(mailFolder, true);
        }

        /// <summary>TfsIdentityCaster.openDomain as TestActiveDirectoryCredentials and every lookup use it.</summary>
        private PrincipalContext OpenDomain(string login, string password)
        {
            PrincipalContext domain = new PrincipalContext(ContextType.Domain, customAdHost, login, password);
            if (login != null && !domain.ValidateCredentials(login, password))
            {
                domain.Dispose();
                throw new ArgumentException("Invalid user credentials");
            }
            return domain;
        }

        [Fact]
        public void TestActiveDirectoryConfiguration_AcceptsTheDirectoryAccountAndRefusesAWrongPassword()
        {
            using (OpenDomain(CustomAdLogin, CustomAdPassword))
            {
            }
            var wrong = Assert.Throws<ArgumentException>(() => OpenDomain(CustomAdLogin, "not-the-password"));
            Assert.Equal("Invalid user credentials", wrong.Message);
            // A disabled account cannot bind either.
            Assert.Throws<ArgumentException>(() => OpenDomain("bleft", "bleft"));
            // Without a login nothing is checked up front, but the directory refuses anonymous searches.
            using (var anonymous = OpenDomain(null, null))
            {
                Assert.Throws<InvalidOperationException>(() => UserPrincipal.FindByIdentity(anonymous, IdentityType.SamAccountName, "jdoe"));
            }
        }

        /// <summary>TfsIdentityCaster.LoadTfsIdentityFromLoginName with UseCustomAdUserProperty and userPrincipalName.</summary>
        [Fact]
        public void LoginNameLookup_GivesTheSamAccountNameOfEnabledUsersOnly()
        {
            string LoginName(string login)
            {
                using (PrincipalContext domain = OpenDomain(CustomAdLogin, CustomAdPassword))
                using (UserPrincipal user = UserPrincipal.FindByIdentity(domain, IdentityType.UserPrincipalName, login))
                {
                    if (user == null) return "(not found)";
                    if (!user.Enabled.HasValue || !user.Enabled.Value) return "(disabled)";
                    return user.SamAccountName;
                }
            }

            Assert.Equal("jdoe", LoginName("JOHN.DOE@corp.example.test"));
            Assert.Equal("(disabled)", LoginName("bob.left@corp.example.test"));
            Assert.Equal("(not found)", LoginName("jdoe"));
        }

        /// <summary>
        /// TfsIdentityCaster.LoadLoginNameFromTfsIdentity: the TFS unique name is found by any identity type, the raw
        /// entry's userAccountControl decides whether the user is mapped, and the attribute named by
        /// CustomAdIdentityType is the login.
        /// </summary>
        [Fact]
        public void LoginNameFromTfsIdentity_ReadsTheConfiguredAttributeOfEnabledEntries()
        {
            string LoginName(string uniqueName, string customAdIdentityType)
            {
                using (PrincipalContext domain = OpenDomain(CustomAdLogin, CustomAdPassword))
                using (UserPrincipal user = UserPrincipal.FindByIdentity(domain, uniqueName))
                {
                    if (user == null) return "(not found)";
                    using (DirectoryEntry ldapUser = user.GetUnderlyingObject() as DirectoryEntry)
                    {
                        int userAccountControl = (int)ldapUser.Properties["userAccountControl"].Value;
                        if (Convert.ToBoolean(userAccountControl & 2)) return "(disabled)";
                        return ldapUser.Properties[customAdIdentityType].Value?.ToString();
                    }
                }
            }

            // 0x10200: a normal account whose password never expires, so enabled.
            Assert.Equal("E1002", LoginName(@"CORP\asmith", "employeeID"));
            Assert.Equal("anna.smith@corp.example.test", LoginName(@"corp.example.test\ASMITH", "userPrincipalName"));
            Assert.Equal("jdoe", LoginName("john.doe@corp.example.test", "sAMAccountName"));
            Assert.Equal("(disabled)", LoginName(@"CORP\bleft", "employeeID"));
            Assert.Equal("(not found)", LoginName(@"OTHER\asmith", "employeeID"));
            Assert.Null(LoginName(@"CORP\jdoe", "extensionAttribute1"));
        }

        /// <summary>Mail.Send: the SMTP client and the HTML digest message as Mail builds them from SmtpConfiguration.</summary>
        [Fact]
        public void MailDigest_IsHandedToTheConfiguredSmtpServer()
        {
            var smtpClient = new SmtpClient
            {
                Host = "127.0.0.1",
                Port = smtp.Port,
                EnableSsl = false,
                DeliveryMethod = SmtpDeliveryMethod.Network,
                Timeout = 10000,
                UseDefaultCredentials = false,
                Credentials = new NetworkCredential("notifier", "secret")
            };
            var mailMessage = new MailMessage("synchronizer@example.test", "admins@example.test")
            {
                Subject = "[PROD] Synchronizer encountered some problems",
                Body = "<html><body>2 errors</body></html>",
                IsBodyHtml = true
            };

            smtpClient.Send(mailMessage);

            var mail = Assert.Single(smtp.Mails);
            Assert.Equal("synchronizer@example.test", mail.From);
            Assert.Equal(new[] { "admins@example.test" }, mail.To);
            Assert.Equal("notifier", mail.User);
            Assert.Contains("Subject: [PROD] Synchronizer encountered some problems", mail.Data);
            Assert.Contains("text/html", mail.Data);
            Assert.Equal(mail.Data, File.ReadAllText(Assert.Single(Directory.GetFiles(mailFolder, "*.eml"))));
        }
    }
}
