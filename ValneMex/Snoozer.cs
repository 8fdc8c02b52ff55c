/*
 * Keeps one one-shot timer per control and calls the supplied callback when that control's snooze
 * runs out, removing the control from the map first. Every map change and every callback runs
 * under one lock, so the callback executes while the lock is held.
 */
using System.Collections.Generic;
using System.Windows.Controls;
using System.Threading;
using Bralara;

namespace ValneMex
{
	public class Snoozer
	{
		public delegate void SnoozeFinished(Control c);

		public Snoozer(SnoozeFinished onSnoozeFinished, Log log)
		{
			mOnSnoozeFinished = onSnoozeFinished;
		}

		private SnoozeFinished mOnSnoozeFinished;

		//Pair<Timer, control being snoozed>
		private Dictionary<Control, Timer> mSnoozeMap = new Dictionary<Control, Timer>();
		private volatile bool mRunning = true;

		private object mTimerLock = new object();

		private const int kDefaultSnooze = 8000;

		public void SetSnooze(Control c, bool longSnooze = false)
		{
			// 8000 ms normally and 16000 ms for a long snooze. An existing timer is rescheduled,
			// not replaced.
			int snooze = longSnooze ? 2 * kDefaultSnooze : kDefaultSnooze;
			lock (mTimerLock)
			{
				if (mSnoozeMap.ContainsKey(c))
				{
					mSnoozeMap[c].Change(snooze, Timeout.Infinite);
				}
				else
				{
					// The callback waits on mTimerLock, which is held here until after Add, so t
					// is assigned before the callback compares it.
					Timer t = null;
					t = new Timer(o =>
					{
						// A timer cleared (and perhaps replaced) while its callback waited for the lock finishes nothing.
						lock (mTimerLock)
						{
							Timer current;
							if (mSnoozeMap.TryGetValue(c, out current) && current == t)
							{
								InternalSnoozeFinished(o);
							}
						}
					}, c, snooze, Timeout.Infinite);
					mSnoozeMap.Add(c, t);
				}
			}
		}

		public void InternalSnoozeFinished(object o)
		{
			// After Exit, expiring timers do nothing and their entries stay in the map.
			if (!mRunning)
			{
				return;
			}

			lock (mTimerLock)
			{
				Control c = (Control)o;
				mSnoozeMap.Remove(c);
				mOnSnoozeFinished(c);
			}
		}

		public bool Snoozing(Control c)
		{
			lock (mTimerLock)
			{
				return mSnoozeMap.ContainsKey(c);
			}
		}

		public void ClearAll()
		{
			lock (mTimerLock)
			{
				foreach (Timer t in mSnoozeMap.Values)
				{
					t.Change(Timeout.Infinite, Timeout.Infinite);
				}
				mSnoozeMap.Clear();
			}
		}

		public void Clear(Control c)
		{
			lock (mTimerLock)
			{
				if (mSnoozeMap.ContainsKey(c))
				{
					mSnoozeMap[c].Change(Timeout.Infinite, Timeout.Infinite);
					mSnoozeMap.Remove(c);
				}
			}
		}

		public void Exit()
		{
			mRunning = false;
		}
	}
}
