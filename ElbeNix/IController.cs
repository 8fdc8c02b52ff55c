using System;
using ValneMex;

namespace ElbeNix
{
    /// <summary>
    /// Defines the procedural interface for performing BrowserSafe Manager product actions.
    /// The implementation will:
    ///     -Control the base access to a Container Host machine.
    ///     -Update both the UI and connected processes during its operation.
    ///     -Manage access to the SDK methods for the underlying products.
    /// </summary>
    internal interface IController
    {
        #region Properties
        /// <summary>
        /// Access the list of security events; permitting the main UI to display metadata contents to the user
        /// </summary>
        System.Collections.ObjectModel.ReadOnlyCollection<SecurityFile> SecurityTableList { get; }

        /// <summary>
        /// Boolean indicator that the developer license is active.
        /// </summary>
        bool IsDeveloperKeyActive { get; }

        /// <summary>
        /// Boolean indicator that the currently active product license allows Management Console
        /// to perform the Save &amp; Clone actions.
        /// </summary>
        /// <returns>TRUE if the currently active product license allows Management Console to perform the Save &amp; Clone actions; otherwise FALSE.</returns>
        bool CanTemplate { get; }
        #endregion

        #region Synchronized UI Support
        /// <summary>
        /// Begin collecting window state information into memory.
        /// </summary>
        void StartFetchingState();

        /// <summary>
        /// Free memory up with the completed window state information.
        /// </summary>
        void FinishFetchingState();

        /// <summary>
        /// Tell controls that will use fetched state to update themselves.
        /// </summary>
        /// <param name="update">Collection of control indicators.</param>
        void SetUpdating(params ControlUpdate[] update);
        #endregion

        /// <summary>
        /// Write the given text to the log.
        /// </summary>
        /// <param name="text">The text to write.</param>
        void WriteTextToLog(string text);

        #region Requests
        /// <summary>
        /// Execute a request by the user to clear the error report temporary files.
        /// </summary>
        bool ClearLogFiles();
        /// <summary>
        /// Execute a request by the user to apply a new license key.
        /// </summary>
        /// <param name="licenseKey">The new license key.</param>
        /// <param name="state">An indication of the user's desired next container initialization state.</param>
        bool ApplyLicense(string licenseKey, ValneMex.BrUserState state);
        /// <summary>
        /// Execute a request to change the user's container initialization state.
        /// </summary>
        /// <param name="state">An indication of the user's desired next container initialization state.</param>
        bool InitializationRequest(ValneMex.BrUserState state);

        /// <summary>
        /// Takes no BrUserState, unlike InitializationRequest and EnableDisableRequest, and reports
        /// its result as a bool like the other requests in this region.
        /// </summary>
        bool RestartRequest();

        /// <summary>
        /// Returns void, so it gives the caller no result to check, unlike RestartRequest and the
        /// other bool-returning requests.
        /// </summary>
        void StartRequest();

        /// <summary>
        /// Execute a request to change the user's container initialization state.
        /// </summary>
        /// <param name="state">An indication of the user's desired next container initialization state.</param>
        bool EnableDisableRequest(ValneMex.BrUserState state);

        /// <summary>
        /// Execute a request to set the OEM activation form.
        /// </summary>
        /// <param name="addToStartMenu">True if the Start Menu link is wanted.</param>
        bool ActivateRequest(bool addToStartMenu, bool enableCloudUpload);

        /// <summary>
        /// Execute a request to save an error report.
        /// </summary>
        bool SaveErrorReport();

        /// <summary>
        /// Execute a request to send an error report.
        /// </summary>
        bool SendErrorReport();

        /// <summary>
        /// Execute a request to update the policy state.
        /// The local machine will attempt a communication with the configured BMS, and either use a new policy
        /// (if the policy checksum has changed), or simply update the state and continue using the same policy.
        /// </summary>
        void RequestRemoteManagementUpdate();
        #endregion

        /// <summary>
        /// Boolean indicator that a User has accepted the OEM Privacy Policy
        /// </summary>
        /// <returns>TRUE if the currently logged User has activated cloud uploading during the OEM privacy form prompt; otherwise FALSE.</returns>
        bool IsProductActivated();

        /// <summary>
        /// Launch an updated instance of the BrowserSafe Status Monitor process
        /// </summary>
        void LaunchStatusMonitor();
        /// <summary>
        /// Launch the BrowserSafe help file with an optional topic
        /// </summary>
        void LaunchHelpPage(string topic);
        /// <summary>
        /// Launch the BrowserSafe help file's About chm topic
        /// </summary>
        void LaunchAboutPage();
        /// <summary>
        /// Launch the BrowserSafe help file's Privacy Policy chm topic
        /// </summary>
        void LaunchPrivacyPolicy();

        /// <summary>
        /// Asks the container to re-scan the machine specs.
        /// </summary>
        void RescanMachineSpec();
    }
}
