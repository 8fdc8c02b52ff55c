using System;
using System.Threading;
using System.Windows;
using Bralara;

namespace BellaLia
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        // Global for the app, so that it lives beyond the scope of the
        // OnStartup function. Otherwise Garbage collection will release it and
        // cause the mutex count to go to zero, which will cause exceptions (and
        // possibly nasty crashes).
        private static Mutex mMutex;
        /// <summary>
        /// A Local\ name scopes the mutex to the current logon session, so each user session can
        /// run its own instance.
        /// </summary>
        private const string kMutexName = @"Local\D455DEB9-8D32-4AE7-A884-1AF0D2F74603";

        private void Application_DispatcherUnhandledException(object sender,
            System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
        {
            Utils.LogMsg("Unhandled exception on UI thread");
        }

        void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            Utils.LogMsg("Unhandled exception on thread in current domain");
        }

        protected override void OnStartup(StartupEventArgs e)
        {
            // First thing we do is check if the product is installed correctly
            Utils.CheckInstallAndVersionAndEnabled();

            // If status monitors are not allowed, we show a message and exit
            if (ValneMex.CppLibs.GetAllowStatusMonitor() == false)
            {
                MessageBox.Show(BellaLia.Properties.Resources.StatusMonitorDisallowedMsg,
                                ValneMex.Properties.Resources.GenericTitle,
                                MessageBoxButton.OK,
                                MessageBoxImage.Warning);
                // This exits before the unhandled-exception hook and the single-instance mutex are
                // set up, so a disallowed launch never brings an existing instance to the front.
                Environment.Exit(0);
            }
            
            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;

            // this is used to ensure that we have a single instance of the status monitor running
            try {
                mMutex = new Mutex(false, kMutexName);
                // A zero timeout polls without blocking; false means another instance owns the
                // mutex.
                if (!mMutex.WaitOne(0, false)) {
                    Utils.SendBringToFront();
                    Environment.Exit(0);
                }
            }
            catch (Exception ex)
            {
                // Startup continues without the single-instance guarantee. An abandoned mutex from
                // an instance that died also lands here, but the wait has already acquired it.
                Utils.LogMsg("Mutex failed: " + ex);
            }

            base.OnStartup(e);
        }
    }

}
