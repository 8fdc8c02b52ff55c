using Bralara;
using ValneMex.Properties;
using ManageabilityLib;
using System.Collections.Generic;

namespace ValneMex
{
    public class BlockedFlags
    {
        private static bool MaskContains(int value, int flag)
        {
            return ((value & flag) == flag);
        }

        public static List<BlockedPermanentFlags> GetOrderedBlockedPermanentReasons(int reasons)
        {
            var orderedReasons = new List<BlockedPermanentFlags>();
            foreach (BlockedPermanentFlags flag in System.Enum.GetValues(typeof(BlockedPermanentFlags)))
            {
                if (flag == 0)
                {
                    continue;
                }
                if (MaskContains(reasons, (int)flag))
                {
                    orderedReasons.Add(flag);
                }
            }
            orderedReasons.Sort((f1, f2) => { return f1.CompareTo(f2); });

            return orderedReasons;
        }

        public static List<BlockedTransientFlags> GetOrderedBlockedTransientReasons(int reasons)
        {
            var orderedReasons = new List<BlockedTransientFlags>();
            foreach (BlockedTransientFlags flag in System.Enum.GetValues(typeof(BlockedTransientFlags)))
            {
                if (flag == 0)
                {
                    continue;
                }
                if (MaskContains(reasons, (int)flag))
                {
                    orderedReasons.Add(flag);
                }
            }
            orderedReasons.Sort((f1, f2) => { return f1.CompareTo(f2); });

            return orderedReasons;
        }

        public static string GetAXMessage(string message)
        {
            var exitCode = Utils.GetHKLMValue("Software\\Bralara\\vSentry\\4.0.4.511\\axExitCode", "") as int?;
            if (exitCode != null)
            {
                return string.Format("{0}\n\n{1}: 0x{2}", message, Resources.HealthShortLabel_Error, exitCode.Value.ToString("X8"));
            }

            // Leave the message alone
            return message;
        }

        public static string GetBlockedPermanentShortString(BlockedPermanentFlags reason)
        {
            switch (reason)
            {
                case BlockedPermanentFlags.BLK_NOT_VTX_CAPABLE:
                    return Resources.ShortLabel_VTxMissing;
                case BlockedPermanentFlags.BLK_VTX_DISABLED:
                    return Resources.ShortLabel_VTxDisabled;
                case BlockedPermanentFlags.BLK_EPT_DISABLED:
                    return Resources.ShortLabel_EPTDisabled;
                case BlockedPermanentFlags.BLK_MEM_NOT_ENOUGH:
                    return Resources.ShortLabel_NotEnoughMem;
                case BlockedPermanentFlags.BLK_PAE_NOT_SUPPORTED:
                    return Resources.ShortLabel_PAEMissing;
                case BlockedPermanentFlags.BLK_PAE_DISABLED:
                    return Resources.ShortLabel_PAEDisabled;
                case BlockedPermanentFlags.BLK_CLIENT_HYPERV:
                    return Resources.ShortLabel_HyperVEnabled;
                case BlockedPermanentFlags.BLK_AMD_CPU_NOT_SUPPORTED:
                    return Resources.GenericLabel_UnsupportedAMDCPU;
                case BlockedPermanentFlags.BLK_NEED_KB3033929_NOT_EXECUTED:
                    return Resources.GenericLabel_NoKB3033929;
                case BlockedPermanentFlags.BLK_AX_MISSING_REQUIREMENT:
                    return Resources.GenericLabel_AXMissingRequirement;
                case BlockedPermanentFlags.BLK_AX_MISSING_REQ_EFI:
                    return Resources.GenericLabel_AXMissingRequirement_EFI;
                case BlockedPermanentFlags.BLK_AX_MISSING_REQ_WIN10:
                    return Resources.GenericLabel_AXMissingRequirement_Win10;
                case BlockedPermanentFlags.BLK_AX_MISSING_REQ_CPU:
                    return Resources.GenericLabel_AXMissingRequirement_SupportedCPU;
                case BlockedPermanentFlags.BLK_AX_MISSING_REQ_SIGNING:
                    return Resources.GenericLabel_AXMissingRequirement_SecureBootSignature;
                case BlockedPermanentFlags.BLK_AX_MISSING_REQ_VMCS_SHADOW:
                    return Resources.GenericLabel_AXMissingRequirement_VMCSShadow;
            }
            // Log error
            Log.DefaultLog().Warn("Missing BlockedPermanent string for: " + reason);
            return Resources.ShortLabel_BlockedGeneric;
        }

        public static string GetBlockedPermanentDetailString(BlockedPermanentFlags reason)
        {
            switch (reason)
            {
                case BlockedPermanentFlags.BLK_NOT_VTX_CAPABLE:
                    return Resources.DetailLabel_VTxMissing;
                case BlockedPermanentFlags.BLK_VTX_DISABLED:
                    return Resources.DetailLabel_VTxDisabled;
                case BlockedPermanentFlags.BLK_EPT_DISABLED:
                    return Resources.DetailLabel_EPTDisabled;
                case BlockedPermanentFlags.BLK_MEM_NOT_ENOUGH:
                    return Resources.DetailLabel_NotEnoughMem;
                case BlockedPermanentFlags.BLK_PAE_NOT_SUPPORTED:
                    return Resources.DetailLabel_PAEMissing;
                case BlockedPermanentFlags.BLK_PAE_DISABLED:
                    return Resources.DetailLabel_PAEDisabled;
                case BlockedPermanentFlags.BLK_CLIENT_HYPERV:
                    return Resources.DetailLabel_HyperVEnabled;
                case BlockedPermanentFlags.BLK_AMD_CPU_NOT_SUPPORTED:
                    return Resources.GenericLabel_UnsupportedAMDCPU;
                case BlockedPermanentFlags.BLK_NEED_KB3033929_NOT_EXECUTED:
                    return Resources.GenericLabel_NoKB3033929;
                case BlockedPermanentFlags.BLK_AX_MISSING_REQUIREMENT:
                    return GetAXMessage(Resources.GenericLabel_AXMissingRequirement);
                case BlockedPermanentFlags.BLK_AX_MISSING_REQ_EFI:
                    return GetAXMessage(Resources.GenericLabel_AXMissingRequirement_EFI);
                case BlockedPermanentFlags.BLK_AX_MISSING_REQ_WIN10:
                    return GetAXMessage(Resources.GenericLabel_AXMissingRequirement_Win10);
                case BlockedPermanentFlags.BLK_AX_MISSING_REQ_CPU:
                    return GetAXMessage(Resources.GenericLabel_AXMissingRequirement_SupportedCPU);
                case BlockedPermanentFlags.BLK_AX_MISSING_REQ_SIGNING:
                    return GetAXMessage(Resources.GenericLabel_AXMissingRequirement_SecureBootSignature);
                case BlockedPermanentFlags.BLK_AX_MISSING_REQ_VMCS_SHADOW:
                    return GetAXMessage(Resources.GenericLabel_AXMissingRequirement_VMCSShadow);
            }
            // Log error
            Log.DefaultLog().Warn("Missing BlockedPermanent string for: " + reason);
            return Resources.DetailLabel_BlockedGeneric;
        }

        public static string GetBlockedPermanentHelpTopic(BlockedPermanentFlags reason)
        {
            switch (reason)
            {
                case BlockedPermanentFlags.BLK_NOT_VTX_CAPABLE:
                    return "MessageVTxNotCapable";
                case BlockedPermanentFlags.BLK_VTX_DISABLED:
                    return "MessageVTxDisabled";
                case BlockedPermanentFlags.BLK_EPT_DISABLED:
                    return "MessageEPTDisabled";
                case BlockedPermanentFlags.BLK_MEM_NOT_ENOUGH:
                    return "MessageNotEnoughMemory";
                case BlockedPermanentFlags.BLK_PAE_NOT_SUPPORTED:
                    return "MessagePAENotSupported";
                case BlockedPermanentFlags.BLK_PAE_DISABLED:
                    return "MessagePAEDisabled";
                case BlockedPermanentFlags.BLK_CLIENT_HYPERV:
                    return "MessageHyperVEnabled";
                case BlockedPermanentFlags.BLK_AMD_CPU_NOT_SUPPORTED:
                    return "MessageUnsupportedAMDCPU";
                case BlockedPermanentFlags.BLK_NEED_KB3033929_NOT_EXECUTED:
                    return "MessageNoKB3033929";
                case BlockedPermanentFlags.BLK_AX_MISSING_REQUIREMENT:
                    return "MessageAXMissingRequirement";
                case BlockedPermanentFlags.BLK_AX_MISSING_REQ_EFI:
                    return "MessageAXMissingEFI";
                case BlockedPermanentFlags.BLK_AX_MISSING_REQ_WIN10:
                    return "MessageAXMissingWin10";
                case BlockedPermanentFlags.BLK_AX_MISSING_REQ_CPU:
                    return "MessageAXMissingSupportedCPU";
                case BlockedPermanentFlags.BLK_AX_MISSING_REQ_SIGNING:
                    return "MessageAXMissingSecureBootSignature";
                case BlockedPermanentFlags.BLK_AX_MISSING_REQ_VMCS_SHADOW:
                    return "MessageAXMissingVMCSShadow";
            }
            // Log error
            Log.DefaultLog().Warn("Missing BlockedPermanent string for: " + reason);
            return "MessageStateBlocked";
        }

        public static string GetBlockedTransientShortString(BlockedTransientFlags reason)
        {
            switch (reason)
            {
                case BlockedTransientFlags.BLK_INTERNAL_ERROR:
                    return Resources.ShortLabel_InternalError;
                case BlockedTransientFlags.BLK_INSUFFICIENT_DISK_SPACE:
                    return Resources.ShortLabel_NotEnoughDisk;
                case BlockedTransientFlags.BLK_UNLICENSED:
                    return Resources.ShortLabel_UnLicensed;
                case BlockedTransientFlags.BLK_WINDOWS_REBOOT_PENDING:
                    return Resources.ShortLabel_WinUpdateReboot;
                case BlockedTransientFlags.BLK_WINDOWS_UPDATE_IN_PROGRESS:
                    return Resources.ShortLabel_WinUpdateInProgress;
                case BlockedTransientFlags.BLK_WIN_MISSING_VSS_CAPABILITY:
                    return Resources.ShortLabel_VSSDisabled;
                case BlockedTransientFlags.BLK_ACTIVE_IN_ANOTHER_SESSION:
                    return Resources.GenericLabel_ActiveinAnotherSession;
                case BlockedTransientFlags.BLK_MEM_NOT_ENOUGH_FREE:
                    return Resources.ShortLabel_NotEnoughFreeMemory;
                case BlockedTransientFlags.BLK_LOAD_ERROR:
                    return Resources.ShortLabel_MicroVMLoadError;
                case BlockedTransientFlags.BLK_VSENTRY_UPGRADE_PENDING:
                    return Resources.GenericLabel_vSentryRebootPending;
                case BlockedTransientFlags.BLK_DRIVER_MISSING_VBA:
                    return Resources.ShortLabel_VBAMissing;
                case BlockedTransientFlags.BLK_WINDOWS_MISSING_MICROSOFT_UPDATES:
                    return Resources.GenericLabel_WindowsUpdatesMissing;
                case BlockedTransientFlags.BLK_WINDOWS_MISSING_LANGUAGE_PACK:
                    return Resources.GenericLabel_LangPackMissing;
                case BlockedTransientFlags.BLK_WIN_Service_RequiredBy_VSS:
                    return Resources.ShortLabel_ShadowCopyProviderDisabled;
                case BlockedTransientFlags.BLK_WINDOWS_USER_LANGUAGE:
                    return Resources.GenericLabel_UnsupportedUserLanguage;
                case BlockedTransientFlags.BLK_GLADINET_INSTALLED:
                    return Resources.GenericLabel_GladinetInstalled;
                case BlockedTransientFlags.BLK_MISSING_OFFICE_UI_LANGUAGEPACK_REQUIREMENT:
                    return Resources.GenericLabel_OfficeUiLangPackMissing;
                case BlockedTransientFlags.BLK_OFFICE_NOT_ACTIVATED:
                    return Resources.GenericLabel_OfficeNotActivated;
                case BlockedTransientFlags.BLK_INCOMPATIBLE_WIN_OS:
                    return Resources.GenericLabel_WindowsOsIncompatible;
                case BlockedTransientFlags.BLK_AX_INSTALL_ERROR:
                    return Resources.GenericLabel_AXInstallError;
                case BlockedTransientFlags.BLK_AX_BLOCKING_UXEN:
                    return Resources.GenericLabel_AXBlockingUxen;
                case BlockedTransientFlags.BLK_AX_SUSPEND_BITLOCKER:
                    return Resources.GenericLabel_AXSuspendBitLocker;
                case BlockedTransientFlags.BLK_AX_INSTALL_ERR_TEST_BOOT_FAIL:
                    return Resources.GenericLabel_AXInstallError_TestBootFail;
                case BlockedTransientFlags.BLK_AX_INSTALL_ERR_FAST_BOOT_BUG:
                    return Resources.GenericLabel_AXInstallError_FastBootBug;
                case BlockedTransientFlags.BLK_AX_INSTALL_ERR_BCD_BOOT_FAIL:
                    return Resources.GenericLabel_AXInstallError_BcdBootFail;
            }
            // Log error
            Log.DefaultLog().Warn("Missing BlockedTransient string for: " + reason);
            return Resources.ShortLabel_BlockedGeneric;
        }

        public static string GetBlockedTransientDetailString(BlockedTransientFlags reason)
        {
            switch (reason)
            {
                case BlockedTransientFlags.BLK_INTERNAL_ERROR:
                    return Resources.DetailLabel_InternalError;
                case BlockedTransientFlags.BLK_INSUFFICIENT_DISK_SPACE:
                    return Resources.DetailLabel_NotEnoughDisk;
                case BlockedTransientFlags.BLK_UNLICENSED:
                    return Resources.DetailLabel_UnLicensed;
                case BlockedTransientFlags.BLK_WINDOWS_REBOOT_PENDING:
                    return Resources.DetailLabel_WinUpdateReboot;
                case BlockedTransientFlags.BLK_WINDOWS_UPDATE_IN_PROGRESS:
                    return Resources.DetailLabel_WinUpdateInProgress;
                case BlockedTransientFlags.BLK_WIN_MISSING_VSS_CAPABILITY:
                    return Resources.DetailLabel_VSSDisabled;
                case BlockedTransientFlags.BLK_ACTIVE_IN_ANOTHER_SESSION:
                    return Resources.GenericLabel_ActiveinAnotherSession;
                case BlockedTransientFlags.BLK_MEM_NOT_ENOUGH_FREE:
                    return Resources.DetailLabel_NotEnoughFreeMemory;
                case BlockedTransientFlags.BLK_LOAD_ERROR:
                    return Resources.DetailLabel_MicroVMLoadError;
                case BlockedTransientFlags.BLK_VSENTRY_UPGRADE_PENDING:
                    return Resources.GenericLabel_vSentryRebootPending;
                case BlockedTransientFlags.BLK_DRIVER_MISSING_VBA:
                    return Resources.DetailLabel_VBAMissing;
                case BlockedTransientFlags.BLK_WINDOWS_MISSING_MICROSOFT_UPDATES:
                    return Resources.GenericLabel_WindowsUpdatesMissing;
                case BlockedTransientFlags.BLK_WINDOWS_MISSING_LANGUAGE_PACK:
                    return Resources.GenericLabel_LangPackMissing;
                case BlockedTransientFlags.BLK_WIN_Service_RequiredBy_VSS:
                    return Resources.DetailLabel_ShadowCopyProviderDisabled;
                case BlockedTransientFlags.BLK_WINDOWS_USER_LANGUAGE:
                    return Resources.GenericLabel_UnsupportedUserLanguage;
                case BlockedTransientFlags.BLK_GLADINET_INSTALLED:
                    return Resources.GenericLabel_GladinetInstalled;
                case BlockedTransientFlags.BLK_MISSING_OFFICE_UI_LANGUAGEPACK_REQUIREMENT:
                    return Resources.GenericLabel_OfficeUiLangPackMissing;
                case BlockedTransientFlags.BLK_OFFICE_NOT_ACTIVATED:
                    return Resources.GenericLabel_OfficeNotActivated;
                case BlockedTransientFlags.BLK_INCOMPATIBLE_WIN_OS:
                    return Resources.GenericLabel_WindowsOsIncompatible;
                case BlockedTransientFlags.BLK_AX_INSTALL_ERROR:
                    return GetAXMessage(Resources.GenericLabel_AXInstallError);
                case BlockedTransientFlags.BLK_AX_BLOCKING_UXEN:
                    return GetAXMessage(Resources.GenericLabel_AXBlockingUxen);
                case BlockedTransientFlags.BLK_AX_SUSPEND_BITLOCKER:
                    return GetAXMessage(Resources.GenericLabel_AXSuspendBitLocker);
                case BlockedTransientFlags.BLK_AX_INSTALL_ERR_TEST_BOOT_FAIL:
                    return GetAXMessage(Resources.GenericLabel_AXInstallError_TestBootFail);
                case BlockedTransientFlags.BLK_AX_INSTALL_ERR_FAST_BOOT_BUG:
                    return GetAXMessage(Resources.GenericLabel_AXInstallError_FastBootBug);
                case BlockedTransientFlags.BLK_AX_INSTALL_ERR_BCD_BOOT_FAIL:
                    return GetAXMessage(Resources.GenericLabel_AXInstallError_BcdBootFail);
            }
            // Log error
            Log.DefaultLog().Warn("Missing BlockedTransient string for: " + reason);
            return Resources.DetailLabel_BlockedGeneric;
        }

        public static string GetBlockedTransientHelpTopic(BlockedTransientFlags reason)
        {
            switch (reason)
            {
                case BlockedTransientFlags.BLK_INTERNAL_ERROR:
                    return "MessageInternalError";
                case BlockedTransientFlags.BLK_INSUFFICIENT_DISK_SPACE:
                    return "MessageNotEnoughDisk";
                case BlockedTransientFlags.BLK_UNLICENSED:
                    return "MessageUnlicensed";
                case BlockedTransientFlags.BLK_WINDOWS_REBOOT_PENDING:
                    return "MessageWindowsUpdateRebootPending";
                case BlockedTransientFlags.BLK_WINDOWS_UPDATE_IN_PROGRESS:
                    return "MessageWindowsUpdateInProgress";
                case BlockedTransientFlags.BLK_WIN_MISSING_VSS_CAPABILITY:
                    return "MessageVSSServiceDisabled";
                case BlockedTransientFlags.BLK_ACTIVE_IN_ANOTHER_SESSION:
                    return "MessageActiveinAnotherSession";
                case BlockedTransientFlags.BLK_MEM_NOT_ENOUGH_FREE:
                    return "MessageNotEnoughFreeMemory";
                case BlockedTransientFlags.BLK_LOAD_ERROR:
                    return "MessageMicroVMLoadError";
                case BlockedTransientFlags.BLK_VSENTRY_UPGRADE_PENDING:
                    return "MessagevSentryRebootPending";
                case BlockedTransientFlags.BLK_DRIVER_MISSING_VBA:
                    return "MessageVBAMissing";
                case BlockedTransientFlags.BLK_WINDOWS_MISSING_MICROSOFT_UPDATES:
                    return "MessageWindowsUpdatesMissing";
                case BlockedTransientFlags.BLK_WINDOWS_MISSING_LANGUAGE_PACK:
                    return "MessageWindowsLangPackMissing";
                case BlockedTransientFlags.BLK_WIN_Service_RequiredBy_VSS:
                    return "MessageShadowCopyProviderDisabled";
                case BlockedTransientFlags.BLK_WINDOWS_USER_LANGUAGE:
                    return "MessageUnsupportedUserLanguage";
                case BlockedTransientFlags.BLK_GLADINET_INSTALLED:
                    return "MessageGladinetAlreadyInstalled";
                case BlockedTransientFlags.BLK_MISSING_OFFICE_UI_LANGUAGEPACK_REQUIREMENT:
                    return "MessageOfficeUiLangPackMissing";
                case BlockedTransientFlags.BLK_OFFICE_NOT_ACTIVATED:
                    return "MessageOfficeNotActivated";
                case BlockedTransientFlags.BLK_INCOMPATIBLE_WIN_OS:
                    return "MessageWindowsOsIncompatible";
                case BlockedTransientFlags.BLK_AX_INSTALL_ERROR:
                    return "MessageAXInstallError";
                case BlockedTransientFlags.BLK_AX_BLOCKING_UXEN:
                    return "MessageAXBlockingUxen";
                case BlockedTransientFlags.BLK_AX_SUSPEND_BITLOCKER:
                    return "MessageAXSuspendBitLocker";
                case BlockedTransientFlags.BLK_AX_INSTALL_ERR_TEST_BOOT_FAIL:
                    return "MessageAXTestBootFail";
                case BlockedTransientFlags.BLK_AX_INSTALL_ERR_FAST_BOOT_BUG:
                    return "MessageAXFastBootBug";
                case BlockedTransientFlags.BLK_AX_INSTALL_ERR_BCD_BOOT_FAIL:
                    return "MessageAXBcdBootFail";
            }
            // Log error
            Log.DefaultLog().Warn("Missing BlockedTransient string for: " + reason);
            return "MessageStateBlocked";
        }

        public static bool NeedsRebootFor(int permanent, int transient)
        {
            return (permanent != 0) ||
                    MaskContains(transient, (int)BlockedTransientFlags.BLK_WINDOWS_REBOOT_PENDING) ||
                    MaskContains(transient, (int)BlockedTransientFlags.BLK_VSENTRY_UPGRADE_PENDING);
        }
    }
}
