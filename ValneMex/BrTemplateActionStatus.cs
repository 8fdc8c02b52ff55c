/*
 * Abstract base for the outcome of a template action. The constructor records the start time,
 * error code and flags, and resolves both error texts once from the code.
 */
using System;
using Bralara;

namespace ValneMex
{
    public abstract class BrTemplateActionStatus
    {
        public DateTime StartTime { get; private set; }
        public int ErrorCode { get; private set; }
        public bool Failed { get; private set; }
        public bool Cancelled { get; private set; }
        /// <summary>
        /// Virtual so that a subclass can replace the getter; the value set in the constructor
        /// stays reachable to it as base.ErrorString.
        /// </summary>
        public virtual string ErrorString { get; private set; }
        public virtual string ErrorStringDev { get; private set; }

        protected BrTemplateActionStatus(DateTime startTime, int errorCode, bool failed, bool cancelled)
        {
            StartTime = startTime;
            ErrorCode = errorCode;
            Failed = failed;
            // An error code of 23 also counts as cancelled, even when the caller passes false.
            // Failed is not cleared here, so both flags can be true.
            Cancelled = cancelled || (errorCode == 23);
            ErrorStringDev = UtlErrorHelpers.GetDescAndNumber(ErrorCode);
            ErrorString = UtlErrorHelpers.GetUserDescription(ErrorCode);
        }

        /// <summary>
        /// Subclasses call this as base.ToString(). Because object.ToString reports the runtime
        /// type, their output starts with the subclass's name.
        /// </summary>
        public override string ToString()
        {
            string str = "[";
            str += "StartTime: " + Helpers.DateTimeLogString(StartTime);
            str += ", ErrorCode: " + ErrorCode;
            str += ", Failed: " + Failed;
            str += ", Cancelled: " + Cancelled;
            return base.ToString() + str + "]";
        }
    }
}
