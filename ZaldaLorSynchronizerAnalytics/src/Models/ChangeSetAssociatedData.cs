/*
 * Immutable pair of an item id and its project id, attached to change-set events and serialized as
 * azure_item_id and azure_item_project_id.
 */
using System;
using Newtonsoft.Json;

namespace ZaldaLor.Synchronizer.Analytics.Models
{
    [Serializable]
    public class ChangeSetAssociatedData
    {
        public ChangeSetAssociatedData(int azureItemId, Guid azureItemProjectId)
        {
            AzureItemId = azureItemId;
            AzureItemProjectId = azureItemProjectId;
        }

        [JsonProperty("azure_item_id")]
        public int AzureItemId { get; }

        [JsonProperty("azure_item_project_id")]
        public Guid AzureItemProjectId { get; }
    }
}
