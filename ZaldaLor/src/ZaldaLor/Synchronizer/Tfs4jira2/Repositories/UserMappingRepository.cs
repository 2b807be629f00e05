/*
 * Reads and writes user mappings stored under a user mappings configuration through Entity
 * Framework. Every public method opens its own context from DbContextProvider and disposes it
 * before returning. As a result, returned entities are no longer tracked and nothing is shared
 * between calls. Lookups all go through GetMappingsForConfig, which limits rows to one
 * configuration. Save chooses between update and insert by the mapping's id and copies field
 * values onto a tracked entity before saving.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Entity;
using System.Data.Entity.Core;
using System.Linq;
using LanguageExt;
using ZaldaLor.Synchronizer.Db;
using ZaldaLor.Synchronizer.Domain;
using ZaldaLor.Synchronizer.Domain.Entity;

namespace ZaldaLor.Synchronizer.Tfs4jira2.Repositories
{
    public class UserMappingRepository : IUserMappingRepository
    {
        /// <summary>
        /// Materialized with ToList inside the using block, because the context is disposed once
        /// the method returns.
        /// </summary>
        public virtual IList<UserMapping> GetAll(int userMappingsConfigurationId)
        {
            
            using (var dbContext = DbContextProvider.GetContext())
            {
                return GetMappingsForConfig(userMappingsConfigurationId, dbContext).ToList();
            }
        }

        public bool HasAnyMapping(int userMappingsConfigurationId)
        {
            using (var dbContext = DbContextProvider.GetContext())
            {
                // Any becomes an existence query, so no rows are loaded.
                return GetMappingsForConfig(userMappingsConfigurationId, dbContext).Any();
            }
        }
        
        /// <summary>
        /// Null is rejected up front. An unmatched account id or an unknown configuration yields
        /// None, because the null from FirstOrDefault converts to an empty Option. The comparison
        /// runs inside the database query.
        /// </summary>
        public virtual Option<UserMapping> GetByJiraAccountId(int userMappingsConfigurationId, string jiraAccountId)
        {
            if (jiraAccountId == null)
            {
                throw new ArgumentException("jiraAccountId argument cannot be null");
            }
            
            using (var dbContext = DbContextProvider.GetContext())
            {
                return GetMappingsForConfig(userMappingsConfigurationId, dbContext)
                    .FirstOrDefault(userMapping => string.Equals(userMapping.JiraAccountId, jiraAccountId));
            }
        }
        
        /// <summary>
        /// Same contract as GetByJiraAccountId but matching the Jira username. When several rows
        /// match, the one the database returns first wins.
        /// </summary>
        public virtual Option<UserMapping> GetByJiraUsername(int userMappingsConfigurationId, string jiraUsername)
        {
            if (jiraUsername == null)
            {
                throw new ArgumentException("jiraUsername argument cannot be null");
            }
            
            using (var dbContext = DbContextProvider.GetContext())
            {
                return GetMappingsForConfig(userMappingsConfigurationId, dbContext)
                    .FirstOrDefault(userMapping => string.Equals(userMapping.JiraUsername, jiraUsername));
            }
        }

        /// <summary>
        /// Same contract again, matching the stored TFS display name.
        /// </summary>
        public virtual Option<UserMapping> GetByTfsDisplayName(int userMappingsConfigurationId, string tfsDisplayName)
        {
            if (tfsDisplayName == null)
            {
                throw new ArgumentException("tfsDisplayName argument cannot be null");
            }
            
            using (var dbContext = DbContextProvider.GetContext())
            {
                return GetMappingsForConfig(userMappingsConfigurationId, dbContext)
                    .FirstOrDefault(userMapping => string.Equals(userMapping.TfsUserDisplayName, tfsDisplayName));
            }
        }

        /// <summary>
        /// The configuration must exist before anything is written, or ObjectNotFoundException is
        /// thrown. An id of 0 means a new mapping, and any other id must already be stored.
        /// </summary>
        public UserMapping Save(int userMappingsConfigurationId, UserMapping userMapping)
        {
            using (var dbContext = DbContextProvider.GetContext())
            {
                var mappingConfiguration = dbContext.UserMappingsConfigurations
                                                    .FirstOrDefault(configuration => configuration.Id == userMappingsConfigurationId);

                if (mappingConfiguration == null)
                {
                    throw new ObjectNotFoundException(
                        string.Format("Could not find userMappingsConfiguration with id: {0}",
                        userMappingsConfigurationId)
                    );
                }
                
                if (userMapping.Id != 0)
                {
                    return UpdateExistingMapping(mappingConfiguration, userMapping, dbContext);
                }
                
                return CreateNewMapping(mappingConfiguration, userMapping, dbContext);
            }
        }

        public bool Delete(int userMappingId)
        {
            using (var dbContext = DbContextProvider.GetContext())
            {
                // An unknown id returns false instead of throwing.
                var userMapping = dbContext.UserMappings.Find(userMappingId);
                if (userMapping == null)
                {
                    return false;
                }
                
                dbContext.UserMappings.Remove(userMapping);
                dbContext.SaveChanges();

                return true;
            }
        }

        private UserMapping UpdateExistingMapping(
            UserMappingsConfiguration userMappingsConfiguration,
            UserMapping userMapping, 
            SynchronizerDbContext dbContext
        ) {
            // Looked up by id alone rather than within the configuration. The reassignment below
            // can therefore move an existing mapping to the given configuration.
            var dbStoredMapping = dbContext.UserMappings.FirstOrDefault(mapping => mapping.Id == userMapping.Id);

            if (dbStoredMapping == null)
            {
                throw new ObjectNotFoundException(
                    String.Format(
                        "Could not update UserMapping because mapping with id {0} does not exist in database.",
                        userMapping.Id
                    )
                );
            }

            // Values are copied onto the tracked row; the argument itself is not attached to this
            // context.
            dbStoredMapping.UpdateFromOtherMapping(userMapping);
            dbStoredMapping.UserMappingsConfiguration = userMappingsConfiguration;

            dbContext.SaveChanges();

            return dbStoredMapping;
        }

        private UserMapping CreateNewMapping(
            UserMappingsConfiguration userMappingsConfiguration,
            UserMapping userMapping,
            SynchronizerDbContext dbContext
        )
        {
            // A blank entity is added and then filled, so the context tracks this new row rather
            // than the argument.
            var userMappingToSave = dbContext.UserMappings.Add(new UserMapping());

            userMappingToSave.UpdateFromOtherMapping(userMapping);
            userMappingToSave.UserMappingsConfiguration = userMappingsConfiguration;

            dbContext.SaveChanges();
            return userMappingToSave;
        }

        /// <summary>
        /// Returns a deferred query bound to the caller's context, so it must be enumerated before
        /// that context is disposed.
        /// </summary>
        private IQueryable<UserMapping> GetMappingsForConfig(int userMappingsConfigurationId, SynchronizerDbContext dbContext)
        {
            return dbContext.UserMappings
                .Where(mapping => mapping.UserMappingsConfiguration.Id == userMappingsConfigurationId);
        }
    }
}
