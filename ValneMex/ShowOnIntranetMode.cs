namespace ValneMex
{
    /// <summary>
    /// Show on intranet mode.
    /// </summary>
    public enum ShowOnIntranetMode : int
    {
        /// <summary>
        /// Disabled.
        /// </summary>
        Disabled = 0,

        /// <summary>
        /// Requires Developer Options checkbox.
        /// </summary>
        Developer = 1,

        /// <summary>
        /// Always show trusted web sites.
        /// </summary>
        Enabled = 2
    }
}
