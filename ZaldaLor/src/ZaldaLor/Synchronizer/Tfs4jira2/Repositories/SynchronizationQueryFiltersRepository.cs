/*
 * Loads and saves synchronization query filters by their Guid id. Save checks whether the id
 * already exists. If it does, it copies the incoming values onto the tracked row. If not, it adds
 * the incoming instance as a new row.
 */
using System;
using System.Data.Entity.Core;
using System.Data.Entity.Migrations;
using ZaldaLor.Synchronizer.Db;
using ZaldaLor.Synchronizer.Domain;
using ZaldaLor.Synchronizer.Domain.Entity;

namespace ZaldaLor.Synchronizer.Tfs4jira2.Repositories
{
    public class SynchronizationQueryFiltersRepository
    {
        public SynchronizationQueryFilter GetById(Guid synchronizationQueryFiltersId)
        {
            using var context = DbContextProvider.GetContext();
            return context.SynchronizationQueryFilters.Find(synchronizationQueryFiltersId);
        }

        public virtual SynchronizationQueryFilter Save(SynchronizationQueryFilter synchronizationQueryFilter)
        {
            using var dbContext = DbContextProvider.GetContext();

            // GetById opens its own short-lived context, so this existence check is separate from
            // dbContext. The row is loaded again below.
            if (GetById(synchronizationQueryFilter.Id) != null)
            {
                return UpdateExistingFilter(synchronizationQueryFilter, dbContext);
            }

            return CreateNewFilter(synchronizationQueryFilter, dbContext);
        }

        private SynchronizationQueryFilter CreateNewFilter(SynchronizationQueryFilter synchronizationQueryFilter, SynchronizerDbContext dbContext)
        {
            var entry = dbContext.SynchronizationQueryFilters.Add(synchronizationQueryFilter);
            dbContext.SaveChanges();
            // Add returns the entity that was passed in, now tracked, so the caller gets its own
            // instance back after the save.
            return entry;
        }

        private SynchronizationQueryFilter UpdateExistingFilter(SynchronizationQueryFilter synchronizationQueryFilter, SynchronizerDbContext dbContext)
        {
            var existingFilter = dbContext.SynchronizationQueryFilters.Find(synchronizationQueryFilter.Id);
            if (existingFilter == null)
            {
                // This is reached only if the row disappears between the existence check in Save
                // and this Find.
                throw new ObjectNotFoundException($"Could not update SynchronizationQueryFilter because filter with id {synchronizationQueryFilter.Id} does not exist in database.");
            }

            existingFilter.UpdateWithOtherFilter(synchronizationQueryFilter);

            dbContext.SaveChanges();
            return existingFilter;
        }
    }
}
