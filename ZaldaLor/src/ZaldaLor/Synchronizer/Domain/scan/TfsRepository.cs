/*
 * Describes a TFS source to scan, either a version-control folder or a Git repository, with
 * connection details, scan settings and scan progress. Instances come from an API request, from a
 * sync profile, or from the empty constructor, and are mapped back to a response without the
 * password. The password is encrypted with the repository Guid as input, so Guid must be set
 * before Password is assigned. Progress is kept as revisions and tick timestamps with UTC
 * wrappers. Display and viewer URLs are built from Url, Collection and the project fields.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Globalization;
using Microsoft.TeamFoundation.Build.Client;
using ZaldaLor.Synchronizer.Connectors.Generic.Models;
using ZaldaLor.Synchronizer.Connectors.Tfs;
using ZaldaLor.Synchronizer.Connectors.Tfs.Models;
using ZaldaLor.Synchronizer.Domain.Entity;
using ZaldaLor.Synchronizer.Exceptions;
using ZaldaLor.Synchronizer.Helpers;
using ZaldaLor.Synchronizer.Models.Export;
using ZaldaLor.Synchronizer.Services;
using Synchronizer.WebApi.Contracts;

namespace ZaldaLor.Synchronizer.Domain.scan
{
    [ExportAs(typeof(ITfsRepositoryExport))]
    public class TfsRepository : ITfsRepositoryExport
    {
        public const string TFS_2010 = "2010";
        public const string TFS_2012 = "2012";

        /// <summary>
        /// Initializer assignments run in order, so Guid is set before Password and the password is
        /// encrypted under the new Guid. Strings are trimmed, the password included, and null stays
        /// null. A blank Folder falls back to "$/" and a blank Collection to "DefaultCollection".
        /// GitStartDate must match "yyyy-MM-dd HH:mm:ss" or ParseExact throws. The parsed value has
        /// Unspecified kind, so ToUniversalTime treats it as local time.
        /// </summary>
        public static TfsRepository FromTfsRepositoryRequest(TfsRepositoryRequest tfsRepositoryRequest) =>
            new TfsRepository
            {
                Guid = Guid.NewGuid(),
                Url = tfsRepositoryRequest.Url?.Trim(),
                UserName = tfsRepositoryRequest.User?.Trim(),
                Password = tfsRepositoryRequest.Password?.Trim(),
                Domain = tfsRepositoryRequest.Domain?.Trim(),
                Folder = string.IsNullOrWhiteSpace(tfsRepositoryRequest.Folder) ? "$/" : tfsRepositoryRequest.Folder.Trim(),
                Collection = string.IsNullOrWhiteSpace(tfsRepositoryRequest.Collection)
                    ? "DefaultCollection"
                    : tfsRepositoryRequest.Collection.Trim(),
                TfsProject = tfsRepositoryRequest.Project?.Trim(),
                GitRepo = tfsRepositoryRequest.IsGitRepo,
                GitRepoName = tfsRepositoryRequest.GitRepoName?.Trim(),
                GitProject = tfsRepositoryRequest.GitProject?.Trim(),
                StartRevision = tfsRepositoryRequest.StartRevision,
                ScanSize = tfsRepositoryRequest.ScanSize,
                MaxScannedFiles = tfsRepositoryRequest.MaxScannedFiles,
                AllRepositories = tfsRepositoryRequest.AllRepositories,
                GitStartDate = !string.IsNullOrEmpty(tfsRepositoryRequest.GitStartDate)
                    ? DateTime.ParseExact(tfsRepositoryRequest.GitStartDate, "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture).ToUniversalTime()
                    : (DateTime?) null,
                HostedTfs = tfsRepositoryRequest.TfsHosted,
            };
        
        public TfsRepository()
        {
            // Both scan timestamps start at the same current UTC instant.
            OldestScannedItemUtc = DateTime.UtcNow;
            LatestScannedItemUtc = OldestScannedItemUtc;
            
            // Default collection, used when the request or profile supplies none.
            Collection = "DefaultCollection";
        }

        public TfsRepository(
            SyncProfile syncProfile,
            bool isGit,
            IProject? tfsProject,
            TfsProjectCollectionSourceFactory tfsProjectCollectionSourceFactory) : this()
        {
            Guid = Guid.NewGuid();
            Url = syncProfile.TfsUrl;
            UserName = syncProfile.TfsUser;
            Password = syncProfile.TfsPassword;
            Domain = syncProfile.TfsDomain;
            // Fixed scan defaults: 30 files, start revision 1 and a scan size of 100.
            // LastScannedRevision starts equal to StartRevision.
            MaxScannedFiles = 30;
            StartRevision = 1;
            ScanSize = 100;
            HostedTfs = syncProfile.HostedTfs;
            LastScannedRevision = StartRevision;

            Folder = "$/";

            var synchronizationProfile = new SynchronizationProfile(syncProfile);
            
            // The collection is looked up with the profile's TFS credentials through the factory.
            // When none is found, the default set by this() stays.
            var projectCollection = tfsProjectCollectionSourceFactory.CreateProjectCollectionSource(synchronizationProfile.TfsCredentials)
                .GetProjectCollection(syncProfile);
            Collection = projectCollection.HasValue ? projectCollection.Value.Value : Collection;
            
            // Uses local DateTime.Now minus one minute, not UtcNow.
            LastScanUtc = DateTime.Now.AddMinutes(-1);

            GitRepo = isGit;
            IsCloneInProgress = false;
            AllRepositories = false;

            // For Git with a project, both GitProject and GitRepoName take the project's name.
            // With a null project both stay null, and Validate then rejects the repository because
            // AllRepositories is false.
            if (isGit)
            {
                if (tfsProject != null)
                {
                    GitProject = tfsProject.Name;
                    GitRepoName = tfsProject.Name;
                }
            }

            Enabled = true;
        }

        /// <summary>
        /// Project is filled from TfsProject, as the request's Project fills it. The password is
        /// never returned.
        /// StartRevision is narrowed from long to int.
        /// </summary>
        public TfsRepositoryResponse ToTfsRepositoryResponse()
        {
            // Guid is turned into a string. GitStartDate uses DateTime.ToString(), which follows
            // the current culture.
            return new TfsRepositoryResponse
            {
                Guid = Guid.ToString(), 
                Url = Url, 
                Domain = Domain,
                User = UserName,
                Folder = Folder, 
                Collection = Collection,
                Project = TfsProject, 
                StartRevision = (int) StartRevision, 
                ScanSize = ScanSize,
                MaxScannedFiles = MaxScannedFiles,
                IsGitRepo = GitRepo,
                GitRepoName = GitRepoName,
                GitProject = GitProject,
                GitStartDate = GitStartDate?.ToString(),
                TfsHosted = HostedTfs,
                AllRepositories = AllRepositories
            };
        }

        /// <summary>
        /// Copies the connection and scan settings but not Guid, Version, Enabled,
        /// IsCloneInProgress, the progress counters or the timestamps. Password is decrypted from
        /// the source under its Guid and encrypted again under this Guid.
        /// </summary>
        public void UpdateWith(TfsRepository repository)
        {
            Url = repository.Url;
            UserName = repository.UserName;
            Password = repository.Password;
            Domain = repository.Domain;
            Folder = repository.Folder;
            Collection = repository.Collection;
            TfsProject = repository.TfsProject;
            GitRepo = repository.GitRepo;
            GitRepoId = repository.GitRepoId;
            GitProject = repository.GitProject;
            GitRepoName = repository.GitRepoName;
            GitStartDate = repository.GitStartDate;
            StartRevision = repository.StartRevision;
            AllRepositories = repository.AllRepositories;
            ScanSize = repository.ScanSize;
            MaxScannedFiles = repository.MaxScannedFiles;
            HostedTfs = repository.HostedTfs;
            
            // Keeps progress at or above the start. Raising StartRevision to 50 while
            // LastScannedRevision is 20 moves it to 50. Lowering StartRevision leaves progress as
            // it is.
            if (LastScannedRevision < StartRevision)
            {
                LastScannedRevision = StartRevision;
            }
        }

        /// <summary>
        /// Throws a plain Exception with a message for the first rule that fails. Reading Password
        /// decrypts it, so a decode failure there can surface as its own exception.
        /// </summary>
        public void Validate()
        {
            if (string.IsNullOrEmpty(Url))
            {
                throw new Exception("TFS URL must not be empty.");
            }

            if (string.IsNullOrEmpty(UserName))
            {
                throw new Exception("User Name must not be empty.");
            }

            if (string.IsNullOrEmpty(Password))
            {
                throw new Exception("Password must not be empty.");
            }

            if (StartRevision < 1)
            {
                throw new Exception("Start revision must be greater than 0.");
            }

            if (ScanSize < 1)
            {
                throw new Exception("Scan size must be greater than 0.");
            }

            if (MaxScannedFiles < 1)
            {
                throw new Exception("Max scanned files must be greater than 0.");
            }

            // A Git source needs both a project and a repository name unless AllRepositories is
            // set. A folder source has no folder check.
            if (GitRepo && !AllRepositories)
            {
                if (string.IsNullOrEmpty(GitProject) || string.IsNullOrEmpty(GitRepoName))
                {
                    throw new Exception("Project and repository must be selected.");
                }
            }
        }

        private string DecryptPassword(string encryptedPassword)
        {
            ICryptoService crypto = new CryptoService();
            return crypto.DecodeSynchronizerPassword(encryptedPassword, Guid);
        }

        private string CryptPassword(string plainTextPassword)
        {
            ICryptoService crypto = new CryptoService();
            return crypto.EncodeSynchronizerPassword(plainTextPassword, Guid);
        }

        [Key]
        public Guid Guid { get; set; }

        [MaxLength(2000)]
        public string Url { get; set; }

        [MaxLength(256)]
        public string UserName { get; set; }

        [MaxLength(500)]
        public string Domain { get; set; }

        /// <summary>
        /// The property is named ObsoletePassword but maps to the column Password. No code in this
        /// class reads or writes it.
        /// </summary>
        [MaxLength(500)]
        [Column("Password")]
        public string ObsoletePassword { get; set; }

        [MaxLength(800)]
        public string CipheredPassword { get; set; }

        [NotMapped]
        public virtual string Password
        {
            // Encryption and decryption both pass this instance's Guid. Changing Guid after
            // Password is set means later reads no longer use the input the password was encrypted
            // with.
            get { return DecryptPassword(CipheredPassword); }
            set { CipheredPassword = CryptPassword(value); }
        }

        [MaxLength(500)]
        public string Collection { get; set; }

        [MaxLength(500)]
        public string TfsProject { get; set; }

        [MaxLength(260)]
        public string Folder { get; set; }

        [MaxLength(10)]
        public string Version { get; set; }

        public long StartRevision { get; set; }

        public long LastScannedRevision { get; set; }

        /// <summary>
        /// Raw tick counts that back the unmapped UTC properties below.
        /// </summary>
        public long OldestScannedItemTimestamp { get; set; }

        public long LatestScannedItemTimestamp { get; set; }

        public long MaxRevision { get; set; }
        
        public DateTime LastScanUtc { get; set; }

        public int ScanSize { get; set; }

        public int MaxScannedFiles { get; set; }

        public bool HostedTfs { get; set; }

        public bool Enabled { get; set; }

        public bool GitRepo { get; set; }

        [MaxLength(40)]
        public string GitRepoId { get; set; }

        [MaxLength(200)]
        public string GitRepoName { get; set; }

        public bool AllRepositories { get; set; }       
        
        [MaxLength(500)]
        public string GitProject { get; set; }
        
        public DateTime? GitStartDate { get; set; }

        public bool IsCloneInProgress { get; set; }

        [NotMapped]
        public DateTime OldestScannedItemUtc
        {
            // Ticks are read back as a UTC DateTime and passed through CeilToSqlMinimum. The
            // setter stores value.Ticks without converting Kind, so a local value would be read
            // back as UTC.
            get { return new DateTime(OldestScannedItemTimestamp, DateTimeKind.Utc).CeilToSqlMinimum(); }
            set { OldestScannedItemTimestamp = value.Ticks; }
        }

        [NotMapped]
        public DateTime LatestScannedItemUtc
        {
            get { return new DateTime(LatestScannedItemTimestamp, DateTimeKind.Utc).CeilToSqlMinimum(); }
            set { LatestScannedItemTimestamp = value.Ticks; }
        }

        public virtual List<TfsChangeSet> ChangeSets { get; set; }

        public virtual List<GitCommitIndexItem> GitCommitIndexItems { get; set; }

        public virtual JiraCheckinsScanConfig JiraCheckinsScanConfig { get; set; }

        [NotMapped]
        public string DisplayName
        {
            get
            {
                string serverDataSource = string.IsNullOrEmpty(Collection)
                    ? Url
                    : $"{Url}/{Collection}";

                if (!GitRepo)
                {
                    return string.IsNullOrEmpty(Folder)
                        ? serverDataSource
                        : $"{Folder} on {serverDataSource}";
                }
                
                return string.IsNullOrEmpty(GitRepoName)
                    ? $"{GitProject} on {serverDataSource}"
                    : $"{GitProject}/{GitRepoName} on {serverDataSource}";
            }
        }

        [NotMapped]
        public string GitRepoCollection => HostedTfs ? string.Empty : $"/{Collection}";

        [NotMapped]
        public TfsCredentials TfsCredentials => new TfsCredentials(HostedTfs, Url, UserName, Domain, Password, Collection);

        public string GetViewerUrl(string? customGitRepoIdentifier = null)
        {
            var serverDataSource = $"{Url.TrimEndingSlash()}/{Collection}";
            
            if (GitRepo)
            {
                var gitRepoIdentifier = !string.IsNullOrEmpty(GitRepoName) ? GitRepoName : GitProject;
                
                return $"{Url}{GitRepoCollection}/{GitProject}/_git/{gitRepoIdentifier}";
            }
            
            if (Version == TFS_2010)
            {
                return $"{serverDataSource}/web";
            }

            var url = HostedTfs ? Url.TrimEndingSlash() : serverDataSource;
            return string.IsNullOrEmpty(TfsProject)
                ? $"{url}/_VersionControl"
                : $"{url}/{TfsProject}/_VersionControl";
        }

        public static string? FromTfsBuildServerVersion(BuildServerVersion buildServerVersion)
        {
            // Only Tfs2010 and Tfs2012 map to strings. Every other value, Tfs2005RTM included,
            // gives null.
            switch (buildServerVersion)
            {
                case BuildServerVersion.Tfs2010:
                    return TFS_2010;
                case BuildServerVersion.Tfs2012:
                    return TFS_2012;
                default:
                    return null;
            }
        }

        public override string ToString()
        {
            return GitRepo
                ? $"[TfsRepository=\"{Guid}\",Url=\"{Url}\",GitProject=\"{GitProject}\",GitRepoName=\"{GitRepoName}\"]"
                : $"[TfsRepository=\"{Guid}\",Url=\"{Url}\",Folder=\"{Folder}\"]";
        }

        public string PasswordSuppressException
        {
            get
            {
                // Returns an empty string when PasswordDecodeException occurs. Any other exception
                // still propagates.
                try
                {
                    return DecryptPassword(CipheredPassword);
                }
                catch (PasswordDecodeException)
                {
                    return "";
                }
            }
            
        }
    }
}
