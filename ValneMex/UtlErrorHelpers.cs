/*
 * Turns integer error codes into text using two lookup tables. GetDescAndNumber checks the public
 * table first, then the full table, and falls back to fixed resource text for negative or unknown
 * codes. GetUserDescription checks only the public table and falls back to the number itself.
 */
using System;
using System.Management;

namespace ValneMex
{
    class UtlErrorHelpers
    {
        public static string GetDescAndNumber(int num)
        {
            // For example, code 5 missing from both tables gives the unknown-error text followed
            // by (code 5).
            return String.Format("{0} (code {1})", FromNumber(num), num.ToString());
        }

        public static string GetUserDescription(int num)
        {
            // A negative input casts to a large uint (for example, -1 becomes 4294967295), and if
            // that is absent from the table the result is plain "-1".
            if (UtlErrorDescriptions.PublicErrorDescriptions.ContainsKey((uint)num))
            {
                return UtlErrorDescriptions.PublicErrorDescriptions[(uint) num];
            }
            else
            {
                return num.ToString();
            }
        }

        private static string FromNumber(int num)
        {
            // Checked before the tables so that negative codes never reach the uint cast here,
            // unlike in GetUserDescription.
            if (num < 0)
            {
                return Properties.Resources.InvalidErrorCode;
            }

            if (UtlErrorDescriptions.PublicErrorDescriptions.ContainsKey((uint)num))
            {
                return UtlErrorDescriptions.PublicErrorDescriptions[(uint) num];
            }
             
            if (UtlErrorDescriptions.ErrorDescriptions.ContainsKey((uint)num))
            {
                return UtlErrorDescriptions.ErrorDescriptions[(uint) num];
            }
            else
            {
                return Properties.Resources.UnknownError;
            }
        }

   }
}
