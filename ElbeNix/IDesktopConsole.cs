/*
 * Declares the contract a desktop console window implements so other code can drive it: progress
 * updates for error reporting, log clearing and policy updates, each tagged with a ProcessState,
 * plus counters, status displays, message boxes and a save-file dialog.
 */
using ValneMex;
using System;
using System.Collections.ObjectModel;
using System.Windows;

namespace ElbeNix
{
    public interface IDesktopConsole
    {
        bool RelaunchAsAdmin(String arg);
        void DoLaunchActionsRequiringDeviceService();

        /// <summary>
        /// The empty-string default for location is compiled into each call site, so callers may
        /// omit it.
        /// </summary>
        void SetErrorReportProgress(ProcessState state, String message,String location = "");
        void SetClearLogsProgress(ProcessState state, String message);
        void SetUpdatePolicyProgress(ProcessState state, String message);
        void RefreshSecurityTable();
        void SetThreatCounters(int info, int low, int medium, int high, int total);
        void SetDocumentCounters(long docs, long previews, long webPages, long vms, long cumulativeDocs, long cumulativeWebPages);
        void ShowSystemInfo(ReadOnlyCollection<SystemInfoEntry> infoList);
        void ShowAppPackInfo(String appPackSummary);
        void ShowBMSServer(String bmsServer, BMSConnectivityStatus status, String groupName);
        /// <summary>
        /// Nullable timestamps let callers pass no value for the last update, last check or next
        /// check.
        /// </summary>
        void ShowBMSPolicy(ConfigType type, String policyName, DateTime? lastUpdate, DateTime? lastCheck, DateTime? nextCheck);
        void UpdateSettingsRestrictions(bool policyOnSystem);

        MessageBoxResult ShowMessageBox(String text, String caption, MessageBoxButton buttons, MessageBoxImage image);
        MessageBoxResult ShowMessageBox(String text, String caption, MessageBoxButton buttons);
        MessageBoxResult ShowMessageBox(String text, String caption);
        String ShowSaveFileDialog(String title, String defaultName, String filter);

        void ShowUserState(BrUserState state, BrHealthStatus health);
        void UpdateTabs();
        void UpdateLicenseInfo(BrLicenseInfo info);
        void RefreshSettings();
        void RefreshLogLevel();

        void ShowOEMFingerprint(String fingerprint);
    }

    /// <summary>
    /// Shared by the three progress setters; None is first, so it is the enum's default value.
    /// </summary>
    public enum ProcessState
    {
        None,
        InProgress,
        Succeeded,
        Failed
    }
}
