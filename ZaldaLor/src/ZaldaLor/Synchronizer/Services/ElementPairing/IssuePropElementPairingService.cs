/*
 * Stores and reads a list of Jira/TFS id pairs as one named property on a Jira issue, using the
 * issue-properties service for every HTTP call. The property name is fixed per instance, so
 * several kinds of pairing can sit side by side on the same issue. SavePairing writes the whole
 * list at once. GetPairing reads it back into new TPair objects, converting each id to its generic
 * type. DeletePairing removes the property, and CheckIfPairingPropertyExists looks for the name
 * among the issue's property keys. Save and Get log failures instead of throwing, while Delete and
 * the existence check let errors reach the caller.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using log4net;
using Newtonsoft.Json.Linq;
using ZaldaLor.Synchronizer.Connectors.Generic.Models;
using ZaldaLor.Synchronizer.Domain;
using ZaldaLor.Synchronizer.Services.Jira;
using ZaldaLor.Synchronizer.Utils;

namespace ZaldaLor.Synchronizer.Services.ElementPairing
{
    public class IssuePropElementPairingService<TPair, TJiraIdType, TTfsIdType> : IPairingService<TPair, TJiraIdType,
            TTfsIdType>
        where TPair : IPair<TJiraIdType, TTfsIdType>, new()
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(IssuePropElementPairingService<TPair,
            TJiraIdType, TTfsIdType>));

        private readonly string propertyName;
        private readonly IIssuePropertiesService jiraPropertiesService;

        public IssuePropElementPairingService(IIssuePropertiesService jiraPropertiesService,
            string propertyName)
        {
            this.jiraPropertiesService = jiraPropertiesService
                                         ?? throw new ArgumentNullException(nameof(jiraPropertiesService));

            this.propertyName = propertyName ?? throw new ArgumentNullException(nameof(propertyName));
        }

        public async Task SavePairing(string issueKey, IEnumerable<TPair> pairs, SynchronizationProfile syncProfile,
            CancellationToken cancellationToken)
        {
            // Null or empty input sends nothing, so whatever is already stored under this property
            // name stays as it is.
            if (pairs == null || !pairs.Any())
            {
                Log.Debug(
                    $"Saving {typeof(TPair).Name} to Jira issue property. List of {typeof(TPair).Name} instances for issue {issueKey} is empty");
                return;
            }

            try
            {
                // The whole list goes out as the property payload in a single request.
                await jiraPropertiesService
                    .SaveProperty(issueKey, pairs, propertyName, syncProfile, cancellationToken)
                    .ConfigureAwait(false);

                Log.Debug($"{typeof(TPair).Name} pairs added for issue {issueKey}");
            }
            catch (Exception ex)
            {
                Log.Warn(
                    $"Failed to save instance of {typeof(TPair).Name} in Jira issue '{issueKey}' properties. Please check if tfs4jira user has the 'Edit issues' permission.",
                    ex);
            }
        }

        public async Task<IEnumerable<TPair>> GetPairing(string issueKey, SynchronizationProfile syncProfile,
            CancellationToken cancellationToken)
        {
            var pairs = new List<TPair>();

            try
            {
                // Only a JSON array under "value" is read; any other shape leaves the result
                // empty.
                if ((await jiraPropertiesService.GetProperty(issueKey, propertyName, syncProfile, cancellationToken))
                    ["value"] is JArray pairsArr)
                {
                    for (var i = 0; i < pairsArr.Count; ++i)
                    {
                        // For an element {"Key":"10001","Value":"42"}, "10001" becomes the Jira id
                        // and "42" the TFS id, each then converted by TConverter to TJiraIdType
                        // and TTfsIdType.
                        var keyLegacy = GetLegacyValue(pairsArr[i], "IssueFieldId", "Key");
                        var valueLegacy = GetLegacyValue(pairsArr[i], "WorkItemFieldId", "Value");

                        TPair pair = new TPair();
                        pair.IssueFieldId = TConverter.ChangeType<TJiraIdType>(keyLegacy);
                        pair.WorkItemFieldId = TConverter.ChangeType<TTfsIdType>(valueLegacy);

                        pairs.Add(pair);
                    }
                }
            }
            catch (HttpRequestException)
            {
                // An HttpRequestException from the read is treated as the property not existing
                // yet. The loop never ran, so pairs is empty and SavePairing takes its empty-list
                // branch.
                Log.Debug($"Instances of {typeof(TPair).Name} do not exist for issue {issueKey}");
                await SavePairing(issueKey, pairs, syncProfile, cancellationToken);
            }
            catch (Exception ex)
            {
                // Any other failure is logged, and the pairs built before it are still returned.
                Log.Debug($"Cannot parse values of {typeof(TPair).Name} instances from issue {issueKey}", ex);
            }

            return pairs;
        }

        public async Task DeletePairing(string issueKey, SynchronizationProfile syncProfile,
            CancellationToken cancellationToken)
        {
            Log.Debug($"Attempt to delete instances of {typeof(TPair).Name} from issue {issueKey}");
            await jiraPropertiesService.DeleteProperty(issueKey, propertyName, syncProfile, cancellationToken);
            Log.Debug($"{typeof(TPair).Name} instances removed from issue {issueKey}");
        }

        public async Task<bool> CheckIfPairingPropertyExists(string issueKey, SynchronizationProfile syncProfile,
            CancellationToken cancellationToken)
        {
            // A null response becomes an InvalidDataException; errors raised by the request itself
            // propagate.
            var properties = await jiraPropertiesService.GetAllProperties(issueKey, syncProfile, cancellationToken)
                                 ?? throw new InvalidDataException(
                                     "Unable to fetch the Jira details. Most likely the Synchronization may have been disabled or paused.");
            // Where is lazy, so the key comparison runs only when Any is called below; a response
            // without "keys" leaves this null.
            var myPropertyValue =
                properties["keys"]?.Children()
                    .Where(key => key["key"].Value<string>() == propertyName);

            if (myPropertyValue == null)
            {
                throw new InvalidDataException("Invalid response from Jira API. Missing the 'key' property.");
            }

            return myPropertyValue.Any();
        }

        private string GetLegacyValue(JToken jToken, string newValueKey, string legacyValueKey)
        {
            // The legacy name is checked first, so an element that carries both forms yields the
            // legacy value.
            var valueLegacyToken = jToken[legacyValueKey];
            if (valueLegacyToken == null)
            {
                valueLegacyToken = jToken[newValueKey];
            }

            return valueLegacyToken.Value<string>();
        }
    }
}
