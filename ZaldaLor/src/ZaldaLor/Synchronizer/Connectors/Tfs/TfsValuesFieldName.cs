/*
 * Keeps TFS field reference names as compile-time constants, so the history, revision, change,
 * state and reason fields are each spelled once. ResolvedReason sits under the
 * Microsoft.VSTS.Common prefix rather than System.
 */
namespace ZaldaLor.Synchronizer.Connectors.Tfs
{
    public static class TfsValuesFieldName
    {
        public const string HISTORY = "System.History";
        public const string REV = "System.Rev";
        public const string CHANGED_BY = "System.ChangedBy";
        public const string CHANGED_DATE = "System.ChangedDate";
        public const string STATE = "System.State";
        public const string RESOLVED_REASON = "Microsoft.VSTS.Common.ResolvedReason";
        public const string REASON = "System.Reason";

    }
}
