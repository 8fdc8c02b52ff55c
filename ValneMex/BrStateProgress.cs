/*
 * Normalizes progress from several sources into a percentage clamped to 0 through 100, plus a
 * seconds-remaining count. Every constructor chains into the (int, long) one, which does the
 * clamping. The overall-plus-user constructor first blends the two inputs through
 * EstimateUserPercentage.
 */
using System;
using Bralara;
using ManageabilityLib;

namespace ValneMex
{
    public class BrStateProgress
    {
        public int Percent { get; private set; }
        public long SecondsRemaining { get; private set; }

        public BrStateProgress(StateProgress data)
            : this((int)data.progress, data.secondsRemaining)
        {
        }

        public BrStateProgress(OverallTemplateCreateProgress data)
            : this(data.percentage, data.secondsRemaining)
        {
        }

        public BrStateProgress(OverallTemplateCreateProgress overall, TemplateCreateProgress user)
            : this(EstimateUserPercentage(overall, user), user.secondsRemaining)
        {
        }

        public BrStateProgress(int percent, long secondsRemaining)
        {
            // Clamps into 0 through 100, so 130 becomes 100 and -5 becomes 0. SecondsRemaining is
            // stored as given.
            this.Percent = Math.Max(Math.Min(percent, 100), 0);
            this.SecondsRemaining = secondsRemaining;
        }

        /// <summary>
        /// percentage × secondsRemaining / remaining percent is the elapsed time implied by a
        /// constant rate, kept scaled by 100. The result is that elapsed time as a share of elapsed
        /// time plus user.secondsRemaining. Example: overall 40% with 60 s left and 20 s left for
        /// the user gives (30 + 240000) / 60 = 4000 and a total of 4000 + 2000 = 6000, so the
        /// result is (3000 + 400000) / 6000 = 67.
        /// </summary>
        protected static int EstimateUserPercentage(OverallTemplateCreateProgress overall, TemplateCreateProgress user)
        {
            var percentRemainingOverall = 100 - overall.percentage;
            // At 100% or more the division below would be by zero or by a negative number, so the
            // overall figure is returned unchanged.
            if (percentRemainingOverall <= 0)
            {
                // Showing 100%, so kinda hard to have an estimate
                return overall.percentage;
            }

            // Adding half the divisor before the integer division rounds to the nearest value
            // instead of truncating.
            var secondsRemOverallBasedOnUser = ((percentRemainingOverall / 2)  // rounding
                                                + 100 *overall.percentage * overall.secondsRemaining)
                                             / percentRemainingOverall;

            var secondsRemainingTotal = secondsRemOverallBasedOnUser + (user.secondsRemaining * 100);
            // This is zero when no time has elapsed and the user has none left, which would
            // otherwise divide by zero.
            if (secondsRemainingTotal <= 0)
            {
                return overall.percentage;
            }

            // Compute a weighted average
            return ((secondsRemainingTotal / 2)  // rounding
                    + (100 * secondsRemOverallBasedOnUser))
                / secondsRemainingTotal;
        }

        public override string ToString()
        {
            string str = "[";
            str += "Percent: " + Percent;
            str += ", SecondsRemaining: " + SecondsRemaining;
            return base.ToString() + str + "]";
        }
    }
}
