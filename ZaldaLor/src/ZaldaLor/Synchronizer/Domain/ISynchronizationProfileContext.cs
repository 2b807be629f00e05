/*
 * A data context for synchronization profiles, with settable DbSets for profiles, field mappings,
 * value mappings, synchronization errors and synchronizations. Changes are saved through the
 * inherited SaveChanges.
 */
using System.Data.Entity;
using ZaldaLor.Synchronizer.Domain.Entity;

namespace ZaldaLor.Synchronizer.Domain
{
	public interface ISynchronizationProfileContext : ISynchronizerContext
	{
        DbSet<SyncProfile> Profiles
        {
            get;
            set;
	    }

	    DbSet<FieldMapping> FieldMappings
	    {
		    get;
		    set;
	    }

	    DbSet<ValueMapping> ValueMappings
	    {
		    get;
		    set;
	    }

	    DbSet<SynchronizationError> SynchronizationErrors
	    {
		    get;
		    set;
	    }

        DbSet<Synchronization> Synchronizations
        {
            get;
            set;
        }
    }
}
