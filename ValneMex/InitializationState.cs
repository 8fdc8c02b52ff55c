namespace ValneMex
{
    /// <summary>
    /// Initialization state.
    /// </summary>
    public enum InitializationState : int
    {
        /// <summary>
        /// When we don't know / can't communicate with BR.
        /// </summary>
        Unknown = 0,

        /// <summary>
        /// Not initializing.
        /// </summary>
        NotInitializing = 1,

        /// <summary>
        /// Initializing the current user.
        /// </summary>
        InitializingCurrentUser = 2,

        /// <summary>
        /// Initializing a user that isn't logged in.
        /// </summary>
        InitializingOtherUser = 3
    }
}
