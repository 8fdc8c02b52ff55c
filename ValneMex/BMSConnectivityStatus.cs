using System;

namespace ValneMex
{
    /// <summary>
    /// Bitfield values for BMS registration status.
    /// </summary>
    [Flags]
    public enum BMSConnectivityStatus
    {
        /// <summary>
        /// Status unknown.
        /// </summary>
        BMSConnectUnknown = 0,
        
        /// <summary>
        /// The client believes it is registered and properly communicating with BMS.
        /// </summary>
        BMSConnectSuccess = ( 1 << 0 ),
        
        /// <summary>
        /// Certificate revocation status unknown/timeout.
        /// </summary>
        BMSConnectCertRevFailed = ( 1 << 1 ),
        
        /// <summary>
        /// Certificate on BMS was revoked.
        /// </summary>
        BMSConnectCertRevoked = ( 1 << 2 ),

        /// <summary>
        /// Certificate on BMS was issued by an untrusted certificate authority.
        /// </summary>
        BMSConnectInvalidCertCA = ( 1 << 3 ),

        /// <summary>
        /// Wrong CN in BMS certificate.
        /// </summary>
        BMSConnectInvalidCertCN = ( 1 << 4 ),

        /// <summary>
        /// Either the client or BMS certificate has expired or is not yet valid.
        /// </summary>
        BMSConnectInvalidCertDate = ( 1 << 5 ),

        /// <summary>
        /// BMS certificate had bad key usage or extended key usage.
        /// </summary>
        BMSConnectWrongCertUsage = ( 1 << 6 ),

        /// <summary>
        /// Channel bind error (Auth Failed).
        /// </summary>
        BMSConnectChannelErr = ( 1 << 7 ),

        /// <summary>
        /// BMS responded with 302 on POST to /services/register -OR- BMS GUID doesn't match.
        /// </summary>
        BMSConnectAborted = ( 1 << 8 ),

        /// <summary>
        /// DNS resolution of BMS hostname failed or timeout.
        /// </summary>
        BMSConnectDnsError = ( 1 << 9 ),

        /// <summary>
        /// Certificate was otherwise invalid.
        /// </summary>
        BMSConnectInvalidCert = ( 1 << 10 ),

        /// <summary>
        /// BMS gave a bad HTTP status response to /services/register -OR- general network error.
        /// </summary>
        BMSConnectBadStatus = ( 1 << 11 ),

        /// <summary>
        /// BMS responded with an unexpected body to /services/register -OR- not a valid X.509 DER in BASE64 -OR- invalid GUID.
        /// </summary>
        BMSConnectBadContent = ( 1 << 12 ),

        /// <summary>
        /// The client cannot find itself in the BMS config list.
        /// </summary>
        BMSConnectUnregistered = ( 1 << 13 ),

        /// <summary>
        /// The BMS config list is outdated (validity expired or signature can't be validated).
        /// </summary>
        BMSConnectOutdated = ( 1 << 14 ),

        /// <summary>
        /// The client boot files appear to be empty/corrupt/missing.
        /// </summary>
        BMSConnectNoPinnedKey = ( 1 << 15 ),
    };
}
