/*
 * Declares the RestAzurePerformanceClientsFactory class, which has no members.
 */
namespace ZaldaLor.Synchronizer.Connectors.Tfs.Rest
{
    public class RestAzurePerformanceClientsFactory
    {
    }
}
