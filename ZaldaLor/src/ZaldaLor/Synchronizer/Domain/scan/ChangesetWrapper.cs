/*
 * Puts a TFVC changeset (given field by field or as a client Changeset) or a Git commit into one
 * shape, which TfsChangeSet's constructor reads. IsGit tells which fields hold data. The TFVC
 * constructors fill ChangesetId and Changes and leave Sha null. The Git constructor fills Sha,
 * GitRepoId, GitChanges and GitChangeCount instead, and supplies empty work-item arrays and a
 * checkin note with no values so the note scan downstream finds nothing. Author falls back to the
 * committer whenever no author name was captured.
 */
using System;
using System.Linq;
using log4net;
using Microsoft.TeamFoundation.Client;
using Microsoft.TeamFoundation.Common;
using Microsoft.TeamFoundation.Core.WebApi;
using Microsoft.VisualStudio.Services.WebApi;
using ZaldaLor.Synchronizer.Extensions;
using Change = Microsoft.TeamFoundation.VersionControl.Client.Change;
using Changeset = Microsoft.TeamFoundation.VersionControl.Client.Changeset;
using CheckinNote = Microsoft.TeamFoundation.VersionControl.Client.CheckinNote;
using ChangeType = Microsoft.TeamFoundation.VersionControl.Client.ChangeType;
using WorkItem = Microsoft.TeamFoundation.WorkItemTracking.Client.WorkItem;
using AssociatedWorkItemInfo = Microsoft.TeamFoundation.VersionControl.Client.AssociatedWorkItemInfo;
using ItemType = Microsoft.TeamFoundation.VersionControl.Client.ItemType;

namespace ZaldaLor.Synchronizer.Domain.scan
{
    public class ChangesetWrapper
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(ChangesetWrapper));
        private readonly string author;
        private readonly string committer;
        public string Comment { get; private set; }
        public int ChangesetId { get; private set; }
        public bool IsGit { get; private set; }
        /// <summary>
        /// Set only by the Git constructor; for either TFVC constructor it stays null, so code that
        /// reads it must check IsGit first.
        /// </summary>
        public string Sha { get; protected set; }
        public string GitRepoId { get; set; }

        /// <summary>
        /// Uses the stored author when TFCommonUtil.IsNullOrEmpty reports it non-empty, otherwise
        /// the committer. For a client Changeset the author is its Owner, so an owner of "" with
        /// committer "dev" yields "dev".
        /// </summary>
        public string Author => !TFCommonUtil.IsNullOrEmpty(author) ? author : committer;

        public DateTime CreationDate { get; private set; }

        public CheckinNote CheckinNote { get; private set; }

        public AssociatedWorkItemInfo[] AssociatedWorkItems { get; private set; }

        public WorkItem[] WorkItems { get; private set; }

        public Change[] Changes { get; private set; }

        public ZaldaLor.Synchronizer.Models.Git.Change[] GitChanges { get; set; }

        /// <summary>
        /// Taken from commit.ChangeCount, not from the length of GitChanges. TfsChangeSet stores it
        /// as TotalChanges for Git repositories.
        /// </summary>
        public int GitChangeCount { get; set; }


        /// <summary>
        /// Field-by-field TFVC form; both Git-only members stay unset and IsGit is false, so
        /// TfsChangeSet keys the record by ChangesetId.
        /// </summary>
        public ChangesetWrapper(string comment, int changesetId, string committerName, string authorName, DateTime creationDate,
            CheckinNote checkinNote, AssociatedWorkItemInfo[] associatedWorkItems, WorkItem[] workItems, Change[] changes)
        {
            Comment = comment;
            ChangesetId = changesetId;
            committer = committerName;
            author = authorName;
            CreationDate = creationDate;
            CheckinNote = checkinNote;
            AssociatedWorkItems = associatedWorkItems;
            WorkItems = workItems;
            Changes = changes;
            IsGit = false;
        }

        /// <summary>
        /// Owner is stored as the author and Committer as the fallback, which the Author property
        /// then resolves.
        /// </summary>
        public ChangesetWrapper(Changeset changeset)
        {
            Comment = changeset.Comment;
            ChangesetId = changeset.ChangesetId;
            committer = changeset.Committer;
            author = changeset.Owner;
            CreationDate = changeset.CreationDate;
            CheckinNote = changeset.CheckinNote;
            AssociatedWorkItems = changeset.AssociatedWorkItems;
            WorkItems = changeset.WorkItems;
            Changes = changeset.Changes;
            IsGit = false;
        }

        /// <summary>
        /// Changes is not assigned on this path and stays null; TfsChangeSet reads GitChanges
        /// instead when the repository is marked as Git.
        /// </summary>
        public ChangesetWrapper(Models.Git.Commit commit, string gitRepoId)
        {
            IsGit = true;

            Sha = commit.CommitId;
            GitRepoId = gitRepoId;

            Comment = commit.Comment;
            committer = commit.CommitterName;
            author = commit.AuthorName;
            CreationDate = commit.CommitDate;

            // Copies the commit's changes into an array, so later changes to commit.Changes do not
            // reach this wrapper.
            GitChanges = commit.Changes.ToArray();
            GitChangeCount = commit.ChangeCount;
            AssociatedWorkItems = new AssociatedWorkItemInfo[0];
            WorkItems = new WorkItem[0];
            // A checkin note built from a zero-length value array, so enumerating
            // CheckinNote.Values in TfsChangeSet yields no notes for commits.
            CheckinNote = new CheckinNote(new Microsoft.TeamFoundation.VersionControl.Client.CheckinNoteFieldValue[0]);
        }
    }
}
