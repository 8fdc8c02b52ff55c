/*
 * Moves a WPF progress bar, and optionally the window's taskbar button, toward a target percentage
 * at a steady rate. The outer class holds at most one worker ProgressThread at a time, guarded by
 * a lock. Start replaces the worker and Update changes its rate. About every 200 ms the worker
 * adds elapsed time times the rate to a shared value, caps it at the target and posts it to the UI
 * dispatcher. SetTaskBarUpdating must come before Start, because each new worker copies the
 * handle.
 */
using System;
using System.Linq;
using System.Windows.Controls;
using Bralara;
using System.Threading;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Interop;
using ValneMex.Native;

namespace ValneMex
{
	public class ProgressBarSmoother
	{
		private const int kSleep = 200;
		
		public ProgressBarSmoother(ProgressBar bar, Log log)
		{
			Helpers.ThrowIfNullP(bar);
			mProgressBar = bar;
			mLog = log;
			mThreadsHelper.Init(mProgressBar.Dispatcher, mLog);
		}

		public void SetTaskBarUpdating(Window window)
		{
			WindowInteropHelper h = new WindowInteropHelper(window);
			mTaskBarWindow = h.Handle;
		}

		/// <summary>
		/// With no worker, the call is dropped, so updates before Start or after Stop are lost.
		/// </summary>
		public void Update(
			long secondsLeft,
			int targetValue)
		{
			lock (mThreadObjectLock)
			{
				if (mThreadObject == null)
				{
					return;
				}

				mThreadObject.Update(secondsLeft, targetValue);
			}
		}

		public void Start(
			int initialValue, 
			long secondsLeft,
			int targetValue)
		{
			// Stop takes this lock again, which Monitor allows on the owning thread. It joins the
			// old worker before a new one is built.
			lock (mThreadObjectLock)
			{
				Stop();

				mThreadsHelper.InvokeOnUIThread(() => mProgressBar.Value = initialValue);

				mThreadObject = new ProgressThread(mLog, mProgressBar, mTaskBarWindow, initialValue);
				mThreadObject.Update(secondsLeft, targetValue);
				mThreadObject.Start();
			}
		}

		public void Stop()
		{
			lock (mThreadObjectLock)
			{
				if (mThreadObject == null)
				{
					return;
				}
				mThreadObject.Stop();
				mThreadObject = null;
			}
		}

		public bool IsRunning()
		{
			lock (mThreadObjectLock)
			{
				if (mThreadObject == null)
				{
					return false;
				}
				return mThreadObject.IsRunning();
			}
		}

		private object mThreadObjectLock = new object();
		private ProgressThread mThreadObject;
		private Log mLog;
		private ProgressBar mProgressBar;

		private Threads mThreadsHelper = new Threads();

		private IntPtr mTaskBarWindow = IntPtr.Zero;

		/// <summary>
		/// Shared by Update and the worker loop, and both lock on this object.
		/// </summary>
		class ProgressThreadInfo
		{
			public int Target;
			public double IncPerMs;
			public double Current;
		}

		class ProgressThread
		{
			private const string kTaskBarCommunicatorCOMID = "56FDF344-FD6D-11D0-958A-006097C9A090";
			public ProgressThread(
				Log log,
				ProgressBar progressBar,
				IntPtr taskBarWindow,
				long initialValue)
			{
				mLog = log;
				mProgressBar = progressBar;
				mTaskBarWindow = taskBarWindow;

				mInfo.Current = initialValue;

				// The COM object is created only when a window handle was given. If creation
				// fails, the error is logged and mTaskBarList stays null.
				if (UpdatingTaskBar)
				{
					try
					{
						Type taskBarCommunicatorType = Type.GetTypeFromCLSID(new Guid(kTaskBarCommunicatorCOMID));
						mTaskBarList = (ITaskbarList3)Activator.CreateInstance(taskBarCommunicatorType, true);
						mTaskBarList.HrInit();
					}
					catch (Exception e)
					{
						log.Error("Could not instantiate taskBarList: " + e);
					}
				}
			}

			private bool UpdatingTaskBar { get { return mTaskBarWindow != IntPtr.Zero; } }

			private Log mLog;
			private ProgressBar mProgressBar;
			private Thread mThread;
			/// <summary>
			/// Starts signalled, so a worker that never started counts as stopped.
			/// </summary>
			private ManualResetEvent mStopped = new ManualResetEvent(true);

			private IntPtr mTaskBarWindow;
			private ITaskbarList3 mTaskBarList;

			private ProgressThreadInfo mInfo = new ProgressThreadInfo();

			public void Start()
			{
				if (mThread != null)
				{
					return;
				}

				mStopped.Reset();
				mThread = new Thread(RunProgress);
				mThread.IsBackground = true;
				mThread.Start();
			}

			private void RunProgress()
			{
				TrySetTaskBarProgressState(TBPFLAG.TBPF_NORMAL);

				// Elapsed time since the previous tick scales the step, so late wakeups advance
				// the value further.
				DateTime startTime = DateTime.UtcNow;
				while (!mStopped.WaitOne(kSleep))
				{
					try
					{
						DateTime now = DateTime.UtcNow;
						TimeSpan span = now.Subtract(startTime);
						double timeSinceLastTick = span.TotalMilliseconds;
						mLog.Verbose("ProgressThread. Time since last inc ms: " + timeSinceLastTick);

						double newCurrent;
						lock (mInfo)
						{
							// For example, Current 40, IncPerMs 0.002 and a 200 ms tick give 40.4,
							// which is cut back to 40 if Target is 40.
							newCurrent = mInfo.Current + (timeSinceLastTick * mInfo.IncPerMs);
							newCurrent = Math.Min(newCurrent, mInfo.Target);
							mInfo.Current = newCurrent;
						}

						// The taskbar value is truncated, while the bar rounds up, so the two can
						// differ by one.
						TryUpdateTaskbarProgress((ulong)newCurrent);

						mProgressBar.Dispatcher.BeginInvoke(new Action(() =>
						{
							mProgressBar.Value = (int)Math.Ceiling(newCurrent);
						}));
						// Reset after the work, so logging and dispatch time is left out of the
						// next step. After an exception it is not reset, and the next step covers
						// both intervals.
						startTime = DateTime.UtcNow;
					}
					catch (Exception e)
					{
						mLog.Error("Unexpected error in ProgressThread: " + e);
					}
				}
				TrySetTaskBarProgressState(TBPFLAG.TBPF_NOPROGRESS);
				mLog.Trace("ProgressThread exited: " + ToString());
			}

			private void TryUpdateTaskbarProgress(ulong newCurrent)
			{
				try
				{
					if (UpdatingTaskBar)
					{
						mTaskBarList.SetProgressValue(mTaskBarWindow, newCurrent, 100);
					}
				}
				catch (Exception e)
				{
					mLog.Error("Unexpected error while setting task bar progress: " + e);
				}
			}

			private void TrySetTaskBarProgressState(TBPFLAG flag)
			{
				try
				{
					if (UpdatingTaskBar)
					{
						mTaskBarList.SetProgressState(mTaskBarWindow, flag);
					}
				}
				catch (Exception e)
				{
					mLog.Error("Unexpected error while setting task bar state: " + e);
				}
			}

			/// <summary>
			/// Join waits for the loop to see the event and clear the taskbar state.
			/// </summary>
			public void Stop()
			{
				if (mStopped.WaitOne(0))
				{
					return;
				}

				mStopped.Set();
				mThread.Join();
			}

			public bool IsRunning()
			{
				return !mStopped.WaitOne(0);
			}

			public void Update(
				long secondsLeft,
				int targetValue)
			{
				lock (mInfo)
				{
					// The target never falls below the rounded-up current value and never exceeds
					// 100, so the bar does not move backward.
					targetValue = Math.Max(targetValue, (int)Math.Ceiling(mInfo.Current));
					mInfo.Target = Math.Min(targetValue, 100);
					double remaining = 100 - mInfo.Current;

					// The rate spreads what is left up to 100, not up to the target, over the
					// remaining time. For example, Current 40 with 30 seconds left gives 60 /
					// 30000 = 0.002 per ms. Zero or negative time stops movement.
					mInfo.IncPerMs = (secondsLeft <= 0) ? 
						0 : remaining / (secondsLeft * 1000);
				}
			}
		}

	}



	public class InitializationProgressBarSmoother : ProgressBarSmoother
	{
		public InitializationProgressBarSmoother(ProgressBar bar, Log log) 
			: base(bar, log)
		{
			
		}

		/// <summary>
		/// The initial value and the target are the same percentage, so the bar holds still until
		/// Update reports a higher one.
		/// </summary>
		public void Start(BrUserStateTemplating state)
		{
			Start(Math.Max(state.Progress.Percent, 0), 
				state.Progress.SecondsRemaining, 
				state.Progress.Percent);
		}

		public void Update(BrUserStateTemplating state)
		{
			Update(state.Progress.SecondsRemaining, 
				state.Progress.Percent);
		}
	}
}
