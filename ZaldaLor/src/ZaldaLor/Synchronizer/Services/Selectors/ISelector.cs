/*
 * Declares the single-method selector abstraction: Select returns one value of type T. The out
 * variance lets a selector of a derived type stand in where a selector of its base type is
 * expected.
 */
using log4net;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ZaldaLor.Synchronizer.Domain.Entity;
using ZaldaLor.Synchronizer.Exceptions;
using ZaldaLor.Synchronizer.Models;
using ZaldaLor.Synchronizer.Services.Jira;
using ZaldaLor.Synchronizer.Tfs4jira2.Models.Jira;
using ZaldaLor.Synchronizer.Tfs4jira2.Repositories;
using ZaldaLor.Synchronizer.Utils;
using ZaldaLor.Synchronizer.Utils.Jira;
using SynchronizationProfile = ZaldaLor.Synchronizer.Domain.SynchronizationProfile;

namespace ZaldaLor.Synchronizer.Services.Selectors
{
    public interface ISelector<out T>
    {
        T Select();
    }
}
