/*
 * Declares an asynchronous test of a query of a given FilterQueryType for a profile, run through a
 * supplied ITfsConnector.
 */
using Newtonsoft.Json;
using ZaldaLor.Synchronizer.Connectors.Tfs;
using ZaldaLor.Synchronizer.Domain.Entity;
using ZaldaLor.Synchronizer.Models;
using System.Threading.Tasks;

namespace ZaldaLor.Synchronizer.Services
{
    public interface IFilterQueryTestService
    {
        Task<TestQueryResult> TestFilterQuery(SyncProfile syncProfile, string query, FilterQueryType type, ITfsConnector connector);
    }
}
