/*
 * Base for temporary checking states. They report to the tray as configuring and carry a progress
 * value, which ToString adds after the base text.
 */
using System;
using Bralara;
using ManageabilityLib;

namespace ValneMex
{
	public abstract class BrUserStateChecking : BrUserState
	{
		public BrStateProgress Progress { get; protected set; }
		public override bool Temporary { get { return true; } }

		public BrUserStateChecking(UserState state)
			: base(state, TrayStateType.SystemConfiguring)
		{
		}

		public BrUserStateChecking()
		{
		}

		public override string ToString()
		{
			string ret = "[";
			ret += "Progress: " + Progress;
			return base.ToString() + ret + "]";
		}
	}
}
