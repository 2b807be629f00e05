/*
 * Creates, reads, updates and deletes user mappings configurations, and can create one linked to a
 * sync profile. Each public method opens and disposes its own context from DbContextProvider, so
 * returned entities are detached once the method ends. Save uses the id to choose between copying
 * values onto the stored row and inserting a new one. The private helpers save immediately and are
 * reused inside the profile-creation flow on the same context.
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
    public class UserMappingsConfigurationRepository
    {
        public IList<UserMappingsConfiguration> GetAll()
        {
            using (var dbContext = DbContextProvider.GetContext())
            {
                // Loaded fully with ToList before the context closes.
                return dbContext.UserMappingsConfigurations.ToList();
            }
        }
        
        /// <summary>
        /// Unlike Delete, a missing id throws ObjectNotFoundException instead of returning a flag.
        /// </summary>
        public UserMappingsConfiguration GetById(int userMappingsConfigurationId)
        {
            using (var dbContext = DbContextProvider.GetContext())
            {
                var mappingsConfiguration = dbContext.UserMappingsConfigurations.Find(userMappingsConfigurationId);

                if (mappingsConfiguration == null)
                {
                    throw new ObjectNotFoundException(
                        string.Format("Could not find UserMappingConfiguration with id {0}.", userMappingsConfigurationId)
                    );
                }
                
                return mappingsConfiguration;
            }
        }

        public virtual UserMappingsConfiguration Save(UserMappingsConfiguration userMappingsConfiguration)
        {
            using (var dbContext = DbContextProvider.GetContext())
            {
                // Id 0 marks an unsaved configuration. Any other id must already exist, or the
                // update throws.
                if (userMappingsConfiguration.Id != 0)
                {
                    return UpdateExistingConfiguration(userMappingsConfiguration, dbContext);
                }
                
                return CreateNewConfiguration(userMappingsConfiguration, dbContext);
            }
        }

        /// <summary>
        /// The profile is found by its Guid key and must exist. The new configuration takes the
        /// profile's Jira URL, TFS URL and name, and both default user fields are set to the
        /// -error- marker.
        /// </summary>
        public UserMappingsConfiguration CreateNewConfigurationForSyncProfile(Guid syncProfileGuid)
        {
            using (var dbContext = DbContextProvider.GetContext())
            {
                var syncProfile = dbContext.Profiles.Find(syncProfileGuid);
                if (syncProfile == null)
                {
                    throw new ObjectNotFoundException(
                        String.Format("Could not find SyncProfile with Guid={0}", syncProfileGuid)
                    );
                }

                var userMappingsConfigurationToSave = new UserMappingsConfiguration
                {
                    JiraUrl = syncProfile.JiraUrl,
                    TfsUrl = syncProfile.TfsUrl,
                    Name = syncProfile.Name,
                    DefaultJiraUsername = "-error-",
                    DefaultTfsUserDisplayName = "-error-"
                };
                // CreateNewConfiguration saves the configuration first. The second SaveChanges
                // then stores the profile's link to it in the same context.
                syncProfile.UserMappingsConfiguration = CreateNewConfiguration(userMappingsConfigurationToSave, dbContext);
                dbContext.SaveChanges();

                return syncProfile.UserMappingsConfiguration;
            }
        }
        
        public bool Delete(int userMappingsConfigurationId)
        {
            using (var dbContext = DbContextProvider.GetContext())
            {
                // An unknown id returns false, and nothing is written.
                var configuration = dbContext.UserMappingsConfigurations.Find(userMappingsConfigurationId);
                if (configuration == null)
                {
                    return false;

                }
                
                dbContext.UserMappingsConfigurations.Remove(configuration);
                dbContext.SaveChanges();

                return true;
            }
        }

        private UserMappingsConfiguration UpdateExistingConfiguration(
            UserMappingsConfiguration userMappingsConfiguration, 
            SynchronizerDbContext dbContext
        ) {
            var dbStoredConfiguration = dbContext.UserMappingsConfigurations.Find(userMappingsConfiguration.Id);

            if (dbStoredConfiguration == null)
            {
                throw new ObjectNotFoundException(
                    String.Format(
                        "Could not update UserMappingConfiguration because configuration with id {0} does not exist in database.",
                        userMappingsConfiguration.Id
                    )
                );
            }

            // Values are copied onto the tracked row, so only that entity is saved, not the
            // detached argument.
            dbStoredConfiguration.UpdateWithOtherConfiguration(userMappingsConfiguration);

            dbContext.SaveChanges();

            return dbStoredConfiguration;
        }

        private UserMappingsConfiguration CreateNewConfiguration(
            UserMappingsConfiguration userMappingsConfiguration,
            SynchronizerDbContext dbContext
        ) {
            // A blank tracked entity is added and then filled from the argument, so the argument
            // stays untracked and can be passed in detached.
            var userMappingsConfigurationToSave = dbContext.UserMappingsConfigurations.Add(new UserMappingsConfiguration());
            userMappingsConfigurationToSave.UpdateWithOtherConfiguration(userMappingsConfiguration);

            dbContext.SaveChanges();

            return userMappingsConfigurationToSave;
        }
    }
}
