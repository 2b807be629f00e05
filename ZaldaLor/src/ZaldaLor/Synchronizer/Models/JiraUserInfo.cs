/*
 * Reads a Jira user JSON object into an immutable record of optional fields. The factory parses
 * text into a JObject and pulls each known property. A missing or null property becomes None
 * through the implicit conversion from a null string to Option. The time zone id is looked up in
 * the TZDB provider. An absent or empty id gives None, while an id the provider does not know
 * raises an exception instead of being skipped.
 */
using System;
using LanguageExt;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NodaTime;
using NodaTime.TimeZones;

namespace ZaldaLor.Synchronizer.Models
{
   public class JiraUserInfo
   {
      public readonly Option<string> UserName;
      public readonly Option<string> AccountId;
      public readonly Option<string> DisplayName;
      public readonly Option<string> Email;
      public readonly Option<string> AccountType;
      public readonly Option<DateTimeZone> TimeZone;

      public JiraUserInfo(Option<string> userName, Option<string> accountId, Option<string> displayName, Option<string> email, Option<string> accountType, Option<DateTimeZone> timeZone)
      {
         UserName = userName;
         AccountId = accountId;
         DisplayName = displayName;
         Email = email;
         TimeZone = timeZone;
         AccountType = accountType;
      }
   }

   public class JiraUserInfoFactory
   {
      /// <summary>
      /// JObject.Parse throws if the text is not valid JSON or is not an object.
      /// </summary>
      public static JiraUserInfo FromJsonString(string json)
      {
         var jiraUserJObject = JObject.Parse(json);
         return FromJObject(jiraUserJObject);
      }

      public static JiraUserInfo FromJObject(JObject jiraUserJObject)
      {
         if (jiraUserJObject == null)
         {
            throw new ArgumentNullException("jiraUserJObject argument cannot be null");
         }

         return new JiraUserInfo(
            userName: jiraUserJObject["name"]?.Value<string>(),
            accountId: jiraUserJObject["accountId"]?.Value<string>(),
            displayName: jiraUserJObject["displayName"]?.Value<string>(),
            email: jiraUserJObject["emailAddress"]?.Value<string>(),
            accountType: jiraUserJObject["accountType"]?.Value<string>(),
            timeZone: GetTimeZone(jiraUserJObject)
         );
      }

      private static Option<DateTimeZone> GetTimeZone(JObject jiraUserJObject)
      {
         var timeZoneId = jiraUserJObject["timeZone"]?.Value<string>();
         if(string.IsNullOrEmpty(timeZoneId))
         {
            return Option<DateTimeZone>.None;
         }
         // GetZoneOrNull returns null for an unknown id rather than throwing. The check below
         // turns that null into a DateTimeZoneNotFoundException that names the id.
         var timeZone = DateTimeZoneProviders.Tzdb.GetZoneOrNull(timeZoneId);
         if(timeZone == null)
         {
            throw new DateTimeZoneNotFoundException("Unknown time zone: '"+ timeZoneId +"'");
         }
         return timeZone;
      }
   }
}
