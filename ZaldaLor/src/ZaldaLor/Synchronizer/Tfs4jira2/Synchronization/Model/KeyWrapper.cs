using Newtonsoft.Json;

namespace ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Model
{
    /// <summary>
    /// Writes a key as {"key": ...}, the form Jira expects for a reference such as a next-gen
    /// parent.
    /// </summary>
    public class KeyWrapper<T>
    {
        [JsonProperty("key")]
        public T Key { get; }

        public KeyWrapper(T key)
        {
            Key = key;
        }
    }
}
