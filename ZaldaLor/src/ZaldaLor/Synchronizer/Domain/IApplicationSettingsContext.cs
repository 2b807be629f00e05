/*
 * A synchronizer data context that adds an ApplicationSettings set and inherits SaveChanges and
 * Dispose.
 */
using System.Data.Entity;
using ZaldaLor.Synchronizer.Domain.Entity;

namespace ZaldaLor.Synchronizer.Domain
{
    public interface IApplicationSettingsContext : ISynchronizerContext
	{
        IDbSet<ApplicationSetting> ApplicationSettings { get; set; }
	}
}
