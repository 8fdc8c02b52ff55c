/*
 * Routes work onto one UI thread, either a WPF Dispatcher or a Windows Forms control, depending on
 * which Init was called, and starts background threads that log exceptions instead of throwing
 * them. Init must run before the invoke methods; until then they log a warning and do nothing, and
 * the typed variant returns default. Each invoke runs the action inline when already on the UI
 * thread, and otherwise prefers the dispatcher over the control.
 */
using System;
using Bralara;

namespace ValneMex
{
    public class Threads
    {
        /// <summary>
        /// Volatile so that a value set by Init on one thread is seen by other threads calling
        /// Ready and the invoke methods.
        /// </summary>
        volatile System.Windows.Threading.Dispatcher mUIDispatcher;
        volatile System.Windows.Forms.Control mControl;

        private Log mLog = Log.DefaultLog();

        public void Init(System.Windows.Threading.Dispatcher mainDispatcher, Log log = null)
        {
            this.mUIDispatcher = mainDispatcher;
            this.mLog = log != null ? log : Log.DefaultLog();
        }

        public void Init(System.Windows.Forms.Control control, Log log = null)
        {
            this.mControl = control;
            // create it so we get it as the Windows Forms thread
            {
                // Reading Handle creates the window on the calling thread, so this overload must
                // be called from the thread meant to be the UI thread; InvokeRequired and Invoke
                // later compare against that thread.
                IntPtr dummy = this.mControl.Handle;
            }
            this.mLog = log != null ? log : Log.DefaultLog();
        }

        public bool Ready()
        {
            return this.mUIDispatcher != null || this.mControl != null;
        }

        public void InvokeOnUIThread(Action action)
        {
            if (!this.Ready())
            {
                this.mLog.Warn("Invoke requested before ui thread initialized");
                return;
            }
            if (this.OnUIThread())
            {
                action();
                return;
            }
            if (this.mUIDispatcher != null)
            {
                // BeginInvoke queues the action and returns at once, so any exception it throws
                // surfaces on the UI thread, not here.
                this.mUIDispatcher.BeginInvoke(action);
                return;
            }
            this.mControl.BeginInvoke(action);
        }

        public void SyncInvokeOnUIThread(Action action)
        {
            if (!this.Ready())
            {
                this.mLog.Warn("Synch invoke requested before ui thread initialized");
                return;
            }
            if (this.OnUIThread())
            {
                action();
                return;
            }
            if (this.mUIDispatcher != null)
            {
                this.mUIDispatcher.Invoke(action);
                return;
            }
            this.mControl.Invoke(action);
        }

        public T SyncInvokeOnUIThread<T>(Func<T> action)
        {
            if (!this.Ready())
            {
                this.mLog.Warn("Invoke requested before ui thread initialized");
                return default(T);
            }
            if (this.OnUIThread())
            {
                return action();
            }
            if (this.mUIDispatcher != null)
            {
                return this.mUIDispatcher.Invoke(action);
            }
            // Control.Invoke returns object, hence the cast; the Dispatcher overload above is
            // generic and returns T directly.
            return (T)this.mControl.Invoke(action);
        }

        public void DebugAssert_UIThread()
        {
            if (!this.Ready())
            {
                this.mLog.Warn("DebugAssert_UIThread before threads initialized");
                return;
            }
            if (!this.OnUIThread())
            {
                this.mLog.Warn("DebugAssert_UIThread - expected to be on UI thread but on managed thread: " +
                System.Threading.Thread.CurrentThread.ManagedThreadId);
            }
        }

        public void DebugAssert_BackgroundThread()
        {
            if (!this.Ready())
            {
                this.mLog.Warn("DebugAssert_BackgroundThread before threads initialized");
                return;
            }
            if (this.OnUIThread())
            {
                this.mLog.Warn("DebugAssert_BackgroundThread - expected to be on background thread but on managed thread: " +
                System.Threading.Thread.CurrentThread.ManagedThreadId);
            }
        }

        private bool OnUIThread()
        {
            if (this.mUIDispatcher != null)
            {
                System.Windows.Threading.Dispatcher currentDispatcher =
                System.Windows.Threading.Dispatcher.FromThread(System.Threading.Thread.CurrentThread);
                // Compares threads, not dispatcher objects. FromThread gives null on a thread
                // without a dispatcher, which counts as not on the UI thread.
                return currentDispatcher != null && currentDispatcher.Thread == this.mUIDispatcher.Thread;
            }
            // With neither field set this is false; every caller checks Ready first, so that case
            // is not reached through the public methods.
            return this.mControl != null && !this.mControl.InvokeRequired;
        }

        public System.Threading.Thread SendToBackgroundThread(Action a)
        {
            // IsBackground lets the process exit without waiting for these threads. The action
            // goes in as the start argument and is cast back in GenericBackgroundThread.
            System.Threading.Thread t = new System.Threading.Thread(this.GenericBackgroundThread){IsBackground=true};
            t.Start(a);
            return t;
        }

        public void GenericBackgroundThread(object o)
        {
            try
            {
                ((Action)o)();
            }
            catch (Exception e)
            {
                // Caught and logged because an unhandled exception on a background thread would
                // end the process.
                mLog.Error("Exception from background thread: " + e);
            }
        }
    }
}
