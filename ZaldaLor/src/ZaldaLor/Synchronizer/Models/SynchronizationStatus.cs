/*
 * Small models used around synchronization: a sprint read from JSON, a license status, holders
 * that pair a sync profile with a license, an error text or an error count, and a server time
 * parsed from JSON. License carries the logic. Both of its constructors route failures through
 * SetError, which supplies a default message and marks the license invalid, and GetLicenseStatus
 * maps the resulting state to a short status key.
 */
using System;
using System.ComponentModel.DataAnnotations;
using LanguageExt;
using Newtonsoft.Json.Linq;
using ZaldaLor.Synchronizer.Domain.Entity;
using ZaldaLor.Synchronizer.Domain;

namespace ZaldaLor.Synchronizer.Models
{
   public class JiraGreenHopperSprint
   {
      public int Id;
      public string BoardName;
      public string Name;
      private readonly string state;
      
      public JiraGreenHopperSprint(int id, string name, string state)
      {
         Id = id;
         Name = name;
         this.state = state;
      }

      /// <summary>
      /// Expects id, name and state properties, and a missing one leads to an exception. BoardName
      /// is not read here and stays null.
      /// </summary>
      public static JiraGreenHopperSprint FromJToken(Newtonsoft.Json.Linq.JToken jToken)
      {
         return new JiraGreenHopperSprint(jToken["id"].Value<int>(), jToken["name"].Value<string>(), jToken["state"].Value<string>());
      }

      public bool IsClosed()
      {
         // The comparison ignores case, so "Closed" also counts. Any other state, including null,
         // is not closed.
         return "closed".Equals(state, StringComparison.OrdinalIgnoreCase);
      }
   }
   
   /// <summary>
   /// Tests if a given license is valid and determines its status.
   /// </summary>
   public class License
   {
      public string ErrorMessage { get; set; }
      
      public LicenseError Error { get; set; }
      
      /// <summary>
      /// Gets or sets a value indicating whether a given license is valid.
      /// </summary>
      public bool IsLicenseValid { get; set; }

      /// <summary>
      /// Gets or sets a value indicating whether a given license is a evaluation license.
      /// </summary>
      public bool IsEvaluation { get; set; }
      
      public DateTime LastFetchTime { get; set; }
      
      public string LicenseId { get;  }
      
      private string GetDefaultErrorMessage(LicenseError error)
      {
         switch (error)
         {
            case LicenseError.NotFound:
               return "TFS4JIRA add-on was not found in your Jira. Please install TFS4JIRA add-on in your Jira instance";
            case LicenseError.Invalid:
               return "Your license is not valid or you have obsolete version of plug-in in your Jira.";
            default:
               return "Unkonwn error occured during fetching license";
         }
      }
      
      /// <summary>
      /// A valid license keeps NoError. An invalid one gets Invalid with its default message,
      /// because the empty message passed to SetError falls back to it.
      /// </summary>
      public License(bool isLicenseValid, bool isEvaluation, string licenseId)
      {
         Error = LicenseError.NoError;
         IsLicenseValid = isLicenseValid;
         IsEvaluation = isEvaluation;
         LastFetchTime = DateTime.Now;
         LicenseId = licenseId;
         
         if (!IsLicenseValid)
         {
            SetError(LicenseError.Invalid, "");
         }
      }
      
      /// <summary>
      /// For any error other than NoError, IsLicenseValid ends false. IsEvaluation and LicenseId
      /// keep their defaults.
      /// </summary>
      public License(LicenseError occurredError, string errorMessage = "")
      {
         SetError(occurredError, errorMessage);
         LastFetchTime = DateTime.Now;
      }

      private void SetError(LicenseError occurredError, string errorMessage)
      {
         Error = occurredError;
         // A null or empty message is replaced by the default for the error, e.g. NotFound with ""
         // gets the not-found text.
         ErrorMessage = (!string.IsNullOrEmpty(errorMessage))
            ? errorMessage
            : GetDefaultErrorMessage(Error);
         if (Error != LicenseError.NoError)
         {
            IsLicenseValid = false;
         }
      }

      /// <summary>
      /// Checks run in priority order: NotFound and AddOnTooOld come first, then any invalid state,
      /// then evaluation before paid. E.g. a valid evaluation license returns "eval", not "paid".
      /// </summary>
      public string GetLicenseStatus()
      {
         if (Error == LicenseError.NotFound)
         {
            return "not_found";
         }
         if (Error == LicenseError.AddOnTooOld)
         {
            return "too_old";
         }
         if (!IsLicenseValid || Error == LicenseError.Invalid)
         {
            return "invalid";
         }
         if (IsEvaluation)
         {
            return "eval";
         }
         if (IsLicenseValid)
         {
            return "paid";
         }
         return "unknown";
      }
   }

   public class InitialSyncModel
   {
      public SyncProfile Profile { get; set; }

      public License License;

      public InitialSyncModel() {}

      public InitialSyncModel(SyncProfile profile, License license)
      {
         Profile = profile;
         License = license;
      }
   }

   public class JiraServerInfo
   {
      public DateTimeOffset ServerTime { get; private set; }

      public static JiraServerInfo FromJson(string json)
      {
         var jsonStr = new System.IO.StringReader(json);
         // Date parsing is turned off so serverTime stays the raw string, rather than being turned
         // into a DateTime, and ParseExact sees the exact text including its offset.
         var body = new Newtonsoft.Json.JsonTextReader(jsonStr) { DateParseHandling = Newtonsoft.Json.DateParseHandling.None };
         var jBody = Newtonsoft.Json.Linq.JObject.Load(body);

         var serverTimeStr = jBody["serverTime"].Value<string>();
         // Fixed format with milliseconds and a numeric offset, read with the invariant culture.
         // Text that does not match throws FormatException.
         const string jiraDateFormat = "yyyy-MM-ddTHH:mm:ss.fffzzz";
         return new JiraServerInfo { ServerTime = DateTimeOffset.ParseExact(serverTimeStr, jiraDateFormat, System.Globalization.CultureInfo.InvariantCulture) };
      }
   }

   public class SyncErrorModel
   {
      /// <summary>
      /// Each constructor fills only its own property. Built from a profile, Error stays null;
      /// built from an error text, Profile stays null.
      /// </summary>
      public SyncErrorModel(SyncProfile profile)
      {
         Profile = profile;
      }

      public SyncErrorModel(string error)
      {
         Error = error;
      }

      public string Error { get; private set; }
      public SyncProfile Profile { get; private set; }
   }

   public class SyncProfileErrorModel
   {
      public SyncProfileErrorModel()
      {}

      public SyncProfileErrorModel(string error)
      {
         Error = error;
      }

      /// <summary>
      /// Sets the profile and the count together. The other two constructors leave ErrorCount at
      /// zero.
      /// </summary>
      public SyncProfileErrorModel(SyncProfile profile, int errorCount)
      {
         Profile = profile;
         ErrorCount = errorCount;
      }

      public string Error { get; private set; }
      public SyncProfile Profile { get; set; }
      public int ErrorCount { get; private set; }
   }
}
