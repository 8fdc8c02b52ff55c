/*
 * Obtains the per-user device service from the native DLL and hands it to a callback given at
 * construction, either on the calling thread or on a new background thread. Failures are logged
 * and reported to a synchronous caller only as false. The callback runs only when a service object
 * is obtained, on whichever thread did the fetch.
 */
using ManageabilityLib;
using System;
using System.Runtime.InteropServices;
using System.Threading;

namespace ValneMex
{
    public class DeviceServiceFetcher
    {
        private Bralara.Log mLog = null;

        public delegate void OnServiceFetched(BrDeviceServicePerUser service);
        
        private OnServiceFetched mCallback;

        public DeviceServiceFetcher(Bralara.Log log, OnServiceFetched callback)
        {
            mLog = new Bralara.Log("DeviceServiceFetcher", log);
            mCallback = callback;
        }

        [DllImport( "BrDeviceServiceComm.dll", CallingConvention = CallingConvention.StdCall ) ]
        extern static private int GetCurrentUserService( out ManageabilityLib.IBrDeviceServicePerUser s );

        /// <summary>
        /// Returns null when the status is not S_OK, or when the returned interface is not the
        /// concrete BrDeviceServicePerUser type, since the as cast yields null.
        /// </summary>
        private ManageabilityLib.BrDeviceServicePerUser QueryBrDeviceServiceCOM()
        {
            ManageabilityLib.IBrDeviceServicePerUser service=null;

            int status = GetCurrentUserService( out service );

            if (status != Constants.Win.S_OK)
            {
                mLog.Debug("GetCurrentUserService returned error result: " + status);
                return null;
            }

            return service as ManageabilityLib.BrDeviceServicePerUser;
        }


        /// <summary>
        /// Returns true only after the callback has run. An exception from the query or from the
        /// callback itself is caught and logged, and the method returns false, even when the
        /// service was fetched.
        /// </summary>
        public bool FetchUserDeviceService()
        {
            try
            {
                BrDeviceServicePerUser service = QueryBrDeviceServiceCOM();
                if ( service != null )
                {
                    mLog.Verbose( "Service fetched successfully" );
                            
                    mCallback(service);
                    return true;
                }
            }
            catch ( Exception exc )
            {
                mLog.Debug( "Could not fetch user service: " + exc.Message );
            }
            return false;
        }

        /// <summary>
        /// The result of the fetch is discarded, so the caller learns of success only through the
        /// callback.
        /// </summary>
        public void BeginFetchUserDeviceService()
        {
            Thread t = new Thread( FetchUserDeviceServiceThread );
            t.IsBackground = true; // If all else ends, stop the process
            t.Start();
        }

        /// <summary>
        /// The outer catch keeps any exception that escapes the fetch, such as one raised while
        /// logging, from ending the thread unhandled.
        /// </summary>
        private void FetchUserDeviceServiceThread()
        {
            try
            {
                FetchUserDeviceService();
                mLog.Verbose( "FetchUserDeviceService finished" );
            }
            catch ( Exception exc )
            {
                mLog.Error( "Unexpected error in FetchUserDeviceService:" + exc.Message );
            }
        }
    }
}
