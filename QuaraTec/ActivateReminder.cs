/*
 * Decides when to prompt for product activation. It first checks activation status and a stored
 * opt-out, then converts the configured interval to seconds, checks once straight away, and
 * rechecks hourly on a timer. Each check compares the current time with a persisted last-shown
 * time and stamps a new one. It then either calls the show callback or, once the product is
 * activated, stops the timer and calls the hide callback. UpdateState lets the UI persist the
 * user's opt-out.
 */
using Bralara;
using ValneMex;
using System;
using System.Linq;

namespace QuaraTec
{
    public class ActivateReminder
    {
        public delegate void OnReminderShow();
        public delegate void OnReminderHide(bool dontRemindAgain);

        private long mReminderIntervalSecs;
        private System.Threading.Timer mTimer;

        private OnReminderShow mShowReminder;
        private OnReminderHide mHideReminder;

        public ActivateReminder(OnReminderShow showReminder, OnReminderHide hideReminder)
        {
            mShowReminder = showReminder;
            mHideReminder = hideReminder;

            // Product was activated from console, no more reminders.
            if (Utils.IsProductActivated())
            {
                return;
            }

            bool dontRemindAgain = CppLibs.GetPropertyBoolean("UserInteraction.ActivateDontRemindAgain");
            if (dontRemindAgain)
            {
                return;
            }

            // The property is in minutes; for example, 30 becomes 1800 seconds. Zero or negative
            // disables reminders and leaves mTimer null.
            mReminderIntervalSecs = CppLibs.GetPropertyInteger("UserInteraction.ActivateReminderInterval") * 60;
            if (mReminderIntervalSecs <= 0)
            {
                return;
            }

            // Try once when created and launched from startup
            CheckReminder(null);

            // Check every hour
            long onceAnHour = 3600 * 1000;
            // The timer is created after the first CheckReminder call, so a stop during that call
            // finds mTimer null and does nothing. Later ticks arrive on thread pool threads, so
            // the callbacks can run off the UI thread.
            mTimer = new System.Threading.Timer(CheckReminder, null, onceAnHour, onceAnHour);
        }

        public void CheckReminder(object o)
        {
            bool dontRemindAgain = CppLibs.GetPropertyBoolean("UserInteraction.ActivateDontRemindAgain");
            if (dontRemindAgain)
            {
                StopReminder();
                return;
            }

            long lastShowTime = CppLibs.GetPropertyInteger("UserInteraction.LastActivateReminderTime");
            // Does nothing until a full interval has passed since the stored time; for example,
            // interval 1800, last 1000 and now 2500 give 1500 < 1800, so the check returns.
            if (Helpers.DateTimeToUnixTime(DateTime.UtcNow) - lastShowTime < mReminderIntervalSecs)
            {
                return;
            }

            // The time is stamped before either branch, so the next check waits another full
            // interval in both cases.
            UpdateLastTimeShown();

            // Activated from ManagementConsole, no more reminders
            if (!Utils.IsProductActivated())
            {
                mShowReminder.Invoke();
            }
            else
            {
                StopReminder();
                // dontRemindAgain is always false here, because a true value returned above.
                mHideReminder.Invoke(dontRemindAgain);
            }
        }

        private void StopReminder()
        {
            if (mTimer != null)
            {
                mTimer.Change(System.Threading.Timeout.Infinite, System.Threading.Timeout.Infinite);
            }
        }

        void UpdateLastTimeShown()
        {
            long now = Helpers.DateTimeToUnixTime(DateTime.UtcNow);
            CppLibs.SetProperty("UserInteraction.LastActivateReminderTime", (int)now);
        }

        /// <summary>
        /// Storing the time as well makes the next reminder wait a full interval from this choice.
        /// </summary>
        public void UpdateState(bool dontRemindAgain)
        {
            CppLibs.SetProperty("UserInteraction.ActivateDontRemindAgain", dontRemindAgain);
            UpdateLastTimeShown();
        }
    }
}
