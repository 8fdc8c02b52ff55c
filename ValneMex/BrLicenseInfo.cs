/*
 * Converts the raw license record from the manageability library into read-only flags, the key,
 * and a one-line localized description that combines the product tier with the remaining time.
 */
namespace ValneMex {
    public class BrLicenseInfo {
        public bool BaseFeaturesLicensed { get; private set; }

        public bool DeveloperKeyLicensed { get; private set; }

        public bool ExpiringSoon { get; private set; }

        public string LicenseKey { get; private set; }

        public string Description { get; private set; }
        
        /// <summary>
        /// Every property is fixed here from the native record. The licensed flags count only an
        /// exact 1 as true, while expired and perpetual treat any nonzero value as set.
        /// </summary>
        public BrLicenseInfo(ManageabilityLib.LicenseInformation info) {
            BaseFeaturesLicensed = (info.baseFeaturesLicensed == 1);
            DeveloperKeyLicensed = (info.developerKeyLicensed == 1);
            ExpiringSoon = (info.daysLeft <= 3 && info.expired != 0);
            LicenseKey = info.mainLicenseKey;

            string skuDesc;
            // Several eval SKUs share one description and several full SKUs share another. Any SKU
            // number without a case, including values outside the enum, falls to LicenseUnknown.
            switch ((LicenseSku)info.mainLicenseSku) {
                case LicenseSku.vSentryEvalLicense: //eval
                case LicenseSku.McAfeeEvalLicense: // eval
                case LicenseSku.EnterpriseEvalLicense: // eval
                    skuDesc = Properties.Resources.LicenseVSentryEval;
                    break;

                case LicenseSku.vSentryLicense:
                case LicenseSku.McAfeeLicense:
                case LicenseSku.EnterpriseLicense:
                    skuDesc = Properties.Resources.LicenseVSentry;
                    break;

                case LicenseSku.DeveloperDebugLicense:
                    skuDesc = Properties.Resources.LicenseDeveloperDebug;
                    break;

                case LicenseSku.BEMEvalLicense:
                    skuDesc = Properties.Resources.LicenseBEMEval;
                    break;

                case LicenseSku.BEMLicense:
                    skuDesc = Properties.Resources.LicenseBEM;
                    break;

                default:
                    skuDesc = Properties.Resources.LicenseUnknown;
                    break;
            }

            string timeDesc = null;
            // Expiry outranks everything, and a non-expired perpetual license gets no time text at
            // all. Otherwise daysLeft 0 and 1 use their own strings, and other counts fill the
            // format; for example, 12 days goes through LicenseRemaining_Fmt with 12.
            if (info.expired != 0) {
                timeDesc = Properties.Resources.LicenseExpired;
            } else if (info.perpetual == 0) {
                if (info.daysLeft == 0) {
                    timeDesc = Properties.Resources.LicenseRemaining_0Day;
                } else if (info.daysLeft == 1) {
                    timeDesc = Properties.Resources.LicenseRemaining_1Day;
                } else {
                    timeDesc = string.Format(Properties.Resources.LicenseRemaining_Fmt, info.daysLeft);
                }
            }

            // The two parts are joined with a space only when there is time text, so a perpetual
            // license reads as just the tier.
            if (string.IsNullOrEmpty(timeDesc)) {
                Description = skuDesc;
            } else {
                Description = skuDesc + " " + timeDesc;
            }
        }
    }
}
