/*
 * Base for user states in which the user is blocked. They report to the tray as needing action and
 * are never temporary. Subclasses fill in the detail, short and help texts through protected
 * fields.
 */
using System;
using Bralara;
using ManageabilityLib;

namespace ValneMex
{
	public abstract class BrUserStateBlocked : BrUserState
	{
		public DateTime StartDateTime { get; protected set; }
		public bool IsExpected { get; protected set; }
		public override bool Temporary { get { return false; } }
		protected string mDetailString = "";
		protected string mShortString = "";
		protected string mHelpTopic = "";

		public override string DetailString { get { return mDetailString; } }
		public override string ShortString { get { return mShortString; } }
		public override string HelpTopic { get { return mHelpTopic; } }

		/// <summary>
		/// StartDateTime keeps its default value here. Only the parameterless constructor stamps
		/// the current local time.
		/// </summary>
		public BrUserStateBlocked(UserState state)
			: base(state, TrayStateType.ActionRequired)
		{
			IsExpected = false;
		}

		public BrUserStateBlocked()
		{
			StartDateTime = DateTime.Now;
			IsExpected = false;
		}

		public override string ToString()
		{
			return base.ToString() +
				"[StartDateTime: " + Helpers.DateTimeLogString(StartDateTime) + ", " +
				"IsExpected: " + IsExpected + "]";
		}
	}
}
