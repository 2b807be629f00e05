/*
 * Manages one SMTP configuration row: it reads the first row, saves by creating it or updating it
 * in place, and deletes it by id. Save validates the tracked changes before committing. Any errors
 * are joined into one message and raised as a ValidationException.
 */
using System.Collections.Generic;
using System.Data.Entity.Validation;
using System.Linq;
using LanguageExt;
using ZaldaLor.Synchronizer.Db;
using ZaldaLor.Synchronizer.Domain.Entity;
using ZaldaLor.Synchronizer.Extensions;
using ZaldaLor.Synchronizer.Tfs4jira2.Exceptions;

namespace ZaldaLor.Synchronizer.Tfs4jira2.Repositories
{
    public class SmtpConfigurationRepository
    {
        public Option<SmtpConfiguration> Get()
        {
            using var context = DbContextProvider.GetContext();
            // The implicit conversion to LanguageExt's Option turns a missing row into None rather
            // than null.
            return context.SmtpConfigurations.FirstOrDefault();
        }

        public SmtpConfiguration Save(SmtpConfiguration configuration)
        {
            using var context = DbContextProvider.GetContext();
            // Only the first row counts. If a row exists, the incoming configuration is copied
            // onto it instead of being added as a second row.
            var smtpConfiguration = context.SmtpConfigurations.FirstOrDefault();
            if (smtpConfiguration == null)
            {
                if (configuration.Name.IsNullOrEmpty())
                {
                    // A first configuration saved without a name is stored as "Default".
                    configuration.Name = "Default";
                }
                context.SmtpConfigurations.Add(configuration);
            }
            else
            {
                smtpConfiguration.UpdateWithOtherConfiguration(configuration);
            }

            // Validation runs before SaveChanges so that every failing property can be reported in
            // one readable message.
            var validationErrors = context.GetValidationErrors();
            if (validationErrors.Any())
            {
                throw new ValidationException(ExtractErrorMessage(validationErrors));
            }

            context.SaveChanges();
            // Reading the row back returns the stored state, including any database-generated key
            // for a newly added row.
            return context.SmtpConfigurations.FirstOrDefault();
        }

        public void Delete(int configId)
        {
            using var context = DbContextProvider.GetContext();
            var smtpConfiguration = context.SmtpConfigurations.Find(configId);

            if (smtpConfiguration == null)
            {
                throw new System.Exception("SmtpConfiguration you wanted to delete was not found");
            }

            context.SmtpConfigurations.Remove(smtpConfiguration);
            context.SaveChanges();
        }

        /// <summary>
        /// Each failure is written as "Property - message" and the failures are joined with commas,
        /// for example "A - m1, B - m2".
        /// </summary>
        private string ExtractErrorMessage(IEnumerable<DbEntityValidationResult> validationErrors)
            => string.Join(", ",
                validationErrors
                    .SelectMany(error => error.ValidationErrors.Select(validationError => $"{validationError.PropertyName} - {validationError.ErrorMessage}")));
    }
}
