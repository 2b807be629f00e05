/*
 * Deletes a TFS item through the REST API, whatever kind of item it is. It picks an ordered list
 * of delete calls from the item's work item type and tries each call in turn until one finishes
 * without throwing. Test case and test plan types start with their own test-management API. Every
 * other type starts with the generic work item delete. All three calls are still tried as
 * fallbacks. A fresh connection is built from the profile's credentials for each deletion.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using log4net;
using Microsoft.TeamFoundation.TestManagement.WebApi;
using Microsoft.TeamFoundation.WorkItemTracking.WebApi;
using Microsoft.VisualStudio.Services.WebApi;
using ZaldaLor.Synchronizer.Domain;

namespace ZaldaLor.Synchronizer.Connectors.Tfs.Rest.Sinks
{
    public class TfsRestItemRemover
    {
        private readonly SynchronizationProfile synchronizationProfile;
        /// <summary>
        /// Order used for any type not found in ApiOrders: generic work item delete first, then the
        /// test case delete, then the test plan delete.
        /// </summary>
        private static readonly IList<Func<string, int, VssConnection, CancellationToken, Task>> DefaultOrder = 
            new List<Func<string, int, VssConnection, CancellationToken, Task>>()
            {
                DeleteWorkItem,
                DeleteTestCase,
                DeleteTestPlan
            };
        
        /// <summary>
        /// Per-type orders, keyed by work item type reference name. Each list still holds all three
        /// delete calls, so a type-specific call that fails still falls back to the others.
        /// </summary>
        private static readonly IDictionary<string, IList<Func<string, int, VssConnection, CancellationToken, Task>>> ApiOrders = 
            new Dictionary<string, IList<Func<string, int, VssConnection, CancellationToken, Task>>>()
            {
                {"Microsoft.VSTS.WorkItemTypes.TestCase", new List<Func<string, int, VssConnection, CancellationToken, Task>>
                    {
                        DeleteTestCase,
                        DeleteTestPlan,
                        DeleteWorkItem,
                    }
                },
                {"Microsoft.VSTS.WorkItemTypes.TestPlan", new List<Func<string, int, VssConnection, CancellationToken, Task>>
                    {
                        DeleteTestPlan,
                        DeleteTestCase,
                        DeleteWorkItem
                    }
                }
            };
        private readonly ITfsRestConnectionFactory tfsRestConnectionFactory;
        private static readonly ILog Log = LogManager.GetLogger(typeof(TfsRestItemRemover));

        public TfsRestItemRemover(SynchronizationProfile synchronizationProfile, ITfsRestConnectionFactory tfsRestConnectionFactory)
        {
            this.synchronizationProfile = synchronizationProfile ?? throw new ArgumentNullException("synchronizationProfile");
            this.tfsRestConnectionFactory = tfsRestConnectionFactory ?? throw new ArgumentNullException("tfsRestConnectionFactory");
        }

        /// <summary>
        /// The caller passes the type reference name so the right order can be chosen. The Info log
        /// line is written only if some delete call succeeded, because RemoveItemWithFallbacks
        /// throws otherwise.
        /// </summary>
        public async Task DeleteAsync(int itemId, string workItemTypeReferenceName, CancellationToken cancellationToken)
        {
            Log.Debug($"Deleting TFS work item #{itemId}");
            var vssConnection = tfsRestConnectionFactory.Create(synchronizationProfile.TfsCredentials);

            // The dictionary uses the default string comparer, so the lookup is an exact,
            // case-sensitive match. Any other name gets DefaultOrder, and a null name makes
            // TryGetValue throw ArgumentNullException.
            if (ApiOrders.TryGetValue(workItemTypeReferenceName, out var order))
            {
                await RemoveItemWithFallbacks(itemId,
                                              workItemTypeReferenceName,
                                              cancellationToken,
                                              order,
                                              vssConnection).ConfigureAwait(false);
            }
            else
            {
                await RemoveItemWithFallbacks(itemId,
                                              workItemTypeReferenceName,
                                              cancellationToken,
                                              DefaultOrder,
                                              vssConnection).ConfigureAwait(false);
            }
            Log.Info($"Deleted TFS work item #{itemId}");
        }

        /// <summary>
        /// Removes the item through the work item tracking client, using only the item id.
        /// </summary>
        private static Task DeleteWorkItem(string tfsProject, int itemId, VssConnection vssConnection, CancellationToken cancellationToken)
        {
            return vssConnection.GetClient<WorkItemTrackingHttpClient>().DeleteWorkItemAsync(itemId,
                                                                                                    userState: null,
                                                                                                    cancellationToken: cancellationToken);
        }

        /// <summary>
        /// Removes the item as a test case within the profile's TFS project.
        /// </summary>
        private static Task DeleteTestCase(string tfsProject, int itemId, VssConnection vssConnection, CancellationToken cancellationToken)
        {
            return vssConnection.GetClient<TestManagementHttpClient>()
                                .DeleteTestCaseAsync(tfsProject,
                                                     itemId,
                                                     userState: null,
                                                     cancellationToken);
        }

        /// <summary>
        /// Removes the item as a test plan within the profile's TFS project.
        /// </summary>
        private static Task DeleteTestPlan(string tfsProject, int itemId, VssConnection vssConnection, CancellationToken cancellationToken)
        {
            return vssConnection.GetClient<TestManagementHttpClient>().DeleteTestPlanAsync(tfsProject,
                                                                                           itemId,
                                                                                           userState: null,
                                                                                           cancellationToken);
        }

        /// <summary>
        /// Awaits each delegate in order and stops at the first one that completes. Every exception
        /// is logged at Debug level and swallowed before the next delegate is tried. For example, a
        /// TestCase item whose test case and test plan deletes both throw is still removed if
        /// DeleteWorkItem succeeds.
        /// </summary>
        private async Task RemoveItemWithFallbacks(int itemId, string workItemTypeReferenceName, CancellationToken cancellationToken, IEnumerable<Func<string, int, VssConnection, CancellationToken, Task>> apiOrder, VssConnection vssConnection)
        {
            bool removalSuccess = false;
            foreach (var method in apiOrder)
            {
                try
                {
                    await method(synchronizationProfile.TfsProject, itemId, vssConnection, cancellationToken).ConfigureAwait(false);
                    removalSuccess = true;
                    break;
                }
                catch (Exception exception)
                {
                    Log.Debug($"We had trouble removing item with API for item type: {workItemTypeReferenceName}. Will try another api",
                              exception);
                }
            }

            // Reached with removalSuccess false only when every delegate threw. The inner
            // exceptions appear only in the Debug log, not in the thrown exception.
            if (!removalSuccess)
            {
                throw new Exception($"Unable to remove the item of type {workItemTypeReferenceName}.");
            }
        }
    }
}
