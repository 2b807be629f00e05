/*
 * Builds the persisted record of one scanned changeset or commit from a ChangesetWrapper. It
 * copies identity (TfsId, or GitSha and GitRepoId), a truncated comment and a UTC date, scans the
 * full comment and every checkin note for issue keys, records at most MaxScannedFiles changes, and
 * derives project keys from the issue keys. SaveToContext then hands the children and the record
 * to a scanning context. Viewer URLs, SameAs identity checks and a deep Clone that re-parents
 * every child are built on the same fields.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Linq;
using System.Text.RegularExpressions;
using log4net;
using Microsoft.TeamFoundation.VersionControl.Client;
using Microsoft.TeamFoundation.WorkItemTracking.Client;
using ZaldaLor.Synchronizer.Db;
using ZaldaLor.Synchronizer.Extensions;
using ZaldaLor.Synchronizer.Utils;
using AssociatedWorkItemInfo = Microsoft.TeamFoundation.VersionControl.Client.AssociatedWorkItemInfo;

namespace ZaldaLor.Synchronizer.Domain.scan
{
    public class TfsChangeSet
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(TfsChangeSet));

        /// <summary>
        /// A letter, then one or more letters, digits, underscores or backslashes, then a hyphen
        /// and digits; it is unanchored and matches either case. "fix ABC-12, x-1" yields only
        /// "ABC-12", because "x" has no second character before the hyphen.
        /// </summary>
        private const string ISSUE_REGEX = @"[a-zA-Z][a-zA-Z\\_0-9]+-\d+";
        /// <summary>
        /// The capture group is the part of an issue key before the hyphen, so "ABC-12" gives
        /// "ABC".
        /// </summary>
        public const string PROJECT_REGEX = @"([a-zA-Z][a-zA-Z\\_0-9]+)";

        public TfsChangeSet(TfsRepository repo, ChangesetWrapper changeset)
        {
            // Collects keys from the comment and all notes; the set's default comparer is
            // case-sensitive, so "abc-1" and "ABC-1" are both kept.
            HashSet<string> issuesToProcess = new HashSet<string>();

            if (changeset.IsGit)
            {
                GitSha = changeset.Sha;
                GitRepoId = changeset.GitRepoId;
            }
            else
            {
                TfsId = changeset.ChangesetId;
            }

            Author = changeset.Author;
            TfsRepository = repo;
            // Keeps the stored comment within its 4000 limit. A 5000-character comment becomes its
            // first 3997 characters plus "...", which is 4000 characters. Issue scanning below
            // still reads the full untruncated comment.
            Comment = changeset.Comment != null
                ? (changeset.Comment.Length > 4000 ? changeset.Comment.Substring(0, 4000 - 3) + "..." : changeset.Comment)
                : null;

            var date = changeset.CreationDate;
            // ToUniversalTime treats a DateTime of unspecified kind as local time before
            // converting.
            Date = date.ToUniversalTime();
            AssociatedWorkItems = changeset.AssociatedWorkItems;
            WorkItems = changeset.WorkItems;

            IEnumerable<string> tmpIssueHits;

            //Comment issues
            tmpIssueHits = GetIssues(changeset.Comment);
            // Label used only in log messages. For Git the SHA must be at least 7 characters, or
            // Substring throws.
            string changeSetIdMess = !changeset.IsGit ? "#" + changeset.ChangesetId : changeset.Sha.Substring(0, 7);

            if (tmpIssueHits != null)
            {
                Log.Debug("Scanning issues in comment of changeset " + changeSetIdMess);

                foreach (string key in tmpIssueHits)
                {
                    Log.Debug("    found issue " + key + " in comment: " + changeset.Comment);
                    issuesToProcess.Add(key);
                }
            }

            //Notes
            if (CheckinNotes == null) CheckinNotes = new List<TfsCheckinNote>();
            // Null note values are skipped. Every remaining note is stored even when it holds no
            // issue key; its stored value is truncated, but the scan reads the full vcNote.Value.
            foreach (CheckinNoteFieldValue vcNote in changeset.CheckinNote.Values.Where(cnote => cnote != null))
            {
                Log.Debug("Scanning issues in checkin notes of changeset " + changeSetIdMess);

                TfsCheckinNote note = new TfsCheckinNote(vcNote);

                CheckinNotes.Add(note);

                tmpIssueHits = GetIssues(vcNote.Value);

                if (tmpIssueHits != null)
                {
                    foreach (string key in tmpIssueHits)
                    {
                        Log.Debug("    found issue " + key + " in note: " + vcNote.Value);
                        issuesToProcess.Add(key);
                    }
                }
            }

            // changes
            if (Changes == null) Changes = new List<TfsChange>();
            // Chooses by the repository's GitRepo flag, not by changeset.IsGit, so the wrapper
            // must match the repository kind: a Git wrapper has no Changes, and a TFVC wrapper has
            // no GitChanges.
            if (repo.GitRepo)
            {
                addGitChanges(repo, changeset);
            }
            else
            {
                addTfsChanges(repo, changeset);
            }

            // Derived from the de-duplicated issue set, so three keys ABC-1, ABC-2 and DEF-9 give
            // two project hits, ABC and DEF.
            IEnumerable<string> projectKeys = GetProjectKeys(issuesToProcess);

            if (ProjectHits == null) ProjectHits = new List<ProjectHit>();
            foreach (ProjectHit hit in projectKeys.Select(key => new ProjectHit(key, repo.Guid)))
            {
                ProjectHits.Add(hit);
            }

            if (IssueHits == null) IssueHits = new List<IssueHit>();
            foreach (IssueHit hit in issuesToProcess.Select(issueKey => new IssueHit(issueKey, repo.Guid)))
            {
                IssueHits.Add(hit);
            }
        }

        /// <summary>
        /// A null context makes this a no-op. Otherwise it adds all four child lists and then this
        /// record; the lists must be non-null, which the wrapper constructor ensures.
        /// </summary>
        public void SaveToContext(IRepositoryScanningContext context)
        {
            if (context == null) return;

            foreach (IssueHit hit in IssueHits)
            {
                context.IssueHits.Add(hit);
            }

            foreach (ProjectHit hit in ProjectHits)
            {
                context.ProjectHits.Add(hit);
            }

            foreach (TfsChange change in Changes)
            {
                context.Changes.Add(change);
            }

            foreach (TfsCheckinNote note in CheckinNotes)
            {
                context.CheckinNotes.Add(note);
            }

            context.ChangeSets.Add(this);
        }

        /// <summary>
        /// addChanges first sets TotalChanges to the number of GitChanges; it is then overwritten
        /// with the commit's reported change count.
        /// </summary>
        private void addGitChanges(TfsRepository repo, ChangesetWrapper changeset)
        {
            addChanges(repo, changeset.GitChanges, change => new TfsChange((ZaldaLor.Synchronizer.Models.Git.Change)change, this));
            TotalChanges = changeset.GitChangeCount;
        }

        private void addTfsChanges(TfsRepository repo, ChangesetWrapper changeset)
        {
            addChanges(repo, changeset.Changes, change => new TfsChange((Change)change, this));
        }

        /// <summary>
        /// TotalChanges counts every change, while Changes keeps only the first MaxScannedFiles.
        /// With 10 changes and a limit of 3, counts 0, 1 and 2 are added, the fourth hits 3 &gt;= 3
        /// and returns: 3 are kept and TotalChanges is 10. A limit of zero or below keeps none.
        /// </summary>
        private void addChanges(TfsRepository repo, IEnumerable<object> changes, ChangeProcessor changeProcessor)
        {
            var count = 0;
            TotalChanges = changes.Count();
            foreach (var change in changes)
            {
                if (count++ >= repo.MaxScannedFiles) return; //we scanned to max!
                TfsChange tfs = changeProcessor(change);
                Changes.Add(tfs);
            }
        }

        /// <summary>
        /// Takes object so one loop in addChanges serves both change kinds; each lambda casts back
        /// to its concrete type.
        /// </summary>
        private delegate TfsChange ChangeProcessor(object o);

        /// <summary>
        /// Returns null rather than an empty list for null text or no match, which is why callers
        /// check for null. Matches come back in text order and may repeat.
        /// </summary>
        private static IEnumerable<string> GetIssues(string text)
        {
            if (text == null) return null;

            MatchCollection matches = System.Text.RegularExpressions.Regex.Matches(text, ISSUE_REGEX);

            if (matches.Count == 0) return null;

            return matches.Cast<System.Text.RegularExpressions.Match>().Select(match => match.Groups[0].Value).ToList();
        }

        private IEnumerable<string> GetProjectKeys(IEnumerable<string> issueKeys)
        {
            System.Collections.Generic.HashSet<string> ret = new System.Collections.Generic.HashSet<string>();
            foreach (string projectKey in from issueKey in issueKeys
                                              let match = System.Text.RegularExpressions.Regex.Match(issueKey, PROJECT_REGEX)
                                              where match.Success
                                              select match.Groups[1].Value)
            {
                ret.Add(projectKey);
            }
            return ret;
        }

        /// <summary>
        /// Leaves every child list null; SaveToContext needs them set before it runs.
        /// </summary>
        public TfsChangeSet()
        {
        }

        public int Id { get; set; }

        /// <summary>
        /// Stays zero for Git commits, whose identity is GitSha instead.
        /// </summary>
        public long TfsId { get; set; }

        [MaxLength(40)]
        public string GitSha { get; set; }

        public string GitRepoId { get; set; }

        public DateTime Date { get; set; }

        [MaxLength(500)]
        public string Author { get; set; }

        public int TotalChanges { get; set; }

        [MaxLength(4000)]
        public string Comment { get; set; }

        public virtual List<TfsCheckinNote> CheckinNotes { get; set; }

        public virtual List<TfsChange> Changes { get; set; }

        public virtual List<IssueHit> IssueHits { get; set; }

        public virtual List<ProjectHit> ProjectHits { get; set; }

        public virtual TfsRepository TfsRepository { get; set; }

        /// <summary>
        /// Decided from GitSha via IsNotEmpty, not from the repository's GitRepo flag; not stored
        /// in the database.
        /// </summary>
        [NotMapped]
        public bool IsGitChangeSet
        {
            get
            {
                return GitSha.IsNotEmpty();
            }
        }

        /// <summary>
        /// Filled only by the wrapper constructor; instances loaded from the database or made by
        /// Clone do not carry work-item data.
        /// </summary>
        [NotMapped]
        public AssociatedWorkItemInfo[] AssociatedWorkItems { get; private set; }

        [NotMapped]
        public WorkItem[] WorkItems { get; }

        /// <summary>
        /// Repositories flagged AllRepositories build the URL from a database lookup; others
        /// delegate to the repository's own viewer URL.
        /// </summary>
        public string GetViewerUrl()
        {
            if (!TfsRepository.AllRepositories)
            {
                return TfsRepository.GetViewerUrl(null);
            }
            else
            {
                return GetViewerUrlAllRepositories();
            }
        }

        /// <summary>
        /// Opens a fresh database context on each call and finds the project name by GitRepoId. If
        /// no project is found the name is "", giving Url + collection + "//_git/" + GitRepoId.
        /// </summary>
        private string GetViewerUrlAllRepositories()
        {
            using (SynchronizerDbContext dbContext = DbContextProvider.GetContext())
            {
                string projectName = dbContext.RepositoryProject.FirstOrDefault(repoProject => repoProject.RepoId == GitRepoId)?.ProjectName ?? "";
                return TfsRepository.Url + TfsRepository.GitRepoCollection + "/" + projectName + "/_git/" + GitRepoId;
            }
        }

        /// <summary>
        /// The 2010 branch uses TfsId even for Git records; otherwise it gives V/commit/&lt;sha&gt;
        /// or V/changeset/&lt;id&gt;.
        /// </summary>
        public string GetViewUrl(string viewerUrl = null)
        {
            string theViewerUrl = viewerUrl ?? GetViewerUrl();
            if (theViewerUrl == null) return null;

            if (Equals(TfsRepository.Version, "2010"))
                return theViewerUrl + "/cs.aspx?cs=" + TfsId.ToString();

            if (IsGitChangeSet)
            {
                return theViewerUrl + "/commit/" + GitSha;
            }
            else
            {
                return theViewerUrl + "/changeset/" + TfsId.ToString();
            }
        }

        /// <summary>
        /// Repository is not compared. Git records match on the exact, case-sensitive SHA string,
        /// TFVC records on TfsId, and a Git record never matches a TFVC one. other must not be
        /// null.
        /// </summary>
        public bool SameAs(TfsChangeSet other)
        {
            if (IsGitChangeSet != other.IsGitChangeSet) return false;

            if (IsGitChangeSet)
            {
                return object.Equals(GitSha, other.GitSha);
            }
            else
            {
                return TfsId == other.TfsId;
            }
        }

        /// <summary>
        /// Id is not copied, and every child is cloned to point at the new record, so saving the
        /// copy inserts new rows. Work-item arrays are not carried over.
        /// </summary>
        public TfsChangeSet Clone()
        {
            TfsChangeSet newChangeSet = new TfsChangeSet
                                        {
                                            TfsId = TfsId,
                                            TfsRepository = TfsRepository,
                                            Date = Date,
                                            Author = Author,
                                            TotalChanges = TotalChanges,
                                            Comment = Comment,
                                            GitSha = GitSha,
                                            GitRepoId = GitRepoId
                                        };

            newChangeSet.CheckinNotes = CheckinNotes.Map(x => x.Clone(newChangeSet)).ToList();
            newChangeSet.Changes = Changes.Map(x => x.Clone(newChangeSet)).ToList();
            newChangeSet.IssueHits = IssueHits.Map(x => x.Clone(newChangeSet)).ToList();
            newChangeSet.ProjectHits = ProjectHits.Map(x => x.Clone(newChangeSet)).ToList();

            return newChangeSet;
        }
    }
}
