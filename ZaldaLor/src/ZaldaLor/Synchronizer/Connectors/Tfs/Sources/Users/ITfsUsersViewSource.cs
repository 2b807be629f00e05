namespace ZaldaLor.Synchronizer.Connectors.Tfs.Sources.Users
{
    /// <summary>
    /// Users shown in the views; read anew on each call.
    /// </summary>
    public interface ITfsUsersViewSource : ITfsUsersSource
    {
    }
}
