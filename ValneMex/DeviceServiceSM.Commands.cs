using System;
using ManageabilityLib;

namespace ValneMex
{
    /// <summary>
    /// Device service event registration and the commands the programs send to the service.
    /// </summary>
    public partial class DeviceServiceSM
    {
        /// <summary>
        /// Passed as a uint flags value to RequestReinitMachine.
        /// </summary>
        public enum ResetMachineRequestFlags : uint
        {
            SkipAtpScan = 1,
        }

        /// <summary>
        /// Passed to RequestReinitMachine as an int.
        /// </summary>
        public enum ReinitMachineType : int
        {
            BackupTemplate = 2,
        }

        /// <summary>
        /// Register and unregister must name the same handler methods so that -= removes exactly
        /// what += added. Failures are logged, not rethrown, so a partial subscription is possible.
        /// Both callers hold lock(this).
        /// </summary>
        private void RegisterDeviceActions(bool register)
        {
            try
            {
                if (register)
                {
                    mUserDeviceService.StateChanged += UserDeviceService_StateChanged;
                    mUserDeviceService.DoActions += UserDeviceService_DoActions;
                    mUserDeviceService.Reconnected += UserDeviceService_Reconnected;
                    mUserDeviceService.Disconnected += UserDeviceService_Disconnected;
                }
                else
                {
                    mUserDeviceService.StateChanged -= UserDeviceService_StateChanged;
                    mUserDeviceService.DoActions -= UserDeviceService_DoActions;
                    mUserDeviceService.Reconnected -= UserDeviceService_Reconnected;
                    mUserDeviceService.Disconnected -= UserDeviceService_Disconnected;
                }
            }
            catch (Exception e)
            {
                mLog.Error(String.Format("Failed to {0} device service events: {1}", register ? "register" : "unregister", e));
            }
        }

        #region Device API

        /// <summary>
        /// All commands below share one rule. If the service has not been fetched they log and do
        /// nothing. A failed call is logged by TryDeviceCall and swallowed.
        /// </summary>
        public void BrRestart()
        {
            if (!Ready())
            {
                return;
            }

            TryDeviceCall(() => mUserDeviceService.Restart());
        }

        public void BrStart()
        {
            if (!Ready())
            {
                return;
            }

            TryDeviceCall(() => mUserDeviceService.Start());
        }

        public void BrEnable()
        {
            if (!Ready())
            {
                return;
            }

            TryDeviceCall(() => mUserDeviceService.Enable());
        }

        public void BrActivate()
        {
            if (!Ready())
            {
                return;
            }

            TryDeviceCall(() => mUserDeviceService.Activate());
        }

        public void BrRescanMachineSpec()
        {
            if (!Ready())
            {
                return;
            }

            TryDeviceCall(() => mUserDeviceService.RescanMachineSpec());
        }

        #endregion
    }
}
