/*
 * Persisted record of one file or folder change inside a TfsChangeSet, built from either a TFVC
 * Change or a Git change. Type holds one flag value picked by priority. The URL methods build
 * view, diff and history links from the parent changeset's viewer URL, using .aspx query pages
 * when the repository Version is exactly "2010" and fragment-style changeset or commit links
 * otherwise.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.Web;
using Microsoft.TeamFoundation.VersionControl.Client;
using ZaldaLor.Synchronizer.Utils;

namespace ZaldaLor.Synchronizer.Domain.scan
{
    public class TfsChange
    {
        /// <summary>
        /// Powers of two, but Type only ever holds one of them (or UNKNOWN), because ToChangeType
        /// returns the first flag it finds.
        /// </summary>
        public const int ADD = 1;
        public const int EDIT = 2;
        public const int ENCODING = 4;
        public const int RENAME = 8;
        public const int DELETE = 16;
        public const int UNDELETE = 32;
        public const int BRANCH = 64;
        public const int MERGE = 128;
        public const int LOCK = 256;
        public const int ROLLBACK = 512;
        public const int SOURCE_RENAME = 1024;
        public const int UNKNOWN = 0;

        public TfsChange(Change change, TfsChangeSet changeSet)
        {
            ItemId = change.Item.ItemId;
            IsFile = change.Item.ItemType.Equals(ItemType.File);
            Path = change.Item.ServerItem;
            Type = ToChangeType(change.ChangeType);
            TfsChangeSet = changeSet;
        }

        /// <summary>
        /// ItemId is not set here and stays zero for Git changes; IsFile is true only for blob
        /// items.
        /// </summary>
        public TfsChange(ZaldaLor.Synchronizer.Models.Git.Change change, TfsChangeSet changeSet)
        {
            IsFile = change.Item.Type == Models.Git.Item.GitItemType.Blob;
            Path = change.Item.Path;
            Type = ToChangeType(change.ChangeType);
            TfsChangeSet = changeSet;
        }

        public TfsChange()
        {
        }

        public int Id { get; set; }

        [MaxLength(4000)]
        public string Path { get; set; }

        public long ItemId { get; set; }

        public int Type { get; set; }

        public bool IsFile { get; set; }

        public virtual TfsChangeSet TfsChangeSet { get; set; }

        /// <summary>
        /// Passing an already generated viewer URL avoids recomputing it per change, which for
        /// all-repository setups means a database lookup each time. A null or whitespace-only URL
        /// yields null.
        /// </summary>
        public string GetViewUrl(string alreadyGeneratedViewerUrl = null)
        {
            string viewerUrl = alreadyGeneratedViewerUrl ?? TfsChangeSet.GetViewerUrl();
            if (viewerUrl == null || viewerUrl.Trim().Length == 0) return null;

            // Version is compared as an exact string. Example: viewer V, ItemId 42, TfsId 7 gives
            // "V/view.aspx?item=42&cs=7".
            if (Equals(TfsChangeSet.TfsRepository.Version, "2010"))
                return viewerUrl + "/view.aspx?item=" + ItemId.ToString() + "&cs=" + TfsChangeSet.TfsId.ToString();

            return GetUrl(viewerUrl, "contents");
        }

        public string GetDiffUrl(string alreadyGeneratedViewerUrl = null)
        {
            string viewerUrl = alreadyGeneratedViewerUrl ?? TfsChangeSet.GetViewerUrl();
            // Only null short-circuits here, so a blank viewer URL still produces a link.
            if (viewerUrl == null) return null;

            if (Equals(TfsChangeSet.TfsRepository.Version, "2010"))
                return viewerUrl + "/diff.aspx?oitem=" + ItemId.ToString() + "&ocs=P" + TfsChangeSet.TfsId.ToString() + "&mitem=" + ItemId.ToString() +
                       "&mcs=" + TfsChangeSet.TfsId.ToString();

            return GetUrl(viewerUrl, "compare");
        }

        public string GetHistoryUrl(string alreadyGeneratedViewerUrl = null)
        {
            string viewerUrl = alreadyGeneratedViewerUrl ?? TfsChangeSet.GetViewerUrl();
            if (viewerUrl == null) return null;

            if (Equals(TfsChangeSet.TfsRepository.Version, "2010"))
                return viewerUrl + "/history.aspx?item=" + ItemId.ToString();

            // Hosted Git history uses the query-string form with version=GC plus the full SHA and
            // the URL-encoded path, instead of the fragment form from GetUrl.
            if (TfsChangeSet.IsGitChangeSet && TfsChangeSet.TfsRepository.HostedTfs)
                return viewerUrl + "?version=GC" + TfsChangeSet.GitSha + "&path=" + HttpUtility.UrlEncode(this.Path) + "&_a=history";

            return GetUrl(viewerUrl, "history");
        }

        /// <summary>
        /// Picks the commit or changeset form from whether the parent has a Git SHA. Example TFVC:
        /// viewer V, TfsId 7, Path "$/a b", type "contents" gives
        /// "V/changeset/7#path=%24%2fa+b&amp;_a=contents".
        /// </summary>
        private string GetUrl(string viewerUrl, string urlType)
        {
            if (TfsChangeSet.IsGitChangeSet)
            {
                return $"{viewerUrl}/commit/{TfsChangeSet.GitSha}#path={HttpUtility.UrlEncode(Path)}&_a={urlType}";
            }
            else
            {
                return string.Format("{0}/changeset/{1}#path={2}&_a={3}", viewerUrl, TfsChangeSet.TfsId, HttpUtility.UrlEncode(Path), urlType);
            }
        }

        /// <summary>
        /// Tests flags in a fixed priority order and returns on the first hit. Add|Edit gives ADD,
        /// Branch|Merge gives BRANCH, and Rename|Edit gives EDIT. ENCODING is never returned; a
        /// value with none of the tested flags gives UNKNOWN.
        /// </summary>
        private static int ToChangeType(ChangeType type)
        {
            if ((type & ChangeType.Branch) != 0) return BRANCH;
            if ((type & ChangeType.Merge) != 0) return MERGE;
            if ((type & ChangeType.Add) != 0) return ADD;
            if ((type & ChangeType.Edit) != 0) return EDIT;
            if ((type & ChangeType.Rename) != 0) return RENAME;
            if ((type & ChangeType.Delete) != 0) return DELETE;
            if ((type & ChangeType.Undelete) != 0) return UNDELETE;
            if ((type & ChangeType.Lock) != 0) return LOCK;
            if ((type & ChangeType.Rollback) != 0) return ROLLBACK;
            if ((type & ChangeType.SourceRename) != 0) return SOURCE_RENAME;

            return UNKNOWN;
        }

        /// <summary>
        /// Id is not copied, so the copy becomes a new row owned by newChangeSet.
        /// </summary>
        public TfsChange Clone(TfsChangeSet newChangeSet)
        {
            return new TfsChange
                   {
                       IsFile = IsFile,
                       ItemId = ItemId,
                       Path = Path,
                       TfsChangeSet = newChangeSet,
                       Type = Type
                   };
        }
    }
}
