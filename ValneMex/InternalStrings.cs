/*
 * Gathers the fixed strings the rest of the program shares: relative paths to helper executables
 * and a page, the command-line arguments for some of them, registry key paths and value names,
 * file extensions and search patterns, and help topic identifiers for tabs, states and blocking
 * conditions. Every member is a const string, so nothing here runs or holds state. Some values are
 * built from others, and some repeat the same text literally. Edits must therefore be kept in step
 * across related members, as noted where they occur.
 */
using System;

namespace ValneMex
{
    /// <summary>
    /// Holds only const members, so there is no instance state. C# copies const values into each
    /// place that uses them, so another assembly reading these keeps the old text until it is
    /// rebuilt.
    /// </summary>
    public class InternalStrings
    {
        /// <summary>
        /// Executable paths have no drive letter or leading separator, so they resolve against
        /// whatever base directory the caller joins them to. Each doubled backslash is an escape
        /// that yields one separator in the actual string.
        /// </summary>
        public const String BrReporterPath = "servers\\BrReporter.exe";
        public const String BrReporterAutomatedSwitch = "--automated";

        public const String BrLogMgrPath = "servers\\BrLogMgr.exe";
        /// <summary>
        /// Ends in '=' with no trailing space, so the archive path is appended directly. For
        /// example, appending C:\t\logs.zip yields zip --output_zip=C:\t\logs.zip.
        /// </summary>
        public const String BrLogMgrZipArgs = "zip --output_zip=";
        /// <summary>
        /// Both keep counts are 0, so the rotate command is asked to keep no log files and no
        /// dumps.
        /// </summary>
        public const String BrLogMgrClearLogArgs = "rotate --files_to_keep=0 --dumps_to_keep=0";

        public const String ElbeNixPath = "servers\\ElbeNix.exe";
        public const String BellaLiaPath = "servers\\BellaLia.exe";
        public const String BrSecurityAlertInspectorPath = "servers\\BrSecurityAlertInspector.exe";
        public const String BrDownloadManagerPath = "servers\\BrDownloadManager.exe";
        public const String BrSecureBrowserPath = "servers\\chrome.exe";
        public const String BrRemoteManagementPath = "servers\\BrRemoteManagement.exe";
        /// <summary>
        /// Holds two switches separated by a space. It has to go in as part of an argument line;
        /// passed as one quoted argument, it would arrive as a single switch.
        /// </summary>
        public const String BrRemoteManagementPolicyArgs = "--update-status-and-policy --jsonpipe";

        public const String AboutPagePath = "servers\\About\\about.html";
        public const String OEMPrivacyPolicyURL = "http://www.oem-vendor.example/privacy/ww-privacy.html";

        public const String HelpPageServerURL = "https://help.vendor-online.example";
        public const String HelpPageVersion = "v4.0.2";
        public const String HelpPageFileName = "help.html";

        /// <summary>
        /// The same version text appears literally inside VersionRegistryKey,
        /// HKLMVersionedProductKey and all three HKCU state keys. None of those is built from this
        /// constant, so a version change must edit each of them by hand.
        /// </summary>
        public const String Version = "4.0.4.511";
        public const String VersionType = "";
        public const String VersionRegistryKey = "Software\\Bralara\\vSentry\\4.0.4.511\\Version";
        public const String VersionRegistryKey_Version = "Version";
        public const String VersionRegistryKey_Build = "Build";

        /// <summary>
        /// These keys carry no version segment, so their paths stay the same from one release to
        /// the next, unlike the versioned keys below.
        /// </summary>
        public const String HKLMUnversionedSystemKey = "System\\CurrentControlSet\\services\\BrService";
        public const String HKLMUnversionedStateKey = "Software\\Bralara\\vSentry\\State";
        public const String HKLMApplicationSupportKey = "Software\\Bralara\\ApplicationSupport";

        public const String HKLMVersionedProductKey = "Software\\Bralara\\vSentry\\4.0.4.511";
        /// <summary>
        /// Built by concatenation, so both this key and the exit-code key follow
        /// HKLMVersionedProductKey automatically: the product key plus \State, and the product key
        /// plus \axExitCode.
        /// </summary>
        public const String HKLMStateRegistryKey = InternalStrings.HKLMVersionedProductKey + "\\State";
        public const String HKLMAXExitCodeKey = InternalStrings.HKLMVersionedProductKey + "\\axExitCode";

        /// <summary>
        /// These three are full literals rather than concatenations, although the last two are the
        /// first with \Downloads and \Opening appended. An edit to one must be mirrored in the
        /// other two.
        /// </summary>
        public const String HKCUStateRegistryKey = "Software\\Classes\\Local Settings\\Software\\Bralara\\vSentry\\4.0.4.511\\State";
        public const String HKCUStateRegistryKey_Downloads = "Software\\Classes\\Local Settings\\Software\\Bralara\\vSentry\\4.0.4.511\\State\\Downloads";
        public const String HKCUStateRegistryKey_Opening = "Software\\Classes\\Local Settings\\Software\\Bralara\\vSentry\\4.0.4.511\\State\\Opening";

        /// <summary>
        /// Uses the WPF pack component form (/assembly;component/folder/). The trailing slash lets
        /// a caller append an image file name directly.
        /// </summary>
        public const String DesktopConsoleImagePath = "/ElbeNix;component/Images/";

        public const String BrSecurityInfoPath = "Bralara\\vSentry\\BrMVData\\Security\\Events";
        /// <summary>
        /// A wildcard search pattern, unlike ZipExtension and the partial-download suffixes, which
        /// are bare extensions beginning with a dot.
        /// </summary>
        public const String SecurityFileExt = "*.xevts";

        public const String StateKey_InstallDir = "InstallDir";
        public const String StateKey_UnversionedInstallDir = "UnversionedInstallDir";
        public const String StateKey_FileSize = "filesize";
        public const String StateKey_TargetPath = "targetpath";
        public const String StateKey_TempPath = "temppath";
        public const String StateKey_Origin = "origin";
        public const String StateKey_BrowserType = "browsertype";

        public const String WWWPrefix = "www.";
        public const String FILEPrefix = "file://";
        public const String ZipExtension = ".zip";

        public const String LogPath = "Bralara\\vSentry\\Logs";
        public const String vSentryBuiltInLicense = "<BUILT_IN_LICENSE_KEY>";
        /// <summary>
        /// The two partial suffixes don't overlap in an ends-with check: a name ending in .partial
        /// does not end in .part. Each suffix therefore has to be tested on its own.
        /// </summary>
        public const String DownloadPartialExtension = ".partial";
        public const String DownloadPartialExtensionFirefox = ".part";
        public const String CmdExe = "cmd";
        public const String BrowserType_Firefox = "firefox";
        public const String ChromeDownloadFinished = "finished";
        /// <summary>
        /// The icon locations are relative key paths ending in DefaultIcon with no root prefix, so
        /// the caller decides which root they are opened under.
        /// </summary>
        public const String ChromeIconPathLocation = "ChromeHTML\\DefaultIcon";
        public const String FirefoxIconPathLocation = "FirefoxHTML\\DefaultIcon";
        public const String InternetExplorerIconPathLocation = "IE.AssocFile.HTM\\DefaultIcon";


        /// <summary>
        /// Only the values are compiled into callers. Renaming a constant changes nothing at run
        /// time, but changing a value changes every place it is used.
        /// </summary>
        public const String HelpTopicTabStatus = "StatusTab";
        public const String HelpTopicTabSettings = "SettingsTab";
        public const String HelpTopicTabSecurityAlerts = "SecurityAlertsTab";
        public const String HelpTopicTabSupport = "SupportTab";
        public const String HelpTopicStateUnknown = "MessageStateUnknown";
        public const String HelpTopicStateRunning = "MessageStateRunning";
        public const String HelpTopicStateRunningSuspended = "MessageStateRunningSuspended";
        public const String HelpTopicStateDisabled = "MessageStateDisabled";
        public const String HelpTopicStateStopped = "MessageStateStopped";
        public const String HelpTopicStateNoTemplate = "MessageStateNoTemplate";
        public const String HelpTopicStateBlocked = "MessageStateBlocked";
        public const String HelpTopicStateCheckingRequirement = "MessageStateCheckingRequirement";
        public const String HelpTopicStateCheckingStatus = "MessageStateCheckingStatus";
        public const String HelpTopicStatePendingAutoUpdates = "MessageStatePendingAutoUpdates";
        public const String HelpTopicStateForegroundTemplating = "MessageStateFgTemplating";
        public const String HelpTopicStateForegroundTemplatingPaused = "MessageStateFgTemplatingPaused";
        public const String HelpTopicStateBackgroundTemplating = "MessageStateBgTemplating";
        public const String HelpTopicStateBackgroundTemplatingPaused = "MessageStateBgTemplatingPaused";
        /// <summary>
        /// Has the same value as HelpTopicStateBlocked, so both constants lead to one topic, and
        /// code that compares values cannot tell them apart.
        /// </summary>
        public const String HelpTopicBlockedGeneric = "MessageStateBlocked";
        public const String HelpTopicBlockedVTxNotCapable = "MessageVTxNotCapable";
        public const String HelpTopicBlockedVTxDisabled = "MessageVTxDisabled";
        public const String HelpTopicBlockedEPTDisabled = "MessageEPTDisabled";
        public const String HelpTopicBlockedNotEnoughMemory = "MessageNotEnoughMemory";
        public const String HelpTopicBlockedPAENotSupported = "MessagePAENotSupported";
        public const String HelpTopicBlockedPAEDisabled = "MessagePAEDisabled";
        public const String HelpTopicBlockedHyperVEnabled = "MessageHyperVEnabled";
        public const String HelpTopicBlockedNoKB3033929 = "MessageNoKB3033929";
        public const String HelpTopicBlockedUnsupportedAMDCPU = "MessageUnsupportedAMDCPU";
        public const String HelpTopicBlockedAXMissingRequirement = "MessageAXMissingRequirement";
        public const String HelpTopicBlockedAXMissingEFI = "MessageAXMissingEFI";
        public const String HelpTopicBlockedAXMissingWin10 = "MessageAXMissingWin10";
        public const String HelpTopicBlockedAXMissingSupportedCPU = "MessageAXMissingSupportedCPU";
        public const String HelpTopicBlockedAXMissingSecureBootSignature = "MessageAXMissingSecureBootSignature";
        public const String HelpTopicBlockedAXMissingVMCSShadow = "MessageAXMissingVMCSShadow";
        public const String HelpTopicBlockedInternalError = "MessageInternalError";
        public const String HelpTopicBlockedNotEnoughDisk = "MessageNotEnoughDisk";
        public const String HelpTopicBlockedUnlicensed = "MessageUnlicensed";
        public const String HelpTopicBlockedWindowsUpdateRebootPending = "MessageWindowsUpdateRebootPending";
        public const String HelpTopicBlockedWindowsUpdateInProgress = "MessageWindowsUpdateInProgress";
        public const String HelpTopicBlockedVSSServiceDisabled = "MessageVSSServiceDisabled";
        public const String HelpTopicBlockedActiveinAnotherSession = "MessageActiveinAnotherSession";
        public const String HelpTopicBlockedNotEnoughFreeMemory = "MessageNotEnoughFreeMemory";
        public const String HelpTopicBlockedMicroVMLoadError = "MessageMicroVMLoadError";
        public const String HelpTopicBlockedvSentryRebootPending = "MessagevSentryRebootPending";
        public const String HelpTopicBlockedVBAMissing = "MessageVBAMissing";
        public const String HelpTopicBlockedWindowsUpdatesMissing = "MessageWindowsUpdatesMissing";
        public const String HelpTopicBlockedWindowsLangPackMissing = "MessageWindowsLangPackMissing";
        public const String HelpTopicBlockedShadowCopyProviderDisabled = "MessageShadowCopyProviderDisabled";
        public const String HelpTopicBlockedUnsupportedUserLanguage = "MessageUnsupportedUserLanguage";
        public const String HelpTopicBlockedGladinetAlreadyInstalled = "MessageGladinetAlreadyInstalled";
        public const String HelpTopicBlockedOfficeUiLangPackMissing = "MessageOfficeUiLangPackMissing";
        public const String HelpTopicBlockedOfficeNotActivated = "MessageOfficeNotActivated";
        public const String HelpTopicBlockedWindowsOsIncompatible = "MessageWindowsOsIncompatible";
        public const String HelpTopicBlockedAXInstallError = "MessageAXInstallError";
        public const String HelpTopicBlockedAXBlockingUxen = "MessageAXBlockingUxen";
        public const String HelpTopicBlockedAXSuspendBitLocker = "MessageAXSuspendBitLocker";
        public const String HelpTopicBlockedAXTestBootFail = "MessageAXTestBootFail";
        public const String HelpTopicBlockedAXFastBootBug = "MessageAXFastBootBug";
        public const String HelpTopicBlockedAXBcdBootFail = "MessageAXBcdBootFail";
        public const String HelpTopicLastInitCancelled = "MessageLastInitCancelled";
        public const String HelpTopicLastInitFailed = "MessageLastInitFailed";
        public const String HelpTopicLastInitUnsuccessful = "MessageLastInitUnsuccessful";
        public const String HelpTopicLastInitBlocked = "MessageLastInitBlocked";
        public const String HelpTopicUpgradeAwaitingReboot = "MessageUpgradeAwaitingReboot";
        public const String HelpTopicLicenseRequired = "MessageLicenseRequired";
        /// <summary>
        /// The value leaves out the word Last that appears in the constant's name; only the value
        /// reaches callers.
        /// </summary>
        public const String HelpTopicPolicyLastApplyFailed = "MessagePolicyApplyFailed";
    }


}
