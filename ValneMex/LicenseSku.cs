namespace ValneMex
{
    /// <summary>
    /// SKUs for licenses.
    /// </summary>
    public enum LicenseSku : int
    {
        /// <summary>
        /// vSentry 8.1 generation 1 eval.
        /// </summary>
        vSentryEvalLicense = 1,

        /// <summary>
        /// vSentry 8.1 generation 1 paid.
        /// 
        /// Revoked in 11.0.x but should continue to work.
        /// </summary>
        vSentryLicense = 2,

        /// <summary>
        /// 11.x generation McAfee Sales Order eval.
        /// </summary>
        McAfeeEvalLicense = 3,

        /// <summary>
        /// 11.x generation McAfee Sales Order paid.
        /// </summary>
        McAfeeLicense = 4,

        /// <summary>
        /// McAfee/Browser Representative Enterprise eval.
        /// </summary>
        EnterpriseEvalLicense = 5,

        /// <summary>
        /// McAfee/Browser Representative Enterprise paid.
        /// </summary>
        EnterpriseLicense = 6,

        /// <summary>
        /// SDK license.
        /// </summary>
        SDKLicense = 7,

        /// <summary>
        /// ArcSight license.
        /// </summary>
        ArcSightLicense = 8,

        /// <summary>
        /// ePO license.
        /// </summary>
        EPOLicense = 9,

        /// <summary>
        /// LicenseGenerator.exe license.
        /// </summary>
        LicenseGeneratorLicense = 10,

        /// <summary>
        /// Client Debug
        /// </summary>
        DeveloperDebugLicense = 11,

        /// <summary>
        /// BEM Eval License (disk image of full product).
        /// </summary>
        BEMEvalLicense = 12,
        
        /// <summary>
        /// BEM Paid License retail version (disk image OR portal image).
        /// </summary>
        BEMLicense = 13,

        /// <summary>
        /// Every SKU carries an explicit number, so inserting or reordering members leaves existing
        /// values unchanged. UnknownLicense is 14, directly after the highest SKU. A new SKU
        /// numbered 15 would compare above it.
        /// </summary>
        UnknownLicense = 14,
    }
}
