/*
 * Sends SMTP email notifications about grouped logged errors, plus a plain test message. Each
 * message is built from the SmtpConfiguration: server, credentials, addresses, subject prefix and
 * an optional link. For error mails, the HTML body comes from two embedded templates, a page and a
 * row that is repeated for up to ten error groups, by replacing placeholders. Send signals
 * delivery failure by returning false, while SendTest lets exceptions reach its caller.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Mail;
using System.Reflection;
using log4net;
using Microsoft.VisualStudio.Services.Common;
using ZaldaLor.Synchronizer.Domain;
using ZaldaLor.Synchronizer.Domain.Entity;
using ZaldaLor.Synchronizer.Extensions;
using ZaldaLor.Synchronizer.Helpers;
using ZaldaLor.Synchronizer.Services;
using ZaldaLor.Synchronizer.Tfs4jira2.Models;

namespace ZaldaLor.Synchronizer.Tfs4jira2.Services.MailNotifications
{
    public class Mail
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(Mail));

        private const string MAIL_SUBJECT = "TFS4JIRA Synchronizer encountered some problems";
        private const string TEST_MAIL_SUBJECT = "TFS4JIRA Mail notifications test";
        private const string TEST_MAIL_BODY = "This is a test email sent by Synchronizer";

        /// <summary>
        /// Messages longer than this limit go through Truncate with "..." before being put into a
        /// row.
        /// </summary>
        private const int ERROR_MESSAGE_MAXIMUM_LENGTH = 400;

        /// <summary>
        /// The zzz specifier appends the UTC offset, such as +02:00, to the formatted time.
        /// </summary>
        private const string DATE_TIME_FORMAT = "yyyy-MM-dd HH:mm:sszzz";

        private readonly SmtpConfiguration smtpConfiguration;

        public Mail(SmtpConfiguration smtpConfiguration)
        {
            this.smtpConfiguration = smtpConfiguration;
        }

        public bool Send(ICollection<LoggingEventsBunch> loggingEventsBunches)
        {
            // The client and message are built outside the try, so an exception while creating
            // them propagates instead of producing false; one example is a malformed address
            // rejected by the MailMessage constructor.
            var smtpClient = GetSmtpClient();
            var mailMessage = GetMailMessageObject(loggingEventsBunches);

            try
            {
                Log.Debug("Trying to send email to \"" + smtpConfiguration.ToEmailAddress + "\" ...");
                smtpClient.Send(mailMessage);
                Log.Debug("Email sent");
                return true;
            }
            catch (Exception exception)
            {
                Log.Error("Error sending email: " + exception.Message, exception);
            }

            return false;
        }

        public void SendTest()
        {
            var smtpClient = GetSmtpClient();
            var mailMessage = GetMailMessageObjectForTest();

            Log.Debug("Trying to send test email to \"" + smtpConfiguration.ToEmailAddress + "\" ...");
            smtpClient.Send(mailMessage);
            Log.Debug("Test email sent");
        }

        private string GetMailBody(ICollection<LoggingEventsBunch> loggingEventsBunches)
        {
            var mailTemplateInHtml = GetMailTemplateInHtml();
            var errorsInHtml = GetErrorsListInHtml(loggingEventsBunches);

            // Only ten groups get rows. With 13 groups, the header count reads 13 and this line
            // reads "...and 3 other errors"; with 10 or fewer groups it is an empty string.
            var moreThan10ErrorsInfoInHtml = loggingEventsBunches.Count > 10 ? $"...and {loggingEventsBunches.Count - 10} other errors" : "";

            var synchronizerTag = GetSynchronizerUrlTag();

            // Plain string replacement: each placeholder is replaced wherever it appears, and a
            // placeholder missing from the template is simply skipped.
            return mailTemplateInHtml
                .Replace("{{ERRORS_NUMBER}}", loggingEventsBunches.Count.ToString())
                .Replace("{{ERRORS_LIST}}", errorsInHtml)
                .Replace("{{MORE_THAN_10_ERRORS_INFO}}", moreThan10ErrorsInfoInHtml)
                .Replace("{{SYNCHRONIZER}}", synchronizerTag);
        }

        private string GetErrorsListInHtml(ICollection<LoggingEventsBunch> loggingEventsBunches)
        {
            var errorRowHtml = GetErrorRowHtml();

            IList<string> errorsInHtmlList = new List<string>();

            // Sorting by FirstOccurenceTime ascending means the ten oldest groups are listed,
            // although each row shows LastOccurenceTime.
            loggingEventsBunches
                .OrderBy(loggingEventsBunch => loggingEventsBunch.FirstOccurenceTime)
                .Take(10)
                .ForEach(loggingEventsBunch =>
                {
                    errorsInHtmlList.Add(
                        errorRowHtml
                            .Replace("{{DETAILS}}", loggingEventsBunch.Message.Truncate(ERROR_MESSAGE_MAXIMUM_LENGTH, "..."))
                            .Replace("{{LAST_OCCURENCE_DATETIME}}", loggingEventsBunch.LastOccurenceTime.ToString(DATE_TIME_FORMAT))
                            .Replace("{{NR_OF_OCCURENCES}}", loggingEventsBunch.MergedEventsCount.ToString())
                    );
                });

            return string.Join("\n", errorsInHtmlList);
        }

        private string GetErrorRowHtml()
        {

            // Both templates are embedded resources read again on every call; the names must match
            // the resource names compiled into the executing assembly.
            var errorRowHtmlStream = Assembly.GetExecutingAssembly().GetManifestResourceStream("ZaldaLor.Synchronizer.Resources.EmailNotificationsErrorRow.html");
            return errorRowHtmlStream.ReadToString();
        }

        private string GetMailTemplateInHtml()
        {
            var mailTemplateHtmlStream = Assembly.GetExecutingAssembly().GetManifestResourceStream("ZaldaLor.Synchronizer.Resources.EmailNotificationsTemplate.html");
            return mailTemplateHtmlStream.ReadToString();
        }

        private string PrefixMailSubjectIfNeeded(string mailSubject)
        {
            // With the prefix "[Prod]", the subject becomes "[Prod] TFS4JIRA Synchronizer
            // encountered some problems". A null or empty prefix leaves the subject unchanged, and
            // a null subject then becomes "".
            return !smtpConfiguration.EmailSubjectPrefix.IsNullOrEmpty()
                ? smtpConfiguration.EmailSubjectPrefix + " " + mailSubject
                : mailSubject ?? "";
        }

        private string GetSynchronizerUrlTag()
        {
            return smtpConfiguration.SynchronizerUrl.IsNotEmpty()
                ? $"<a href=\"{smtpConfiguration.SynchronizerUrl}\">Synchronizer</a>"
                : "Synchronizer";
        }

        private SmtpClient GetSmtpClient()
        {
            // Turning off default credentials makes the client use the configured user name and
            // password rather than the process account; Timeout is in milliseconds, as SmtpClient
            // expects.
            return new SmtpClient
            {
                Host = smtpConfiguration.HostName,
                Port = smtpConfiguration.Port,
                EnableSsl = smtpConfiguration.UseSSL,
                DeliveryMethod = SmtpDeliveryMethod.Network,
                Timeout = smtpConfiguration.TimeoutInMilliseconds,
                UseDefaultCredentials = false,
                Credentials = new NetworkCredential(smtpConfiguration.UserName, smtpConfiguration.Password)
            };
        }

        private MailMessage GetMailMessageObject(ICollection<LoggingEventsBunch> loggingEventsBunches)
        {
            return new MailMessage(smtpConfiguration.FromEmailAddress, smtpConfiguration.ToEmailAddress)
            {
                Subject = PrefixMailSubjectIfNeeded(MAIL_SUBJECT),
                Body = GetMailBody(loggingEventsBunches),
                IsBodyHtml = true
            };
        }

        private MailMessage GetMailMessageObjectForTest()
        {
            // Appending the local time makes each test subject distinct from earlier ones.
            var dateTimeNow = DateTime.Now.ToString(DATE_TIME_FORMAT);

            return new MailMessage(smtpConfiguration.FromEmailAddress, smtpConfiguration.ToEmailAddress)
            {
                Subject = PrefixMailSubjectIfNeeded(TEST_MAIL_SUBJECT + " - " + dateTimeNow),
                Body = TEST_MAIL_BODY
            };
        }
    }
}
