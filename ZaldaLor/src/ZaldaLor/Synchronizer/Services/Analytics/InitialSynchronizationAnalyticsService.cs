/*
 * Reports the lifecycle of an initial synchronization to an analytics client under the category
 * "synchronization". Start and error each send one event. Every stop variant (by user, invalid
 * license, errors limit, success, evaluation limit) sends an event carrying the issue count, then
 * a timing event carrying the duration, and both use the same reason text. Messages are built as
 * "prefix : text", and the direction label comes from the enum, with any unlisted value reported
 * as Unknown.
 */
using System;
using ZaldaLor.Synchronizer.Client;
using ZaldaLor.Synchronizer.Domain.Entity;

namespace ZaldaLor.Synchronizer.Services.Analytics
{
   public class InitialSynchronizationAnalyticsService : IInitialSynchronizationAnalyticsService
   {
      private const string MessagePrefixStopped = "Initial synchronization stopped";
      private const string MessageStarted = "Initial synchronization started";
      private const string MessageDirection = "initial synchronization direction";
      private const string MessageReasonByUser = "by user";
      private const string MessageReasonInvalidLicense = "invalid license";
      private const string MessageReasonErrorsLimitReached = "errors limit reached";
      private const string MessageReasonSuccess = "successful";
      private const string MessageReasonEvaluationLicenseLimit = "evaluation license limit";
      
      private readonly IGoogleAnalyticsClient analyticsClient;

      /// <summary>
      /// The client is required, so a null client fails at construction rather than at the first
      /// send.
      /// </summary>
      public InitialSynchronizationAnalyticsService( IGoogleAnalyticsClient analyticsClient )
      {
         this.analyticsClient = analyticsClient ?? throw new ArgumentNullException( nameof(analyticsClient) );
      }
      
      public void SendSynchronizationStartedEvent( SynchronizationDirection direction )
      {
         // The label reads e.g. "initial synchronization direction : TFS to Jira". The direction
         // text goes in the message slot and the constant goes in the prefix slot.
         analyticsClient.SendEvent("synchronization",
            MessageStarted,
            FormatMessage(FormatSyncDirection(direction), MessageDirection));
      }

      public void SendSynchronizationStoppedEvent(TimeSpan duration, SynchronizationDirection direction, int numOfIssues)
      {
         // The action becomes "Initial synchronization stopped : by user". The other stop methods
         // differ only in the reason constant.
         SendEvents(FormatMessage(MessageReasonByUser, MessagePrefixStopped), FormatMessage(FormatSyncDirection(direction), MessageDirection), duration, numOfIssues);
      }

      public void SendSynchronizationInvalidLicenseEvent(TimeSpan duration, SynchronizationDirection direction, int numOfIssues)
      {
         SendEvents(FormatMessage(MessageReasonInvalidLicense, MessagePrefixStopped), FormatMessage(FormatSyncDirection(direction), MessageDirection), duration, numOfIssues);
      }

      public void SendSynchronizationLimitReachedEvent(TimeSpan duration, SynchronizationDirection direction, int numOfIssues)
      {
         SendEvents(FormatMessage(MessageReasonErrorsLimitReached, MessagePrefixStopped), FormatMessage(FormatSyncDirection(direction), MessageDirection), duration, numOfIssues);
      }
      
      public void SendSynchronizationSuccessEvent(TimeSpan duration, SynchronizationDirection direction, int numOfIssues)
      {
         SendEvents(FormatMessage(MessageReasonSuccess, MessagePrefixStopped), FormatMessage(FormatSyncDirection(direction), MessageDirection), duration, numOfIssues);
      }

      public void SendSynchronizationEvaluationLicenseLimitEvent(TimeSpan duration, SynchronizationDirection direction, int numOfIssues)
      {
         SendEvents(FormatMessage(MessageReasonEvaluationLicenseLimit, MessagePrefixStopped), FormatMessage(FormatSyncDirection(direction), MessageDirection), duration, numOfIssues);
      }

      private void SendEvents(string message, string direction, TimeSpan duration, int numOfIssues)
      {
         // The counted event and the timing event share the same action text and direction label.
         // Only the first carries the issue count and only the second carries the duration.
         analyticsClient.SendEvent("synchronization", message, direction, numOfIssues);
         analyticsClient.SendTimingEvent("synchronization", message, duration, direction);
      }

      public void SendSynchronizationErrorEvent(Exception exception, SynchronizationDirection direction)
      {
         // The exception is reduced to an error type name, which becomes the event action, with no
         // count or timing.
         string errorType = AnalyticsSynchronizationErrorType.GetErrorTypeName(exception);
         SendErrorEvent(errorType, FormatMessage(FormatSyncDirection(direction), MessageDirection));
      }

      private void SendErrorEvent(string message, string direction)
      {
         analyticsClient.SendEvent("synchronization", message, direction);
      }

      /// <summary>
      /// The prefix defaults to the stopped text, so a one-argument call gives "Initial
      /// synchronization stopped : &lt;message&gt;".
      /// </summary>
      private static string FormatMessage(string message, string prefix = MessagePrefixStopped)
      {
         return $"{prefix} : {message}";
      }
      
      private static string FormatSyncDirection(SynchronizationDirection direction)
      {
         switch (direction)
         {
            case SynchronizationDirection.JiraToTfs:
               return "Jira to TFS";
            case SynchronizationDirection.TfsToJira:
               return "TFS to Jira";
            default:
               return "Unknown";
         }
      }
   }
}
