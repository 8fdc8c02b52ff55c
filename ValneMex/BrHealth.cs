namespace ValneMex
{
    /// <summary>
    /// Browser Representative/Injector health.
    /// </summary>
    public enum BrHealth : int
    {
        /// <summary>
        /// All is well
        /// </summary>
        Functional = 0,

        /// <summary>
        /// Degraded (BMS, etc.)
        /// </summary>
        Warnings = 1,

        /// <summary>
        /// The system is doing something that prevents the browser from opening
        /// </summary>
        Maintenance = 2,

        /// <summary>
        /// The system is performing maintenance that is required for the browser to start
        /// </summary>
        MaintenanceRunning = 3,

        /// <summary>
        /// Browser representative is disabled.
        /// </summary>
        Disabled = 4,

        /// <summary>
        /// Browser Representative encountered an error and is inactive.
        /// </summary>
        Error = 5,

        /// <summary>
        /// Browser Representative is not communicating or its status is not known.
        /// </summary>
        Unknown = 6
    }

    /// <summary>
    /// The reason BR is disabled.
    /// </summary>
    public enum BrHealthDisabledReason : int
    {
        /// <summary>
        /// Unknown or not available.
        /// </summary>
        None = 0,

        /// <summary>
        /// Unlicensed.
        /// </summary>
        Unlicensed = 1,

        /// <summary>
        /// Disabled by the administrator.
        /// </summary>
        Administration = 2
    };

    /// <summary>
    /// The reason a warning is being shown.
    /// </summary>
    public enum BrHealthWarningReason : int
    {
        /// <summary>
        /// Unknown or not available.
        /// </summary>
        None = 0,

        /// <summary>
        /// The Browser Representative encountered an error while take solo ownership
        /// of the host system to set up the environment for the isolated browser.
        /// </summary>
        InitFailed = 1,

        /// <summary>
        /// The host OS initialization is advertised, but we could not gain control of the machine to perform
        /// our customizations. Our system was busy (this should be temporary) or another product appears to have
        /// taken control of the OS (this should be permanent). Either way, the browser should be functional, but
        /// our policies have not taken effect yet.
        /// </summary>
        InitBlocked = 2,

        /// <summary>
        /// The policies we grabbed from virtual appliance while during init have failed to
        /// apply.
        /// </summary>
        PolicyApplyFailed = 3,

        /// <summary>
        /// Cumulative upgrade is awaiting reboot.
        /// </summary>
        UpgradeAwaitingReboot = 4
    }
}
