namespace ValneMex
{
    /// <summary>
    /// The various tray icon states.
    /// </summary>
    public enum TrayStateType : int
    {
        /// <summary>
        /// The import/export service is running. Tray icon will operate in a slimmer grayed out mode.
        /// </summary>
        SystemConfiguring = 0,

        /// <summary>
        /// Everything is normal.
        /// </summary>
        Running = 1,

        /// <summary>
        /// Something requires attention.
        /// </summary>
        ActionRequired = 2
    }
}
