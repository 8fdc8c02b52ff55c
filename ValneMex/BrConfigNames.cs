/*
 * Holds the string keys under which product settings are stored and read, grouped by dotted
 * prefixes such as Browser, UserInteraction, vSentry, MimeHandler and BMS. It also turns a
 * management-server connectivity status into one user-facing line. The keys are plain constants
 * with no lookup logic; code that reads or writes a setting passes one of these strings.
 * BMSStatusToSingleUserString picks a message by testing status flags through ContainsBit in a
 * fixed priority order, and takes all its text from the localized resources.
 */
namespace ValneMex {
    /// <summary>
    /// Only constants and static members are declared, so nothing here needs an instance. The key
    /// strings are the contract with the stored configuration: changing one makes callers read or
    /// write a different setting.
    /// </summary>
    public class BrConfigNames {
        /// <summary>
        /// These are const fields, so the compiler copies each string into every caller; a changed
        /// value reaches another assembly only after that assembly is rebuilt.
        /// </summary>
        public const string IsOEMProduct = "IsOEMProduct";

        public const string LogLevel = "LogLevel";

        // Advanced protection
        public const string AdvancedProtectionEnabled = "AdvancedProtectionEnabled";

        public const string CloudUploadEnabled = "CloudUploadEnabled";

        /// <summary>
        /// Keys use dots to group related settings under a shared prefix; this one is the LAVA
        /// prefix with Enabled as its leaf.
        /// </summary>
        public const string LAVA_Enabled = "LAVA.Enabled";

        public const string Reporting_Enabled = "Reporting.Enabled";

        // Browsers
        public const string Browser_IE = "Browser.IE";
        public const string Browser_Chrome = "Browser.Chrome";
        public const string Browser_ChromeRedirect = "Browser.ChromeRedirect";
        public const string Browser_ChromeShouldExtractIcon = "Browser.ChromeShouldExtractIcon";
        public const string Browser_Firefox = "Browser.Firefox";
        public const string Browser_TreatIEIntranetZoneAsIntranet = "Browser.TreatIEIntranetZoneAsIntranet";
        public const string Browser_TrustIntranetSites = "Browser.TrustIntranetSites";
        public const string Browser_TrustSitesInIETrustedZone = "Browser.TrustSitesInIETrustedZone";
        public const string Browser_EnableCookies = "Browser.EnableCookies";
        public const string Browser_CookiesNonTLDAccessMode = "Browser.CookiesNonTLDAccessMode";
        public const string Browser_IntranetSites = "Browser.IntranetSites";
        public const string Browser_TrustedSites = "Browser.TrustedSites";
        public const string Browser_CloudSaaSSites = "Browser.CloudSaaSSites";
        /// <summary>
        /// The constant name does not match its key: the stored setting is
        /// Browser.LinkedTabPlacementMode, so search for that string when tracing where placement
        /// is read.
        /// </summary>
        public const string Browser_PlacementSetting = "Browser.LinkedTabPlacementMode";
        public const string Browser_MaxDownloadIdleTimeMS = "Browser.MaxDownloadIdleTimeMS";
        public const string Browser_CloseDownloadDialogOnCompletion = "Browser.CloseDownloadDialogOnCompletion";

        /// <summary>
        /// These three keys sit under the LAVA.Cloud prefix rather than Browser, even though their
        /// constant names start with Browser_.
        /// </summary>
        public const string Browser_WebRepTopEnable = "LAVA.Cloud.WebReputation.Top.Enable";
        public const string Browser_WebRepHistoryEnable = "LAVA.Cloud.WebReputation.History.Enable";
        public const string Browser_WebConfigTrustedEnable = "LAVA.Cloud.WebConfiguration.Trusted.Enable";

        // UserInteraction
        public const string UserInteraction_ShowFeatures = "UserInteraction.ShowFeatures";
        public const string UserInteraction_ShowLAVA = "UserInteraction.ShowLAVA";
        public const string UserInteraction_ShowRestartButton = "UserInteraction.ShowRestartButton";
        public const string UserInteraction_ShowStartTimer = "UserInteraction.ShowStartTimer";
        public const string UserInteraction_ShowStatusMonitor = "UserInteraction.ShowStatusMonitor";
        public const string UserInteraction_ShowOnIntranet = "UserInteraction.ShowOnIntranet";
        public const string UserInteraction_LastActivateReminderTime = "UserInteraction.LastActivateReminderTime";
        public const string UserInteraction_ActivateDontRemindAgain = "UserInteraction.ActivateDontRemindAgain";
        public const string UserInteraction_ActivateReminderInterval = "UserInteraction.ActivateReminderInterval";
        public const string UserInteraction_DisabledReminderInterval = "UserInteraction.DisabledReminderInterval";
        public const string UserInteraction_AllowSecureBrowserInStartMenu = "UserInteraction.AllowSecureBrowserInStartMenu";

        // UIBackend
        public const string UIBackend_UseEvents = "UIBackend.UseEvents";

        // vSentry
        public const string vSentryAllowUntrustedAccessDuringInitialization = "vSentry.AllowUntrustedAccessDuringInitialization";
        public const string vSentryDesktopConsoleShowChangeSettingsPage = "vSentry.DesktopConsoleShowChangeSettingsPage";

        public const string vSentryHardDisabled = "vSentry.HardDisabled";
        public const string vSentryExplicitlyDisabled = "vSentry.ExplicitlyDisabled";
        public const string vSentry_AllowDisableFromConsole = "vSentry.AllowDisableFromConsole";

        // Status Monitor (HeliosHoverWindow)
        public const string StatusMonitorMode = "StatusMonitor.DebugMode";
        public const string StatusMonitorAlwaysOnTop = "StatusMonitor.AlwaysOnTop";
        public const string StatusMonitorAllowLAVATrace = "StatusMonitor.AllowLAVATrace";

        // Containment
        public const string ContainmentEnabled = "Containment.Enabled";
        public const string ContainmentOnIntranet = "Containment.OnIntranet";
        public const string ContainmentEnableIntranetDetection = "Containment.EnableIntranetDetection";

        // LCM
        public const string LCM_UserCanCreateTemplate = "LCM.UserCanCreateTemplate";

        // MimeHandler
        public const string MimeHandlerExecutableEscapeOut = "MimeHandler.Executable.EscapeOut";
        public const string MimeHandlerWordEscapeOut = "MimeHandler.Winword.EscapeOut";
        public const string MimeHandlerPowerpntEscapeOut = "MimeHandler.Powerpnt.EscapeOut";
        public const string MimeHandlerExcelEscapeOut = "MimeHandler.Excel.EscapeOut";
        public const string MimeHandlerAcrobatEscapeOut = "MimeHandler.Acrobat.EscapeOut";
        public const string MimeHandlerPhotoviewerEscapeOut = "MimeHandler.Photoviewer.EscapeOut";
        public const string MimeHandlerWmplayerEscapeOut = "MimeHandler.Wmplayer.EscapeOut";
        public const string MimeHandlerZipEscapeOut = "MimeHandler.Zip.EscapeOut";
        public const string MimeHandlerOtherEscapeOut = "MimeHandler.Other.EscapeOut";

        public const string MimeHandlerWinwordInstalledOnHost = "MimeHandler.Winword.InstalledOnHost";
        public const string MimeHandlerExcelInstalledOnHost = "MimeHandler.Excel.InstalledOnHost";
        public const string MimeHandlerPowerpntInstalledOnHost = "MimeHandler.Powerpnt.InstalledOnHost";

        // Untrusted
        public const string UntrustedEnabled = "Untrusted.Enabled";
        public const string UntrustedFileSystems = "Untrusted.FileSystems";
        public const string UntrustedOutlookAttachmentTrustLevel = "Untrusted.OutlookAttachmentTrustLevel";

        // Management Server
        public const string BMS_ServerUrl = "BMS.ServerUrl";
        public const string BMS_UpdateInterval = "BMS.UpdateInterval";
        public const string BMS_ConnectionStatus = "BMS.ConnectionStatus";
        public const string BMS_LastStatusCallTime = "BMS.LastStatusCallTime";
        public const string BMS_LastPolicyPullAttemptStatus = "BMS.LastPolicyPullAttemptStatus";
        public const string BMS_LastPolicyChangedTime = "BMS.LastPolicyChangedTime";
        /// <summary>
        /// The stored keys for the last policy name and URL say LastPulled, unlike their constant
        /// names.
        /// </summary>
        public const string BMS_LastPolicyName = "BMS.LastPulledPolicyName";
        public const string BMS_LastPolicyURL = "BMS.LastPulledPolicyURL";
        public const string BMS_LastGroupName = "BMS.LastGroupName";
        public const string BMS_OEMFingerprint = "BMS.OEMFingerprint";

        // product activation
        public const string IsProductActivated = "Installer.IsProductActivated";

        /// <summary>
        /// Returns exactly one localized line for a connectivity status. An exact Unknown value is
        /// handled first. Next, any value with the success flag set returns Connected, even if
        /// error flags are set too. Otherwise, when withDetail is true, the first matching error
        /// flag in the chain below picks the detail, and the result is BMSConnectErr_fmt filled
        /// with it. When withDetail is false, or no listed flag matches, the generic BMSConnectErr
        /// text is returned.
        /// </summary>
        public static string BMSStatusToSingleUserString(BMSConnectivityStatus s, bool withDetail) {
            // This is compared by equality rather than with ContainsBit, so only a status exactly
            // equal to Unknown returns here.
            if (s == BMSConnectivityStatus.BMSConnectUnknown) {
                return Properties.Resources.Unknown;
            }

            if (ContainsBit(s, BMSConnectivityStatus.BMSConnectSuccess)) {
                return Properties.Resources.BMSConnectConnected;
            }

            // Stays null when no detail flag matches, which selects the plain error text below
            // instead of the formatted one.
            string detailMsg = null;
            if (withDetail) {
                // Order matters because the chain stops at the first flag found. For example, a
                // status with both InvalidCertCA and ChannelErr set reports the CA problem, and
                // reordering the branches changes which message wins.
                if (ContainsBit(s, BMSConnectivityStatus.BMSConnectCertRevoked)) {
                    detailMsg = Properties.Resources.BMSConnectCertRevoked;
                } else if (ContainsBit(s, BMSConnectivityStatus.BMSConnectCertRevFailed)) {
                    detailMsg = Properties.Resources.BMSConnectCertRevFailed;
                } else if (ContainsBit(s, BMSConnectivityStatus.BMSConnectInvalidCertCA)) {
                    detailMsg = Properties.Resources.BMSConnectInvalidCertCA;
                } else if (ContainsBit(s, BMSConnectivityStatus.BMSConnectInvalidCertCN)) {
                    detailMsg = Properties.Resources.BMSConnectInvalidCertCN;
                } else if (ContainsBit(s, BMSConnectivityStatus.BMSConnectInvalidCertDate)) {
                    detailMsg = Properties.Resources.BMSConnectInvalidCertDate;
                } else if (ContainsBit(s, BMSConnectivityStatus.BMSConnectWrongCertUsage)) {
                    detailMsg = Properties.Resources.BMSConnectWrongCertUsage;
                } else if (ContainsBit(s, BMSConnectivityStatus.BMSConnectChannelErr)) {
                    detailMsg = Properties.Resources.BMSConnectChannelErr;
                } else if (ContainsBit(s, BMSConnectivityStatus.BMSConnectDnsError)) {
                    detailMsg = Properties.Resources.BMSConnectDnsError;
                } else if (ContainsBit(s, BMSConnectivityStatus.BMSConnectInvalidCert)) {
                    detailMsg = Properties.Resources.BMSConnectInvalidCert;
                } else if (ContainsBit(s, BMSConnectivityStatus.BMSConnectBadStatus)) {
                    // Bad status code
                    detailMsg = Properties.Resources.BMSConnectBadStatus;
                } else if (ContainsBit(s, BMSConnectivityStatus.BMSConnectBadContent)) {
                    // Bad content
                    detailMsg = Properties.Resources.BMSConnectBadContent;
                } else if (ContainsBit(s, BMSConnectivityStatus.BMSConnectUnregistered)) {
                    // Unregistered
                    detailMsg = Properties.Resources.BMSConnectUnregistered;
                } else if (ContainsBit(s, BMSConnectivityStatus.BMSConnectOutdated)) {
                    // Outdated
                    detailMsg = Properties.Resources.BMSConnectOutdated;
                } else if (ContainsBit(s, BMSConnectivityStatus.BMSConnectNoPinnedKey)) {
                    // No pinned key
                    detailMsg = Properties.Resources.BMSConnectNoPinnedKey;
                }
            }

            if (detailMsg == null) {
                return Properties.Resources.BMSConnectErr;
            }

            // The resource is used as a composite format string with the detail as argument 0; a
            // placeholder index above 0 in it would make string.Format throw FormatException.
            return string.Format(Properties.Resources.BMSConnectErr_fmt, detailMsg);
        }

        /// <summary>
        /// True only when every bit of mask is also set in value, so a multi-bit mask needs all of
        /// its bits, not just one; a zero mask would match any value.
        /// </summary>
        private static bool ContainsBit(BMSConnectivityStatus value, BMSConnectivityStatus mask) {
            return (value & mask) == mask;
        }
    }
}
