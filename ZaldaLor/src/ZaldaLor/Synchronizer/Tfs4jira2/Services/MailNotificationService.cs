/*
 * Collects buffered logging events on each run, merges similar ones, stores them in the database,
 * and mails the ones not yet sent. This happens only while the stored SMTP configuration exists
 * and is enabled. Events are marked as sent only after Mail.Send reports success, so failed
 * mailings remain pending for a later run. RunTask catches and logs every exception instead of
 * passing it to its caller.
 */
using LanguageExt.UnsafeValueAccess;
using log4net;
using ZaldaLor.Synchronizer.Services;
using ZaldaLor.Synchronizer.Tfs4jira2.Models;
using ZaldaLor.Synchronizer.Tfs4jira2.Repositories;
using ZaldaLor.Synchronizer.Tfs4jira2.Services.MailNotifications;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ZaldaLor.Synchronizer.Tfs4jira2.Services
{
	public class MailNotificationService
	{
		private static readonly ILog Log = LogManager.GetLogger(typeof(MailNotificationService));

		private readonly LoggingEventsBuffer loggingEventsBuffer;
		private readonly LoggingEventRepository loggingEventRepository;
		private readonly SmtpConfigurationRepository smtpConfigurationRepository;
		private readonly IConfigService configService;

		public MailNotificationService(LoggingEventsBuffer loggingEventsBuffer, LoggingEventRepository loggingEventRepository,
			SmtpConfigurationRepository smtpConfigurationRepository, IConfigService configService)
		{
			this.loggingEventsBuffer = loggingEventsBuffer;
			this.loggingEventRepository = loggingEventRepository;
			this.smtpConfigurationRepository = smtpConfigurationRepository;
			this.configService = configService;
		}

		public void RunTask()
		{
			Log.Debug("Mail notification service task started");
			try
			{
				var smtpConfiguration = smtpConfigurationRepository.Get();
				var events = loggingEventsBuffer.GetLoggingEvents();
				if (IsMailConfigurationEnabled(smtpConfiguration))
				{
					SaveLoggingEventsInDb(events);
					// ValueUnsafe is reached only after IsMailConfigurationEnabled returned true,
					// which requires the option to hold a configuration.
					SendEventsFromDbByMail(smtpConfiguration.ValueUnsafe());
				}
				else
				{
					Log.Debug("Mail notifications not enabled");
				}
			}
			catch (Exception e)
			{
				Log.Error("There was an error in MailNotificationsService: " + e.Message, e);
			}
			Log.Debug("Mail notification service task finished");
		}

		private bool IsMailConfigurationEnabled(LanguageExt.Option<Domain.Entity.SmtpConfiguration> smtpConfiguration)
		{
			return smtpConfiguration.Match(configuration => configuration.IsEnabled, () => false);
		}

		private void SaveLoggingEventsInDb(IEnumerable<LoggingEventsBunch> loggingEventsBunches)
		{
			// The setting is read as hours, with 0 when absent. Example: 24 gives a one-day
			// interval handed to MergeAndSaveEvents.
			var resendIdenticalErrorNotificationByMailAfterTimeInterval = TimeSpan.FromHours(configService.Get("ResendIdenticalErrorNotificationByMailAfterTimeInterval", 0));
			var compactedLoggingEventsBunches = CompactEventsBunches(loggingEventsBunches);
			Log.Debug($"Found {compactedLoggingEventsBunches.Count} unique loggingEventsBunches");
			if (compactedLoggingEventsBunches.Any())
			{
				loggingEventRepository.MergeAndSaveEvents(compactedLoggingEventsBunches, resendIdenticalErrorNotificationByMailAfterTimeInterval);
			}
		}

		/// <summary>
		/// Groups bunches in arrival order. Each candidate merges into the first kept bunch it is
		/// similar to; otherwise it becomes a new group. Example: A, B, A2 with A2 similar to A
		/// gives [A merged with A2, B]. Kept bunches are the input objects themselves, so MergeWith
		/// acts on them directly.
		/// </summary>
		private IList<LoggingEventsBunch> CompactEventsBunches(IEnumerable<LoggingEventsBunch> loggingEventsBunchList)
		{
			IList<LoggingEventsBunch> compactedBunches = new List<LoggingEventsBunch>();

			foreach (var candidateEventsBunch in loggingEventsBunchList)
			{
				var similarExistingBunch = compactedBunches.FirstOrDefault(existingBunch => existingBunch.IsSimilarTo(candidateEventsBunch));
				if (similarExistingBunch != null)
				{
					similarExistingBunch.MergeWith(candidateEventsBunch);
				}
				else
				{
					compactedBunches.Add(candidateEventsBunch);
				}
			}
			return compactedBunches;
		}

		private void SendEventsFromDbByMail(Domain.Entity.SmtpConfiguration smtpConfiguration)
		{
			var notSentEvents = loggingEventRepository.GetNotYetSentLoggingEvents();
			// With nothing pending, no Mail object is built and no message goes out.
			if (!notSentEvents.Any())
				return;

			var mail = new Mail(smtpConfiguration);
			var notificationSend = mail.Send(notSentEvents);
			if (notificationSend)
			{
				loggingEventRepository.MarkLoggingEventsAsSent(notSentEvents);
			}
		}
	}
}
