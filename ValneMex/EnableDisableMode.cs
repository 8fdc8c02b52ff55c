namespace ValneMex
{
    /// <summary>
    /// Enable / disable mode.
    /// </summary>
    public enum EnableDisableMode : int
    {
        /// <summary>
        /// None
        /// </summary>
        None = 0,

        /// <summary>
        /// Administrators
        /// </summary>
        Admins = 1,

        /// <summary>
        /// Users
        /// </summary>
        Users = 2
    }
}
