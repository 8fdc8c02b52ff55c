/*
 * Turns the integer bitmasks of blocked reasons into ordered lists of enum members, and maps each
 * member to a short label, a detail label and a help-topic key. The two GetOrdered methods split a
 * mask into the members whose bits are all set, sorted by numeric value. Callers then pass single
 * members from those lists to the lookup methods. Permanent and transient reasons follow the same
 * pattern with separate enums and switches. Detail labels for the AX-named members go through
 * GetAXMessage, which can append an exit code looked up on every call; short labels never do.
 * NeedsRebootFor works on the raw masks rather than on the lists.
 */
using Bralara;
using ValneMex.Properties;
using ManageabilityLib;
using System.Collections.Generic;

namespace ValneMex
{
    /// <summary>
    /// Holds no state. Each call works only from its arguments, the resource strings and, for
    /// GetAXMessage, the value looked up at call time.
    /// </summary>
    public class BlockedFlags
    {
        /// <summary>
        /// True only when every bit of flag is also set in value, not just some of them. With value
        /// 6 and flag 3, 6 &amp; 3 is 2, which differs from 3, so the result is false. A flag of 0
        /// always yields true, which is why the loops below skip the zero member.
        /// </summary>
        private static bool MaskContains(int value, int flag)
        {
            return ((value & flag) == flag);
        }

        /// <summary>
        /// Walks every member of the enum, keeps those fully contained in reasons, and sorts the
        /// kept members by their underlying numeric value. For example, with reasons 5 and members
        /// valued 1, 2 and 4, the result holds the 1 and 4 members in that order. A reasons value
        /// of 0 gives an empty list, and set bits that match no member are dropped without notice.
        /// BrTemplateCreationStatus shows the first entry as its error string, so the lowest-valued
        /// set member is the one users see.
        /// </summary>
        public static List<BlockedPermanentFlags> GetOrderedBlockedPermanentReasons(int reasons)
        {
            var orderedReasons = new List<BlockedPermanentFlags>();
            foreach (BlockedPermanentFlags flag in System.Enum.GetValues(typeof(BlockedPermanentFlags)))
            {
                // The zero member would match every mask through MaskContains, so it is excluded
                // here. An empty mask therefore returns an empty list rather than a list holding
                // the zero member.
                if (flag == 0)
                {
                    continue;
                }
                // A member whose value spans several bits is added only when all of them are set,
                // so one mask can yield that member together with other members that share its
                // bits.
                if (MaskContains(reasons, (int)flag))
                {
                    orderedReasons.Add(flag);
                }
            }
            // Enum.CompareTo compares the underlying values, so the list ends in ascending numeric
            // order whatever order GetValues produced.
            orderedReasons.Sort((f1, f2) => { return f1.CompareTo(f2); });

            return orderedReasons;
        }

        /// <summary>
        /// Applies the same procedure as GetOrderedBlockedPermanentReasons to the transient enum:
        /// the zero member is skipped, fully contained members are kept, and the result is sorted
        /// by value. A mask of 0 gives an empty list.
        /// </summary>
        public static List<BlockedTransientFlags> GetOrderedBlockedTransientReasons(int reasons)
        {
            var orderedReasons = new List<BlockedTransientFlags>();
            foreach (BlockedTransientFlags flag in System.Enum.GetValues(typeof(BlockedTransientFlags)))
            {
                if (flag == 0)
                {
                    continue;
                }
                // The same all-bits test as in the permanent variant, so a partly set multi-bit
                // member is left out.
                if (MaskContains(reasons, (int)flag))
                {
                    orderedReasons.Add(flag);
                }
            }
            orderedReasons.Sort((f1, f2) => { return f1.CompareTo(f2); });

            return orderedReasons;
        }

        /// <summary>
        /// Appends a hexadecimal exit code to message when the looked-up value is an int. For
        /// anything else the as-cast yields null and the message comes back unchanged. The lookup
        /// runs on every call, so the appended code reflects the value stored at that moment. With
        /// message M and a stored 255, the result is M, two newlines, the error label and then ":
        /// 0x000000FF".
        /// </summary>
        public static string GetAXMessage(string message)
        {
            // An as-cast to int? gives null instead of throwing when the object is not a boxed
            // int, so the null check below alone decides between the two outputs.
            var exitCode = Utils.GetHKLMValue("Software\\Bralara\\vSentry\\4.0.4.511\\axExitCode", "") as int?;
            if (exitCode != null)
            {
                // X8 pads to eight upper-case hex digits and prints negative ints in two's
                // complement, so -1 appears as 0xFFFFFFFF.
                return string.Format("{0}\n\n{1}: 0x{2}", message, Resources.HealthShortLabel_Error, exitCode.Value.ToString("X8"));
            }

            // Leave the message alone
            return message;
        }

        /// <summary>
        /// Maps one permanent member to its short label. A case matches only an exact single
        /// member: a combined value, the zero member or an unlisted member falls through to the
        /// warning and the generic blocked label. The AX-named members return their plain resource
        /// text here, without the exit code that the detail variant adds through GetAXMessage.
        /// </summary>
        public static string GetBlockedPermanentShortString(BlockedPermanentFlags reason)
        {
            switch (reason)
            {
                case BlockedPermanentFlags.VTxNotCapable:
                    return Resources.ShortLabel_VTxMissing;
                case BlockedPermanentFlags.VTxDisabled:
                    return Resources.ShortLabel_VTxDisabled;
                case BlockedPermanentFlags.EPTDisabled:
                    return Resources.ShortLabel_EPTDisabled;
                case BlockedPermanentFlags.NotEnoughMemory:
                    return Resources.ShortLabel_NotEnoughMem;
                case BlockedPermanentFlags.PAENotSupported:
                    return Resources.ShortLabel_PAEMissing;
                case BlockedPermanentFlags.PAEDisabled:
                    return Resources.ShortLabel_PAEDisabled;
                case BlockedPermanentFlags.HyperVEnabled:
                    return Resources.ShortLabel_HyperVEnabled;
                // This member and the next return the same GenericLabel resource as the detail
                // method, so both views show identical text for them.
                case BlockedPermanentFlags.UnsupportedAMDCPU:
                    return Resources.GenericLabel_UnsupportedAMDCPU;
                case BlockedPermanentFlags.NoKB3033929:
                    return Resources.GenericLabel_NoKB3033929;
                case BlockedPermanentFlags.AXNotSupported:
                    return Resources.GenericLabel_AXMissingRequirement;
                case BlockedPermanentFlags.AXMissingEFI:
                    return Resources.GenericLabel_AXMissingRequirement_EFI;
                case BlockedPermanentFlags.AXMissingWin10:
                    return Resources.GenericLabel_AXMissingRequirement_Win10;
                case BlockedPermanentFlags.AXMissingSupportedCpu:
                    return Resources.GenericLabel_AXMissingRequirement_SupportedCPU;
                case BlockedPermanentFlags.AXMissingSecureBootSignature:
                    return Resources.GenericLabel_AXMissingRequirement_SecureBootSignature;
                case BlockedPermanentFlags.AXMissingVMCSShadow:
                    return Resources.GenericLabel_AXMissingRequirement_VMCSShadow;
            }
            // Log error
            Log.DefaultLog().Warn("Missing BlockedPermanent string for: " + reason);
            // Every value without a case ends here after the warning, so an enum member added
            // without extending this switch shows the generic short label instead of a specific
            // one.
            return Resources.ShortLabel_BlockedGeneric;
        }

        /// <summary>
        /// Detail counterpart of GetBlockedPermanentShortString, with the same exact-member
        /// matching and the same warning fallback. The one difference is that the AX-named members
        /// are passed through GetAXMessage, so their text can gain an error-code line.
        /// </summary>
        public static string GetBlockedPermanentDetailString(BlockedPermanentFlags reason)
        {
            switch (reason)
            {
                case BlockedPermanentFlags.VTxNotCapable:
                    return Resources.DetailLabel_VTxMissing;
                case BlockedPermanentFlags.VTxDisabled:
                    return Resources.DetailLabel_VTxDisabled;
                case BlockedPermanentFlags.EPTDisabled:
                    return Resources.DetailLabel_EPTDisabled;
                case BlockedPermanentFlags.NotEnoughMemory:
                    return Resources.DetailLabel_NotEnoughMem;
                case BlockedPermanentFlags.PAENotSupported:
                    return Resources.DetailLabel_PAEMissing;
                case BlockedPermanentFlags.PAEDisabled:
                    return Resources.DetailLabel_PAEDisabled;
                case BlockedPermanentFlags.HyperVEnabled:
                    return Resources.DetailLabel_HyperVEnabled;
                case BlockedPermanentFlags.UnsupportedAMDCPU:
                    return Resources.GenericLabel_UnsupportedAMDCPU;
                case BlockedPermanentFlags.NoKB3033929:
                    return Resources.GenericLabel_NoKB3033929;
                case BlockedPermanentFlags.AXNotSupported:
                    // Each AX case wraps its label in GetAXMessage, so every call looks up the
                    // stored exit code again; the cases above this one never do.
                    return GetAXMessage(Resources.GenericLabel_AXMissingRequirement);
                case BlockedPermanentFlags.AXMissingEFI:
                    return GetAXMessage(Resources.GenericLabel_AXMissingRequirement_EFI);
                case BlockedPermanentFlags.AXMissingWin10:
                    return GetAXMessage(Resources.GenericLabel_AXMissingRequirement_Win10);
                case BlockedPermanentFlags.AXMissingSupportedCpu:
                    return GetAXMessage(Resources.GenericLabel_AXMissingRequirement_SupportedCPU);
                case BlockedPermanentFlags.AXMissingSecureBootSignature:
                    return GetAXMessage(Resources.GenericLabel_AXMissingRequirement_SecureBootSignature);
                case BlockedPermanentFlags.AXMissingVMCSShadow:
                    return GetAXMessage(Resources.GenericLabel_AXMissingRequirement_VMCSShadow);
            }
            // Log error
            Log.DefaultLog().Warn("Missing BlockedPermanent string for: " + reason);
            // Falls back to the detail generic label, not the short one, so the result matches the
            // kind of text this method returns for known members.
            return Resources.DetailLabel_BlockedGeneric;
        }

        /// <summary>
        /// Returns a fixed key string for each permanent member instead of display text. These keys
        /// are literals, not localized resources, so renaming one changes what every caller
        /// receives. Unmatched values log the same warning as the label methods and fall back to
        /// MessageStateBlocked, the key the transient variant also uses.
        /// </summary>
        public static string GetBlockedPermanentHelpTopic(BlockedPermanentFlags reason)
        {
            switch (reason)
            {
                case BlockedPermanentFlags.VTxNotCapable:
                    return "MessageVTxNotCapable";
                case BlockedPermanentFlags.VTxDisabled:
                    return "MessageVTxDisabled";
                case BlockedPermanentFlags.EPTDisabled:
                    return "MessageEPTDisabled";
                case BlockedPermanentFlags.NotEnoughMemory:
                    return "MessageNotEnoughMemory";
                case BlockedPermanentFlags.PAENotSupported:
                    return "MessagePAENotSupported";
                case BlockedPermanentFlags.PAEDisabled:
                    return "MessagePAEDisabled";
                case BlockedPermanentFlags.HyperVEnabled:
                    return "MessageHyperVEnabled";
                case BlockedPermanentFlags.UnsupportedAMDCPU:
                    return "MessageUnsupportedAMDCPU";
                case BlockedPermanentFlags.NoKB3033929:
                    return "MessageNoKB3033929";
                case BlockedPermanentFlags.AXNotSupported:
                    return "MessageAXMissingRequirement";
                case BlockedPermanentFlags.AXMissingEFI:
                    return "MessageAXMissingEFI";
                case BlockedPermanentFlags.AXMissingWin10:
                    return "MessageAXMissingWin10";
                case BlockedPermanentFlags.AXMissingSupportedCpu:
                    return "MessageAXMissingSupportedCPU";
                case BlockedPermanentFlags.AXMissingSecureBootSignature:
                    return "MessageAXMissingSecureBootSignature";
                case BlockedPermanentFlags.AXMissingVMCSShadow:
                    return "MessageAXMissingVMCSShadow";
            }
            // Log error
            Log.DefaultLog().Warn("Missing BlockedPermanent string for: " + reason);
            return "MessageStateBlocked";
        }

        /// <summary>
        /// Transient counterpart of GetBlockedPermanentShortString: an exact member match returns a
        /// resource label, and any other value returns the generic short label after a warning.
        /// Several members return a GenericLabel resource that the detail method also returns. None
        /// of the AX-named members are wrapped with GetAXMessage here.
        /// </summary>
        public static string GetBlockedTransientShortString(BlockedTransientFlags reason)
        {
            switch (reason)
            {
                case BlockedTransientFlags.InternalError:
                    return Resources.ShortLabel_InternalError;
                case BlockedTransientFlags.NotEnoughDisk:
                    return Resources.ShortLabel_NotEnoughDisk;
                case BlockedTransientFlags.Unlicensed:
                    return Resources.ShortLabel_UnLicensed;
                case BlockedTransientFlags.WindowsUpdateRebootPending:
                    return Resources.ShortLabel_WinUpdateReboot;
                case BlockedTransientFlags.WindowsUpdateInProgress:
                    return Resources.ShortLabel_WinUpdateInProgress;
                case BlockedTransientFlags.VSSServiceDisabled:
                    return Resources.ShortLabel_VSSDisabled;
                case BlockedTransientFlags.ActiveinAnotherSession:
                    return Resources.GenericLabel_ActiveinAnotherSession;
                case BlockedTransientFlags.NotEnoughFreeMemory:
                    return Resources.ShortLabel_NotEnoughFreeMemory;
                case BlockedTransientFlags.MicroVMLoadError:
                    return Resources.ShortLabel_MicroVMLoadError;
                case BlockedTransientFlags.vSentryRebootPending:
                    return Resources.GenericLabel_vSentryRebootPending;
                case BlockedTransientFlags.VBAMissing:
                    return Resources.ShortLabel_VBAMissing;
                case BlockedTransientFlags.WindowsUpdatesMissing:
                    return Resources.GenericLabel_WindowsUpdatesMissing;
                case BlockedTransientFlags.WindowsLangPackMissing:
                    return Resources.GenericLabel_LangPackMissing;
                case BlockedTransientFlags.ShadowCopyProviderDisabled:
                    return Resources.ShortLabel_ShadowCopyProviderDisabled;
                case BlockedTransientFlags.UnsupportedUserLanguage:
                    return Resources.GenericLabel_UnsupportedUserLanguage;
                case BlockedTransientFlags.GladinetAlreadyInstalled:
                    return Resources.GenericLabel_GladinetInstalled;
                case BlockedTransientFlags.OfficeUiLangPackMissing:
                    return Resources.GenericLabel_OfficeUiLangPackMissing;
                case BlockedTransientFlags.OfficeNotActivated:
                    return Resources.GenericLabel_OfficeNotActivated;
                case BlockedTransientFlags.WindowsOsIncompatible:
                    return Resources.GenericLabel_WindowsOsIncompatible;
                case BlockedTransientFlags.AXInstallError:
                    return Resources.GenericLabel_AXInstallError;
                case BlockedTransientFlags.AXBlockingUxen:
                    return Resources.GenericLabel_AXBlockingUxen;
                case BlockedTransientFlags.AXSuspendBitLocker:
                    return Resources.GenericLabel_AXSuspendBitLocker;
                case BlockedTransientFlags.AXTestBootFail:
                    return Resources.GenericLabel_AXInstallError_TestBootFail;
                case BlockedTransientFlags.AXFastBootBug:
                    return Resources.GenericLabel_AXInstallError_FastBootBug;
                case BlockedTransientFlags.AXBcdBootFail:
                    return Resources.GenericLabel_AXInstallError_BcdBootFail;
            }
            // Log error
            Log.DefaultLog().Warn("Missing BlockedTransient string for: " + reason);
            return Resources.ShortLabel_BlockedGeneric;
        }

        /// <summary>
        /// Mirrors GetBlockedTransientShortString but returns detail labels. Each AX-named member's
        /// label is wrapped with GetAXMessage, so the stored exit code is appended when one is
        /// present.
        /// </summary>
        public static string GetBlockedTransientDetailString(BlockedTransientFlags reason)
        {
            switch (reason)
            {
                case BlockedTransientFlags.InternalError:
                    return Resources.DetailLabel_InternalError;
                case BlockedTransientFlags.NotEnoughDisk:
                    return Resources.DetailLabel_NotEnoughDisk;
                case BlockedTransientFlags.Unlicensed:
                    return Resources.DetailLabel_UnLicensed;
                case BlockedTransientFlags.WindowsUpdateRebootPending:
                    return Resources.DetailLabel_WinUpdateReboot;
                case BlockedTransientFlags.WindowsUpdateInProgress:
                    return Resources.DetailLabel_WinUpdateInProgress;
                case BlockedTransientFlags.VSSServiceDisabled:
                    return Resources.DetailLabel_VSSDisabled;
                case BlockedTransientFlags.ActiveinAnotherSession:
                    return Resources.GenericLabel_ActiveinAnotherSession;
                case BlockedTransientFlags.NotEnoughFreeMemory:
                    return Resources.DetailLabel_NotEnoughFreeMemory;
                case BlockedTransientFlags.MicroVMLoadError:
                    return Resources.DetailLabel_MicroVMLoadError;
                case BlockedTransientFlags.vSentryRebootPending:
                    return Resources.GenericLabel_vSentryRebootPending;
                case BlockedTransientFlags.VBAMissing:
                    return Resources.DetailLabel_VBAMissing;
                case BlockedTransientFlags.WindowsUpdatesMissing:
                    return Resources.GenericLabel_WindowsUpdatesMissing;
                case BlockedTransientFlags.WindowsLangPackMissing:
                    return Resources.GenericLabel_LangPackMissing;
                case BlockedTransientFlags.ShadowCopyProviderDisabled:
                    return Resources.DetailLabel_ShadowCopyProviderDisabled;
                case BlockedTransientFlags.UnsupportedUserLanguage:
                    return Resources.GenericLabel_UnsupportedUserLanguage;
                case BlockedTransientFlags.GladinetAlreadyInstalled:
                    return Resources.GenericLabel_GladinetInstalled;
                case BlockedTransientFlags.OfficeUiLangPackMissing:
                    return Resources.GenericLabel_OfficeUiLangPackMissing;
                case BlockedTransientFlags.OfficeNotActivated:
                    return Resources.GenericLabel_OfficeNotActivated;
                case BlockedTransientFlags.WindowsOsIncompatible:
                    return Resources.GenericLabel_WindowsOsIncompatible;
                // From here to the end of the switch, every case goes through GetAXMessage; the
                // cases above return the resource text directly.
                case BlockedTransientFlags.AXInstallError:
                    return GetAXMessage(Resources.GenericLabel_AXInstallError);
                case BlockedTransientFlags.AXBlockingUxen:
                    return GetAXMessage(Resources.GenericLabel_AXBlockingUxen);
                case BlockedTransientFlags.AXSuspendBitLocker:
                    return GetAXMessage(Resources.GenericLabel_AXSuspendBitLocker);
                case BlockedTransientFlags.AXTestBootFail:
                    return GetAXMessage(Resources.GenericLabel_AXInstallError_TestBootFail);
                case BlockedTransientFlags.AXFastBootBug:
                    return GetAXMessage(Resources.GenericLabel_AXInstallError_FastBootBug);
                case BlockedTransientFlags.AXBcdBootFail:
                    return GetAXMessage(Resources.GenericLabel_AXInstallError_BcdBootFail);
            }
            // Log error
            Log.DefaultLog().Warn("Missing BlockedTransient string for: " + reason);
            return Resources.DetailLabel_BlockedGeneric;
        }

        /// <summary>
        /// Returns the help-topic key for a transient member. It uses the same fallback key as the
        /// permanent variant, so both kinds share one generic topic.
        /// </summary>
        public static string GetBlockedTransientHelpTopic(BlockedTransientFlags reason)
        {
            switch (reason)
            {
                case BlockedTransientFlags.InternalError:
                    return "MessageInternalError";
                case BlockedTransientFlags.NotEnoughDisk:
                    return "MessageNotEnoughDisk";
                case BlockedTransientFlags.Unlicensed:
                    return "MessageUnlicensed";
                case BlockedTransientFlags.WindowsUpdateRebootPending:
                    return "MessageWindowsUpdateRebootPending";
                case BlockedTransientFlags.WindowsUpdateInProgress:
                    return "MessageWindowsUpdateInProgress";
                case BlockedTransientFlags.VSSServiceDisabled:
                    return "MessageVSSServiceDisabled";
                case BlockedTransientFlags.ActiveinAnotherSession:
                    return "MessageActiveinAnotherSession";
                case BlockedTransientFlags.NotEnoughFreeMemory:
                    return "MessageNotEnoughFreeMemory";
                case BlockedTransientFlags.MicroVMLoadError:
                    return "MessageMicroVMLoadError";
                case BlockedTransientFlags.vSentryRebootPending:
                    return "MessagevSentryRebootPending";
                case BlockedTransientFlags.VBAMissing:
                    return "MessageVBAMissing";
                case BlockedTransientFlags.WindowsUpdatesMissing:
                    return "MessageWindowsUpdatesMissing";
                case BlockedTransientFlags.WindowsLangPackMissing:
                    return "MessageWindowsLangPackMissing";
                case BlockedTransientFlags.ShadowCopyProviderDisabled:
                    return "MessageShadowCopyProviderDisabled";
                case BlockedTransientFlags.UnsupportedUserLanguage:
                    return "MessageUnsupportedUserLanguage";
                case BlockedTransientFlags.GladinetAlreadyInstalled:
                    return "MessageGladinetAlreadyInstalled";
                case BlockedTransientFlags.OfficeUiLangPackMissing:
                    return "MessageOfficeUiLangPackMissing";
                case BlockedTransientFlags.OfficeNotActivated:
                    return "MessageOfficeNotActivated";
                case BlockedTransientFlags.WindowsOsIncompatible:
                    return "MessageWindowsOsIncompatible";
                case BlockedTransientFlags.AXInstallError:
                    return "MessageAXInstallError";
                case BlockedTransientFlags.AXBlockingUxen:
                    return "MessageAXBlockingUxen";
                case BlockedTransientFlags.AXSuspendBitLocker:
                    return "MessageAXSuspendBitLocker";
                case BlockedTransientFlags.AXTestBootFail:
                    return "MessageAXTestBootFail";
                case BlockedTransientFlags.AXFastBootBug:
                    return "MessageAXFastBootBug";
                case BlockedTransientFlags.AXBcdBootFail:
                    return "MessageAXBcdBootFail";
            }
            // Log error
            Log.DefaultLog().Warn("Missing BlockedTransient string for: " + reason);
            return "MessageStateBlocked";
        }

        /// <summary>
        /// True when any permanent bit at all is set, whether or not it matches a known member, or
        /// when either of the two transient flags whose names end in RebootPending is set. For
        /// example, permanent 0 with a transient mask holding only the NotEnoughDisk bit gives
        /// false, while any nonzero permanent mask gives true whatever the transient mask holds.
        /// </summary>
        public static bool NeedsRebootFor(int permanent, int transient)
        {
            return (permanent != 0) ||
                    MaskContains(transient, (int)BlockedTransientFlags.WindowsUpdateRebootPending) ||
                    MaskContains(transient, (int)BlockedTransientFlags.vSentryRebootPending);
        }
    }
}
