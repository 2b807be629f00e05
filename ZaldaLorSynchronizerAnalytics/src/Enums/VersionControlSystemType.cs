/*
 * Tells Git from TFVC; ChangeSetEvent fixes TFVC and CommitEvent fixes Git.
 */
using System.Runtime.Serialization;

namespace ZaldaLor.Synchronizer.Analytics.Enums
{
    public enum VersionControlSystemType
    {
        [EnumMember(Value = "git")]
        Git,
        [EnumMember(Value = "tfvc")]
        TFVC
    }
}
