/*
 * Entity Framework 6 context for the synchronizer: it exposes each persisted table as a set and
 * serves as the implementation of several context interfaces. OnModelCreating wires the
 * relationships, mostly required one-to-many links with cascade delete. Deleting a sync profile
 * therefore removes its errors, field mappings and their value mappings, filters, linking
 * configurations, known links, synchronizations and query filter. Deleting a TFS repository
 * removes its change sets, with their changes, check-in notes and hits, and its Git commit index
 * items.
 */
using System;
using System.Data.Entity;
using System.Data.Entity.Core.Metadata.Edm;
using System.Data.Entity.ModelConfiguration.Conventions;
using ZaldaLor.Synchronizer.Domain.Entity;
using ZaldaLor.Synchronizer.Domain.scan;
using log4net;

namespace ZaldaLor.Synchronizer.Domain {
    public abstract class SynchronizerDbContext : DbContext, ISynchronizationProfileContext, ISynchronizerContext, IRepositoryScanningContext, IApplicationSettingsContext {
        #region database sets declarations

        public DbSet<SyncProfile> Profiles { get; set; }
        public DbSet<FieldMapping> FieldMappings { get; set; }
        public DbSet<ValueMapping> ValueMappings { get; set; }
        public DbSet<SynchronizationError> SynchronizationErrors { get; set; }
        public virtual DbSet<Synchronizer.Domain.Entity.Synchronization> Synchronizations { get; set; }
        public DbSet<JiraCheckinsScanConfig> Configs { get; set; }
        public DbSet<TfsRepository> Repositories { get; set; }
        public DbSet<TfsChangeSet> ChangeSets { get; set; }
        public DbSet<TfsCheckinNote> CheckinNotes { get; set; }
        public DbSet<TfsChange> Changes { get; set; }
        public DbSet<IssueHit> IssueHits { get; set; }
        public DbSet<ProjectHit> ProjectHits { get; set; }
        public IDbSet<SynchronizationFilter> SynchronizationFilters { get; set; }
        public IDbSet<ApplicationSetting> ApplicationSettings { get; set; }
        public DbSet<GitCommitIndexItem> GitCommitIndexItems { get; set; }
        public DbSet<ItemsLinkingConfiguration> ItemsLinkingConfigurations { get; set; }
        public DbSet<ItemsLinkTypesMapping> ItemsLinkTypesMappings { get; set; }
        public DbSet<KnownItemsLink> KnownItemsLinks { get; set; }
        public DbSet<SmtpConfiguration> SmtpConfigurations { get; set; }
        public DbSet<LoggingEventEntity> LoggingEvents { get; set; }
        public DbSet<UserMappingsConfiguration> UserMappingsConfigurations { get; set; }
        public DbSet<SynchronizationQueryFilter> SynchronizationQueryFilters { get; set; }
        public DbSet<UserMapping> UserMappings { get; set; }
        public DbSet<RepositoryProject> RepositoryProject { get; set; }
        public DbSet<KnownHierarchyLink> KnownHierarchyLink { get; set; }

        #endregion

        #region constructors

        /// <summary>
        /// Relies on DbContext's own default lookup to find the connection.
        /// </summary>
        public SynchronizerDbContext()
        {
        }

        /// <summary>
        /// The argument is handed to DbContext, which accepts either a full connection string or a
        /// connection-string name.
        /// </summary>
        public SynchronizerDbContext(string connectionString) : base(connectionString) {
        }

        /// <summary>
        /// Despite its name the first parameter is an open connection object; the bool is
        /// DbContext's flag for whether the context owns, and so disposes, that connection.
        /// </summary>
        protected SynchronizerDbContext(System.Data.Common.DbConnection connectionString, bool b) : base(connectionString, b)
        {
        }

        #endregion

        private static readonly ILog Log = LogManager.GetLogger(typeof(SynchronizerDbContext));

        protected override void Dispose(bool disposing) {
            GC.Collect();
        }

        protected override void OnModelCreating(DbModelBuilder modelBuilder) {
            // Each synchronization error must belong to a profile and is reached back through its
            // SyncProfile navigation.
            modelBuilder.Entity<SyncProfile>()
                 .HasMany(x => x.SynchronizationErrors)
                 .WithRequired(syncError => syncError.SyncProfile)
                 .WillCascadeOnDelete(true);

            // WithRequired() without a navigation means FieldMapping has no reference back to its
            // profile; EF supplies the foreign key by convention.
            modelBuilder.Entity<SyncProfile>()
                .HasMany(x => x.FieldMappings)
                .WithRequired()
                .WillCascadeOnDelete(true); // we want to cascade on REMOVE : so for example - when deleting a profile, we want also remove fieldmappings for that profile (done by EF)

            modelBuilder.Entity<SyncProfile>()
                .HasMany(x => x.SynchronizationFilters)
                .WithRequired()
                .WillCascadeOnDelete(true);

            // Together with the profile-to-field-mapping cascade, deleting a profile removes its
            // value mappings two levels down.
            modelBuilder.Entity<FieldMapping>()
                .HasMany(x => x.ValueMappings)
                .WithRequired()
                .WillCascadeOnDelete(true);// we want to cascade on REMOVE : so for example - when deleting a fieldmapping, we want also remove valuemappings for that fieldmapping (done by EF)


            // Repository configurations cannot exist without their scan config and are deleted
            // with it.
            modelBuilder.Entity<JiraCheckinsScanConfig>()
                .HasMany(x => x.RepoConfigs)
                .WithRequired(x => x.JiraCheckinsScanConfig)
                .WillCascadeOnDelete(true);

            // Change sets hang off a repository, and the four TfsChangeSet rules below cascade
            // further, so one repository delete clears the whole scan history beneath it.
            modelBuilder.Entity<TfsRepository>()
                .HasMany(x => x.ChangeSets)
                .WithRequired(x => x.TfsRepository)
                .WillCascadeOnDelete(true);

            // Commit index items are tied to the repository they were scanned from and are removed
            // with it.
            modelBuilder.Entity<TfsRepository>()
                .HasMany(x => x.GitCommitIndexItems)
                .WithRequired(x => x.TfsRepository)
                .WillCascadeOnDelete(true);

            modelBuilder.Entity<TfsChangeSet>()
                .HasMany(x => x.Changes)
                .WithRequired(x => x.TfsChangeSet)
                .WillCascadeOnDelete(true);

            modelBuilder.Entity<TfsChangeSet>()
                .HasMany(x => x.CheckinNotes)
                .WithRequired(x => x.TfsChangeSet)
                .WillCascadeOnDelete(true);

            modelBuilder.Entity<TfsChangeSet>()
                .HasMany(x => x.IssueHits)
                .WithRequired(x => x.TfsChangeSet)
                .WillCascadeOnDelete(true);

            modelBuilder.Entity<TfsChangeSet>()
                .HasMany(x => x.ProjectHits)
                .WithRequired(x => x.TfsChangeSet)
                .WillCascadeOnDelete(true);

            modelBuilder.Entity<SyncProfile>()
                .HasMany(x => x.ItemsLinkingConfigurations)
                .WithRequired()
                .WillCascadeOnDelete(true);

            // Uses the explicit ItemsLinkingConfigurationId property as the foreign key instead of
            // a convention-generated column.
            modelBuilder.Entity<ItemsLinkingConfiguration>()
                .HasMany(x => x.LinkTypesMappings)
                .WithRequired()
                .HasForeignKey(x => x.ItemsLinkingConfigurationId)
                .WillCascadeOnDelete(true);

            // The SyncProfileGuid property on each known link is the foreign key to its profile.
            modelBuilder.Entity<SyncProfile>()
                .HasMany(x => x.KnownItemsLinks)
                .WithRequired()
                .HasForeignKey(x => x.SyncProfileGuid)
                .WillCascadeOnDelete(true);

            // Same shape as the known items links: SyncProfileGuid on each hierarchy link points
            // to the owning profile.
            modelBuilder.Entity<SyncProfile>()
                .HasMany(x => x.KnownHierarchyLinks)
                .WithRequired()
                .HasForeignKey(x => x.SyncProfileGuid)
                .WillCascadeOnDelete(true);

            // Configured from the synchronization side; WithMany() with no argument means
            // SyncProfile has no collection of its synchronizations.
            modelBuilder.Entity<Synchronizer.Domain.Entity.Synchronization>()
                .HasRequired(x => x.SyncProfile)
                .WithMany()
                .WillCascadeOnDelete(true);

            // An optional reference with no inverse or cascade option given, so EF conventions
            // decide the rest of this relationship.
            modelBuilder.Entity<SyncProfile>()
                .HasOptional(x => x.UserMappingsConfiguration);

            // One-to-zero-or-one: a profile may have a single query filter, and the filter cannot
            // exist without its profile. In EF6 this shape makes the filter's key also its foreign
            // key to the profile.
            modelBuilder.Entity<SyncProfile>()
                .HasOptional(p => p.SynchronizationQueryFilter)
                .WithRequired(f => f.SyncProfile)
                .WillCascadeOnDelete(true);

            // Deleting a user mappings configuration removes all user mappings that point to it.
            modelBuilder.Entity<UserMapping>()
                .HasRequired(x => x.UserMappingsConfiguration)
                .WithMany()
                .WillCascadeOnDelete(true);

            // The base call comes after the custom relationships are registered.
            base.OnModelCreating(modelBuilder);
        }
    }
}
