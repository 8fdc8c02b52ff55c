/*
 * Numbers application kinds consecutively from 0 to 7; the values cross to native code, so
 * existing numbers must not change.
 */
namespace ManageabilityLib {
    using System;
    using System.Runtime.InteropServices;

    [Guid("3F8EF2D5-213C-497B-9CDB-5505043D3BE4")]
    public enum AppType {
        AppTypeBrowserIE = 0,
        AppTypeBrowserChrome = 1,
        AppTypeBrowserFirefox = 2,
        AppTypeUntrustedDoc = 3,
        AppTypeUntrustedPreview = 4,
        AppTypeDownload = 5,
        AppTypeUntrustedExecutable = 6,
        AppTypeBLP = 7,
    }
}
