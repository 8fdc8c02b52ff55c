namespace ValneMex
{
    /// <summary>
    /// Firefox support modes.
    /// </summary>
    public enum BrowserFirefoxSupport : int
    {
        /// <summary>
        /// Autodetect as "enabled".
        /// </summary>
        BrowserFirefoxHostAutoDetect = -1,

        /// <summary>
        /// Browser mode: disabled
        /// </summary>
        BrowserFirefoxDisabled = 0,

	    /// <summary>
        /// Browser mode: enabled
        /// </summary>
        BrowserFirefoxEnabled = 1,

        /// <summary>
        /// Browser mode: Install and manage the browser in the guest image.
        /// </summary>
        BrowserFirefoxInstallInGuest = 2
    }
}
