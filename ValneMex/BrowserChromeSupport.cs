namespace ValneMex
{
    /// <summary>
    /// Chrome support modes.
    /// </summary>
    public enum BrowserChromeSupport : int
    {
        /// <summary>
        /// Autodetect as "enabled" if on the client or "install in guest" if on the host.
        /// </summary>
        BrowserChromeHostAutoDetect = -1,

        /// <summary>
        /// Browser mode: disabled
        /// </summary>
        BrowserChromeDisabled = 0,

	    /// <summary>
        /// Browser mode: enabled
        /// </summary>
        BrowserChromeEnabled = 1,

        /// <summary>
        /// Browser mode: Install and manage the browser in the guest image.
        /// </summary>
        BrowserChromeInstallInGuest = 2
    }
}
