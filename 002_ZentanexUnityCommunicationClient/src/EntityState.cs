namespace Zentanex.Unity.Communication.Client
{
    /// <summary>
    /// Describes the impending state for this change tracker entry.
    /// </summary>
    public enum EntityState : byte
    {
        /// <summary>
        /// Entity Added state.
        /// </summary>
        Added = 0,

        /// <summary>
        /// Entity Changed state.
        /// </summary>
        Changed = 1,

        /// <summary>
        /// Entity Deleted state.
        /// </summary>
        Deleted = 2,

        /// <summary>
        /// Entity Unchanged state.
        /// </summary>
        Unchanged = 3,
    }
}
