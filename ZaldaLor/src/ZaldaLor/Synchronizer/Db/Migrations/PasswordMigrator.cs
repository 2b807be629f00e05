/*
 * Moves legacy password columns into their replacement properties for sync profiles (Jira and TFS)
 * and for repositories. Each pass loads only rows whose obsolete field is filled and whose
 * ciphered field is empty, assigns the obsolete value to the new property and clears the old one.
 * A single SaveChanges at the end writes all three passes together. Cleared rows no longer match
 * the filter, so running it again changes nothing.
 */
using System.Data.Entity.Migrations;
using System.Linq;
using log4net;
using ZaldaLor.Synchronizer.Domain;
using ZaldaLor.Synchronizer.Domain.Entity;
using ZaldaLor.Synchronizer.Domain.scan;

namespace ZaldaLor.Synchronizer.Db.Migrations
{
    public static class PasswordMigrator
    {
        #region Static Fields
        private static readonly ILog Log = LogManager.GetLogger(typeof (PasswordMigrator));
        #endregion

        #region Public Methods and Operators
        public static void EncryptPasswords(SynchronizerDbContext context)
        {
            // Rows whose obsolete and ciphered values are both filled are skipped and keep their
            // obsolete value untouched.
            Log.Info("Updating passwords...");
            //Jira passwords:
            context
                .Profiles
                .Where(
                    repository => !string.IsNullOrEmpty(repository.ObsoleteJiraPassword) &&
                                  string.IsNullOrEmpty(repository.CipheredJiraPassword))
                .ToList()
                .ForEach(
                    syncProfile =>
                    {
                        Log.Debug("Updating Jira password for profile: " + syncProfile.Name);
                        syncProfile.JiraPassword = syncProfile.ObsoleteJiraPassword;
                        syncProfile.ObsoleteJiraPassword = null;
                    });

            //TFS passwords:
            context
                .Profiles
                .Where(
                    repository => !string.IsNullOrEmpty(repository.ObsoleteTfsPassword) &&
                                  string.IsNullOrEmpty(repository.CipheredTfsPassword))
                .ToList()
                .ForEach(
                    syncProfile =>
                    {
                        Log.Debug("Updating TFS password for profile: " + syncProfile.Name);
                        syncProfile.TfsPassword = syncProfile.ObsoleteTfsPassword;
                        syncProfile.ObsoleteTfsPassword = null;
                    });

            //Repositories' passwords:
            context
                .Repositories
                .Where(
                    repository => !string.IsNullOrEmpty(repository.ObsoletePassword) &&
                                  string.IsNullOrEmpty(repository.CipheredPassword))
                .ToList()
                .ForEach(
                    repository =>
                    {
                        Log.Debug("Updating repository (" + repository.DisplayName + ") password");
                        repository.Password = repository.ObsoletePassword;
                        repository.ObsoletePassword = null;
                    });

            // Nothing reaches the database before this call; Entity Framework runs one SaveChanges
            // in a single transaction, so if it throws, none of the three passes is saved.
            context.SaveChanges();
        }
        #endregion
    }
}
