using System.Security.Cryptography;
using System.Windows;
using System.Windows.Interop;
using SollaDor.Properties;

namespace SollaDor
{
    internal interface IInstaller
    {
        void ShowState(ValneMex.BrUserState state);

        /// <summary>
        /// Called when the installer is ready to proceed to the next state.
        /// </summary>
        void OnReady();
    }

    /// <summary>
    /// Represents the status of vSentry Desktop.
    /// </summary>
    public enum LicensedStatus
    {
        /// <summary>
        /// Declaration order sets the underlying values, Licensed 0 through None 3; reordering
        /// changes any stored numbers.
        /// </summary>
        Licensed,
        Expiring,
        Expired,
        None
    }
}
