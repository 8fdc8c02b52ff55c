/*
 * Shows a "disabled" reminder through caller-supplied show and hide callbacks on a repeating
 * timer, and hides it again with a second, one-shot timer ten seconds after each showing. Start
 * and Stop arm or disarm the repeating timer under a shared lock. ShowReminder takes the same lock
 * and checks the started flag.
 */
using System.Threading;
using QuaraTec.Properties;
using Bralara;
using ValneMex;

namespace QuaraTec
{
  public class DisabledReminder
  {
    public delegate void OnReminder();

    private const int kReminderLifetimeMs = 10000;
    private System.Threading.Timer mReminderTimer;
    private System.Threading.Timer mDialogTimer;
    private OnReminder mShowReminder;
    private OnReminder mHideReminder;
    private object mLock = new object();
    /// <summary>
    /// Stays Infinite when the configured minutes are not positive, so Start never fires a
    /// reminder.
    /// </summary>
    private int mInterval = System.Threading.Timeout.Infinite;
    private bool mStarted;

    public DisabledReminder(OnReminder showReminder, OnReminder hideReminder)
    {
      mShowReminder = showReminder;
      mHideReminder = hideReminder;
      var minutes = ValneMex.CppLibs.GetPropertyInteger("UserInteraction.DisabledReminderInterval");
      if (minutes > 0)
      {
        // Converts minutes to milliseconds, e.g. 5 gives 5 * 1000 * 60 = 300000.
        mInterval = minutes * 1000 * 60;
      }
      // Both timers start disarmed, and their callbacks run on thread-pool threads.
      mReminderTimer = new System.Threading.Timer(ShowReminder, null, System.Threading.Timeout.Infinite, System.Threading.Timeout.Infinite);
      mDialogTimer = new System.Threading.Timer(HideReminder,   null, System.Threading.Timeout.Infinite, System.Threading.Timeout.Infinite);
    }

    public void Start()
    {
      lock (mLock)
      {
        mStarted = true;
        // Due time equals the period, so the first reminder comes one full interval after Start,
        // not at once.
        mReminderTimer.Change(mInterval, mInterval);
        HideReminder(null); // make sure the dialog is closed
      }
    }

    public void Stop()
    {
      lock (mLock)
      {
        mStarted = false;
        mReminderTimer.Change(System.Threading.Timeout.Infinite, System.Threading.Timeout.Infinite);
        HideReminder(null);
      }
    }

    public void ShowReminder(object o)
    {
      lock (mLock)
      {
        // a reminder that fired while Stop ran stays hidden
        if (!mStarted)
        {
          return;
        }
        mShowReminder();
        // One-shot auto-hide; each new showing restarts the ten-second countdown.
        mDialogTimer.Change(kReminderLifetimeMs, System.Threading.Timeout.Infinite);
      }
    }

    public void HideReminder(object o)
    {
      mHideReminder();
      // Disarms any pending auto-hide, so a hide from Start or Stop cancels it.
      mDialogTimer.Change(System.Threading.Timeout.Infinite, System.Threading.Timeout.Infinite);
    }

  }
}
