namespace ElbeNix
{
    /// <summary>
    /// The individual controls in the main window that may update themselves when their specific entity is updated (such as when the license changes).
    /// </summary>
    internal enum ControlUpdate
    {
        /// <summary>
        /// Passed in SetUpdating's params array to name which controls refresh from fetched state.
        /// </summary>
        DocCounters,
        License,
        Policy,
        Settings,
        Security,
        Support
    }
}
