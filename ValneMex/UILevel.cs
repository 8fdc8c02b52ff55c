namespace ValneMex
{
    /// <summary>
    /// UI display options.
    /// </summary>
    public enum UILevel: int
    {
        /// <summary>
        /// No dialogs.
        /// </summary>
        NoDialogs = 1,

        /// <summary>
        /// Critical dialogs.
        /// </summary>
        CriticalDialogs = 2,

        /// <summary>
        /// Major dialogs.
        /// </summary>
        MajorDialogs = 3,

        /// <summary>
        /// Minor dialogs.
        /// </summary>
        MinorDialogs = 4,

        /// <summary>
        /// Max UI.
        /// </summary>
        MaxUI = 5
    }
}
