namespace ValneMex
{
    /// <summary>
    /// Configuration update status.
    /// </summary>
    public enum ConfigUpdateStatus : int
    {
        /// <summary>
        /// Not initialized yet.
        /// </summary>
        ConfigUpdateUnknown = -1,
        
        /// <summary>
        /// Last update was successful.
        /// </summary>
        ConfigUpdateSuccess = 0,

        /// <summary>
        /// Last update failed.
        /// </summary>
        ConfigUpdateApplicationFailed = 1,

        /// <summary>
        /// Last update failed due to network issues.
        /// </summary>
        ConfigUpdateNetworkError = 2
    }
}
