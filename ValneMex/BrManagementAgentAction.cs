/*
 * Wraps a management agent action and copies only the qualifier fields that belong to its action
 * type. Actions are ranked by a fixed priority table, which maps onto three importance levels.
 * Matches compares two actions by type and, for license-expiring warnings, also by days left.
 * ListContains checks a list for an action type. The copy constructor assigns the two reason lists
 * by reference, so a copy shares them with its source.
 */
using System.Collections.Generic;

namespace ValneMex
{
    public class BrManagementAgentAction 
    {
        /// <summary>
        /// Never stored; GetImportance derives it from GetPriority each time.
        /// </summary>
        public enum Importance { Minor, Major, Critical } 
        public ManageabilityLib.ManagementAgentActionType Action { get; private set; }
        /// <summary>
        /// Set only for MgmtActionLicenseExpiring; for every other action type these keep their
        /// defaults (0, null, false).
        /// </summary>
        public int LicenseExpiringDaysLeft { get; private set; }
        public string LicenseExpiringDisplayString { get; private set; }
        public bool LicenseExpiredImmediately { get; private set; }

        /// <summary>
        /// Set only for MgmtActionTmplCreateBlocked; otherwise the code is 0 and both lists are
        /// null.
        /// </summary>
        public int TemplateBlockedCreationErrorCode { get; private set; }
        public List<ManageabilityLib.BlockedPermanentFlags> TemplateBlockedPermanentReasons { get; private set; }
        public List<ManageabilityLib.BlockedTransientFlags> TemplateBlockedTransientReasons { get; private set; }

        public BrManagementAgentAction(ManageabilityLib.ManagementAgentAction action)
        {
            Action = action.action;

            // Only three action types have a qualifier read here; any other type keeps just
            // Action.
            switch (Action)
            {
                case ManageabilityLib.ManagementAgentActionType.MgmtActionLicenseExpiring:
                    ManageabilityLib.MgmtActionLicenseExpiringQualifier LicWarning = action.qualifier.licenseExpiring;
                    LicenseExpiringDaysLeft = LicWarning.daysLeft;
                    LicenseExpiringDisplayString = LicWarning.displayString;
                    break;
                case ManageabilityLib.ManagementAgentActionType.MgmtActionLicenseExpired:
                    ManageabilityLib.MgmtActionLicenseExpiredQualifier LicExpired = action.qualifier.licenseExpired;
                    // The qualifier holds the flag as an integer, and only the value 1 counts as
                    // true.
                    LicenseExpiredImmediately = (LicExpired.immediateDisable == 1);
                    break;
                case ManageabilityLib.ManagementAgentActionType.MgmtActionTmplCreateBlocked:
                    ManageabilityLib.MgmtActionTmplCreateBlockedQualifier Tmpl = action.qualifier.tmplCreateBlocked;
                    TemplateBlockedCreationErrorCode = Tmpl.blockedExtendedError.CreationErrorCode;
                    TemplateBlockedPermanentReasons = BlockedFlags.GetOrderedBlockedPermanentReasons(Tmpl.blockedExtendedError.BlockedPermanentFlags);
                    TemplateBlockedTransientReasons = BlockedFlags.GetOrderedBlockedTransientReasons(Tmpl.blockedExtendedError.BlockedTransientFlags);
                    break;
            }
        }

        /// <summary>
        /// Copy constructor; the reason lists are copied as references, so the copy and the source
        /// hold the same List instances.
        /// </summary>
        public BrManagementAgentAction(BrManagementAgentAction a) 
        {
            Action = a.Action;
            LicenseExpiringDaysLeft = a.LicenseExpiringDaysLeft;
            LicenseExpiringDisplayString = a.LicenseExpiringDisplayString;
            LicenseExpiredImmediately = a.LicenseExpiredImmediately;
            TemplateBlockedCreationErrorCode = a.TemplateBlockedCreationErrorCode;
            TemplateBlockedPermanentReasons = a.TemplateBlockedPermanentReasons;
            TemplateBlockedTransientReasons = a.TemplateBlockedTransientReasons;
        }

        /// <summary>
        /// Actions match when their types are equal. License-expiring actions also need equal days
        /// left, so a warning at 5 days does not match one at 3. Other qualifier fields are
        /// ignored, and other must not be null.
        /// </summary>
        public bool Matches(BrManagementAgentAction other)
        {
            if (other.Action != Action)
            {
                return false;
            }

            if ((Action == ManageabilityLib.ManagementAgentActionType.MgmtActionLicenseExpiring) && 
                (LicenseExpiringDaysLeft != other.LicenseExpiringDaysLeft))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// GetImportance compares priorities against these thresholds.
        /// </summary>
        private const int kCriticalPriority = 60;
        private const int kMajorPriority = 40;
        /// <summary>
        /// Unknown gets -1; expired, downgrade and template-blocked get 60; expiring gets 30; every
        /// other type gets 0.
        /// </summary>
        public static int GetPriority(ManageabilityLib.ManagementAgentActionType a)
        {
            switch (a)
            {
                case ManageabilityLib.ManagementAgentActionType.MgmtActionUnknown:
                    return -1;
                case ManageabilityLib.ManagementAgentActionType.MgmtActionLicenseExpired:
                case ManageabilityLib.ManagementAgentActionType.MgmtActionNeedDowngrade:
                case ManageabilityLib.ManagementAgentActionType.MgmtActionTmplCreateBlocked:          
                    return kCriticalPriority;
                case ManageabilityLib.ManagementAgentActionType.MgmtActionLicenseExpiring:
                    return 30;
                default:
                    return 0;
            }
        }

        public int GetPriority()
        {
            return GetPriority(Action);
        }

        /// <summary>
        /// Worked cases: LicenseExpired gives 60, which is at least 60, so Critical;
        /// LicenseExpiring gives 30, below 40, so Minor; Unknown gives -1, so Minor.
        /// </summary>
        public Importance GetImportance()
        {
            var p = GetPriority();
            if (p >= kCriticalPriority)
            {
                return Importance.Critical;
            }
            if (p >= kMajorPriority)
            {
                return Importance.Major;
            }
            return Importance.Minor;
        }

        public override string ToString()
        {
            string str = "[";
            str += "Action: " + Action;
            return base.ToString() + str + "]";
        }

        /// <summary>
        /// A null list counts as not containing the type. Otherwise the result is true when any
        /// element has action type t, whatever its qualifiers.
        /// </summary>
        public static bool ListContains(List<BrManagementAgentAction> actions, ManageabilityLib.ManagementAgentActionType t)
        {
            if (actions == null)
            {
                return false;
            }
            return actions.Exists(delegate(BrManagementAgentAction a) { return a.Action == t; });
        }
    } // class BrManagementAgentAction
}
