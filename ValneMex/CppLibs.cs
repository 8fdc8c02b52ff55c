/*
 * Static wrappers over a per-user device service COM interface that is obtained from a native DLL.
 * Each public method first calls EnsureDS, which fetches the interface lazily and caches it for
 * the calling thread, and then forwards a single call. Native int flags come back as bool (nonzero
 * means true), and null strings come back as empty strings. License data is read into a native
 * struct that GetLicenseInformation passes to the native free routine.
 */
using System;
using System.Runtime.InteropServices;
using Bralara;
using ManageabilityLib;

namespace ValneMex
{
    public class CppLibs
    {
        /// <summary>
        /// ThreadStatic gives each thread its own cached interface, so a thread that has not yet
        /// called EnsureDS sees null and fetches its own.
        /// </summary>
        [ThreadStatic]
        static private IBrDeviceServicePerUser mLocalDS;

        [DllImport( "BrDeviceServiceComm.dll", CallingConvention = CallingConvention.StdCall ) ]
        static extern private int GetCurrentUserService( out ManageabilityLib.IBrDeviceServicePerUser s );

        [DllImport("BrDeviceServiceComm.dll", CallingConvention = CallingConvention.StdCall)]
        extern static private int FreeLicenseInformation( ref LicenseInformation s );

        /// <summary>
        /// Returns at once when this thread already holds the interface. On any status other than
        /// S_OK it logs the status and throws a COMException carrying it, so every public method
        /// except GetLicenseInformation passes that exception on to its caller.
        /// </summary>
        static private void EnsureDS()
        {
            if ( mLocalDS != null )
                return;

            int status = GetCurrentUserService( out mLocalDS );

            if ( status != Constants.Win.S_OK )
            {
                Utils.LogMsg( "GetCurrentUserService returned error result: " + status );
                throw new System.Runtime.InteropServices.COMException( "GetCurrentUserService failed", status );
            }
        }

        static public string GetLicenseFingerprint()
        {
            EnsureDS();

            string fingerprint;
            mLocalDS.GetLicenseFingerprint( out fingerprint );

            return fingerprint;
        }

        /// <summary>
        /// Only a COMException from AddLicenseKey becomes false. A failure in EnsureDS happens
        /// before the try block, so it is thrown to the caller.
        /// </summary>
        static public bool AddLicenseKey( string key )
        {
            EnsureDS();

            try
            {
                mLocalDS.AddLicenseKey( key );
            }
            catch ( System.Runtime.InteropServices.COMException )
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Returns null when either the service lookup or the license query throws a COMException,
        /// and the error code is logged. The finally block passes licenseX to the free routine in
        /// every case, including when the query never filled it.
        /// </summary>
        static public BrLicenseInfo GetLicenseInformation()
        {
            BrLicenseInfo licenseInfo = null;
			LicenseInformation licenseX = new LicenseInformation ();

            try
            {
                EnsureDS();

				mLocalDS.GetLicenseInformation( out licenseX );
				licenseInfo = new BrLicenseInfo( licenseX );
            }
            catch ( System.Runtime.InteropServices.COMException ce )
            {
                Utils.LogMsg( "GetLicenseInfo returned error result: " + ce.ErrorCode );
            }
            finally
            {
                FreeNativeLicenseInformation( licenseX );
            }

            return licenseInfo;
        }

        static public void FreeNativeLicenseInformation( LicenseInformation licenseInfo )
        {
            FreeLicenseInformation( ref licenseInfo );
        }

        static public bool GetAllowStatusMonitor()
        {
            EnsureDS();

            int allowed;
            mLocalDS.GetAllowStatusMonitor( out allowed );

            return allowed != 0;
        }

        static public bool GetAllowConsole()
        {
            EnsureDS();
            
            int allowed;
            mLocalDS.GetAllowConsole( out allowed );

            return allowed != 0;
        }

        static public bool GetAllowSystemTrayIcon()
        {
            EnsureDS();

            int allowed;
            mLocalDS.GetAllowSystemTrayIcon( out allowed );

            return allowed != 0;
        }

        static public int GetEffectiveUILevel()
        {
            EnsureDS();

            int effectiveUILevel;
            mLocalDS.GetEffectiveUILevel( out effectiveUILevel );

            return effectiveUILevel;
        }

        static public string GetPropertyString( string name )
        {
            EnsureDS();

            string prop;
            mLocalDS.GetPropertyString( name, out prop );

            // A null value becomes an empty string, so callers can use the result without a null
            // check.
            return prop != null ? prop : "";
        }

        static public bool GetPropertyBoolean( string name )
        {
            EnsureDS();

            int prop;
            mLocalDS.GetPropertyBoolean( name, out prop );

            return prop != 0 ? true : false;
        }

        static public int GetPropertyInteger( string name )
        {
            EnsureDS();

            int prop;
            mLocalDS.GetPropertyInteger( name, out prop );

            return prop;
        }

        static public string[] GetPropertyStringList( string name )
        {
            EnsureDS();

            string[] prop;
            mLocalDS.GetPropertyStringList( name, out prop );

            // Unlike the single-string getter, the array is returned as received, with no null
            // substitution.
            return prop;
        }

        static public void SetProperty( string name, string value )
        {
            EnsureDS();

            mLocalDS.SetPropertyString( name, value );
        }

        static public void SetProperty( string name, bool value )
        {
            EnsureDS();

            // The native side takes an int, so true is sent as 1 and false as 0.
            mLocalDS.SetPropertyBoolean( name, value ? 1 : 0 );
        }

        static public void SetProperty( string name, int value )
        {
            EnsureDS();

            mLocalDS.SetPropertyInteger( name, value );
        }

        static public void SetProperty( string name, string[] value )
        {
            EnsureDS();

            mLocalDS.SetPropertyStringList( name, value );
        }

        static public bool PropertyIsConfiguredByPolicy( string name )
        {
            EnsureDS();

            int configured;
            mLocalDS.PropertyIsConfiguredByPolicy( name, out configured );
            return configured != 0;
        }

        static public string GetBRMPropertyString( string name )
        {
            EnsureDS();

            string prop;
            mLocalDS.GetBRMProperty( name, out prop );

            return prop != null ? prop : "";
        }

        /// <summary>
        /// The value is parsed from the string form. Text that is not numeric or that overflows
        /// Int64 gives 0, because TryParse sets its output to 0 on failure. For example, "42" gives
        /// 42, and both "abc" and "4.2" give 0.
        /// </summary>
        static public Int64 GetBRMPropertyInteger( string name )
        {
            EnsureDS();

            Int64 prop = 0;
            Int64.TryParse( GetBRMPropertyString( name ), out prop );

            return prop;
        }

        static public byte[] ReadScrambledFile( string file_name )
        {
            EnsureDS();

            byte[] bytes;
            mLocalDS.ReadScrambledFile( file_name, out bytes );

            return bytes;
        }
    }

}
