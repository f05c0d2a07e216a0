namespace Zentanex.Unity.Communication.Client
{
    /// <summary>
    /// Determines the refresh mode when a conflict occurs
    /// </summary>
    public enum RefreshMode : byte
    {
        /// <summary>
        /// Client data values overwrite current store.
        /// </summary>
        ClientWins = 0,

        /// <summary>
        /// Conflicts are discarded(refresh)
        /// </summary>
        StoreWins = 1
    }
}
