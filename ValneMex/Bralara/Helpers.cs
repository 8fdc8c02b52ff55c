/*
 * Static conversion and formatting routines used by the UI and logging code. They turn Unix and
 * file-time values into DateTime, integer flags into bool, and dates, spans and byte counts into
 * display text. They also build WPF colors and brushes from hex strings, check arguments, truncate
 * strings, launch shell commands and show a save dialog. Display wording comes from the Resources
 * string table. The three converter classes at the end let XAML bindings reuse the
 * bool-to-Visibility helpers. The static methods share no mutable state, only the read-only epoch
 * values.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;

using ValneMex.Properties;

namespace Bralara
{
	/// <summary>
	/// A collection of static utility methods.
	/// </summary>
	public class Helpers
	{
		/// <summary>
		/// Unix epoch as a UTC DateTime; both Unix conversions below are measured from it.
		/// </summary>
		public static readonly DateTime kUnixEpoch = new System.DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
		/// <summary>
		/// Largest seconds offset from the epoch that still lands at or before DateTime.MaxValue;
		/// ParseUnixTime rejects anything above it so AddSeconds cannot overflow.
		/// </summary>
		private static readonly double kMaxNETUnixSeconds = (DateTime.MaxValue.Subtract(kUnixEpoch).TotalSeconds);

		/// <summary>
		/// Integer encoding of bool for flags exchanged as ints; BoolIntToBool reads any positive
		/// value as true, not just 1.
		/// </summary>
		private const int kUnmanagedTrue = 1;
		private const int kUnmanagedFalse = 0;

		#region Date/Time <-> long number conversions

		// This converts a .NET DateTime structure into a "traditional" UNIX time
		// ie: the number of seconds since 1970-01-01 UTC
		public static long DateTimeToUnixTime(DateTime dateTime)
		{
			// DateTime subtraction compares ticks without looking at Kind, so the input is
			// expected to be UTC; dates before 1970 give a negative span.
			TimeSpan timeSpan = dateTime - kUnixEpoch;
			// The cast truncates toward zero, so 1.9 seconds becomes 1 and -1.9 becomes -1.
			return (long)timeSpan.TotalSeconds;
		}

		public static DateTime ParseUnixTime(long secondsSince1970)
		{
			// Negative values and values past kMaxNETUnixSeconds map to DateTime.MinValue, which
			// DateTimeUserString shows as the Unknown text.
			if (secondsSince1970 < 0 || secondsSince1970 > kMaxNETUnixSeconds)
				return DateTime.MinValue;
			return kUnixEpoch.AddSeconds(secondsSince1970);
		}

		/// <summary>
		/// Reads a count of microseconds since the Windows file-time origin: multiplying by 10
		/// gives the 100-nanosecond ticks FromFileTimeUtc expects, e.g. 1,000,000 becomes
		/// 10,000,000 ticks, one second after that origin.
		/// </summary>
		public static DateTime ParseBaseTime(long value)
		{
			value = value * 10;
			// Negative or out-of-range tick values make FromFileTimeUtc throw, which the catch
			// below handles.
			try
			{
				return System.DateTime.FromFileTimeUtc(value);
			}
            catch(Exception e)
            {
                // The logged value is already multiplied by 10, so it is in ticks rather than the
                // caller's units.
                Utils.LogMsg("Exception : " + e + " when parsing time value " + value);
            }
			// On failure the result is the current local date at midnight instead of an exception.
			return System.DateTime.Today;

		}
		#endregion

        #region bool <--> Numeric conversions

        public static bool BoolIntToBool(int p)
        {
            // Any positive value is true; zero and negatives are false, e.g. -1 gives false.
            return p > 0;
        }

        public static int BoolToIntBool(bool p)
        {
            return p ? kUnmanagedTrue : kUnmanagedFalse;
        }
        #endregion

        #region User presentation string functions

        public static string DateTimeLogString(DateTime t)
        {
            // Quoted separators are literals, so no culture can change them; the text ends with
            // milliseconds and the local UTC offset, such as +02:00.
            return t.ToLocalTime().ToString("yyyy'-'MM'-'dd HH':'mm':'ss'.'fffzzz", CultureInfo.InvariantCulture);
        }

        public static string DateTimeUserString(DateTime t)
        {
            if (t == DateTime.MinValue)
                return Resources.Unknown;
            // "g" is the current culture's short date plus short time, so seconds are not shown.
            return t.ToLocalTime().ToString("g");
        }
        
        public static string TimeSpanUserString(TimeSpan t)
        {
            // Builds up to four parts (days, hours, minutes, seconds) joined by single spaces and
            // skips zero parts; milliseconds are dropped, and a zero or negative span yields an
            // empty string. Example: 1 day, 0 hours, 5 minutes, 1 second gives the one-day text,
            // the minutes format filled with 5, and the one-second text.
            StringBuilder b = new StringBuilder();
            // Days is unbounded, so a 40-day span prints as 40 days.
            if (t.Days > 0)
            {
                if (t.Days == 1)
                    b.AppendFormat(Resources.TimeOneDay);
                else
                    b.AppendFormat(Resources.TimeDays_Fmt, t.Days);
            }
            if (t.Hours > 0)
            {
                // The separator is added only after an earlier part was written, so there is never
                // a leading space.
                if (b.Length > 0) b.Append(" ");
                if (t.Hours == 1)
                    b.AppendFormat(Resources.TimeOneHour);
                else
                    b.AppendFormat(Resources.TimeHours_Fmt, t.Hours);
            }
            if (t.Minutes > 0)
            {
                if (b.Length > 0) b.Append(" ");
                if (t.Minutes == 1)
                    b.AppendFormat(Resources.TimeOneMinute);
                else
                    b.AppendFormat(Resources.TimeMinutes_Fmt, t.Minutes);
            }
            if (t.Seconds > 0)
            {
                if (b.Length > 0) b.Append(" ");
                if (t.Seconds == 1)
                    b.AppendFormat(Resources.TimeOneSecond);
                else
                    b.AppendFormat(Resources.TimeSeconds_Fmt, t.Seconds);
            }
            return b.ToString();
        }

        public static string SizeBytesUserString(Int64 bytes)
        {
            // Negative sizes print as an empty string.
            if (bytes < 0) return "";

            // Invariant culture keeps the decimal point a period in every locale.
            var culture = CultureInfo.InvariantCulture;
            string fmt;
            string val;
            // Values up to 2047 stay in bytes, so 1,500 prints as 1500; the switch to KB happens
            // at 2048, which gives 2.0.
            if (bytes < 2048)
            {
                fmt = Resources.SizeBytes_Fmt;
                val = bytes.ToString();
            }
            else if (bytes < 1024 * 1024)
            {
                fmt = Resources.SizeKB_Fmt;
                val = ((double)bytes / 1024d).ToString("F1", culture);
            }
            else if (bytes < 1024 * 1024 * 1024)
            {
                // Example: 5,242,880 bytes gives 5.00; the bound above is 1,073,741,824, which
                // still fits in int arithmetic.
                fmt = Resources.SizeMB_Fmt;
                val = ((double)bytes / 1024d / 1024.0).ToString("F2", culture);
            }
            else
            {
                // GB keeps three decimals, e.g. 3,221,225,472 bytes gives 3.000, and there is no
                // larger unit.
                fmt = Resources.SizeGB_Fmt;
                val = ((double)bytes / 1024d / 1024.0 / 1024.0).ToString("F3", culture);
            }
            // Each resource format takes the already formatted number as its only argument.
            return String.Format(fmt, val);
        }

        #endregion

        #region WPF conversions

        /// <summary>
        /// Collapsed removes the element from layout, whereas BoolToVisiblityHidden keeps its
        /// space.
        /// </summary>
        public static Visibility BoolToVisiblity(bool visible)
        {
            return visible ? Visibility.Visible : Visibility.Collapsed;
        }

        public static Visibility BoolToVisiblityHidden(bool visible)
        {
            return visible ? Visibility.Visible : Visibility.Hidden;
        }

        public static string BoolToYesNo(bool yes)
        {
            return yes ? Resources.Yes : Resources.No;
        }

        public static string BoolIntToYesNo(int p)
        {
            return BoolIntToBool(p) ? Resources.Yes : Resources.No;
        }

        public static ListSortDirection BoolToSortOrder(bool ascending)
        {
            return ascending ? ListSortDirection.Ascending : ListSortDirection.Descending;
        }

		public static Color ColorFromHexRGB(string hexRGB)
		{
			// Expects "#RRGGBB": index 0 is skipped and three two-digit hex pairs are read, with
			// anything after them ignored. A shorter string throws ArgumentOutOfRangeException and
			// non-hex digits throw FormatException. FromRgb makes the color fully opaque.
			return Color.FromRgb(Convert.ToByte(hexRGB.Substring(1, 2), 16),
						   Convert.ToByte(hexRGB.Substring(3, 2), 16),
						   Convert.ToByte(hexRGB.Substring(5, 2), 16));

		}

		public static SolidColorBrush BrushFromHexRGB(string hexRGB)
        {
			return new SolidColorBrush(ColorFromHexRGB(hexRGB));
        }

        public static LinearGradientBrush BrushFromHexRGB(string hexRGB1, string hexRGB2, double angle)
        {
            // The angle is in degrees and sets the gradient direction from the first color to the
            // second.
            return new LinearGradientBrush(ColorFromHexRGB(hexRGB1), ColorFromHexRGB(hexRGB2), angle);
        }

        #endregion

        public static bool CheckedAndVisible(CheckBox c)
        {
            if (c.Visibility != Visibility.Visible)
                return false;
            // IsChecked is a nullable bool, so the indeterminate state (null) counts as unchecked.
            if (c.IsChecked != true)
                return false;
            return true;
        }

        #region Misc functions

        #region Enum helpers

        // converts strings from a text box into an enum (via a number)
        // will return defaultValue if input string is garbage (as opposed to a number in our enum).
        public static T StringNumberToEnum<T>(string number, T defaultValue)
        {
            if (number == null) return defaultValue;
            int index;
            // Only integer text is accepted; "abc" or an empty string returns defaultValue.
            if (!Int32.TryParse(number, out index)) return defaultValue;
            // T must be an enum with an int underlying type, or IsDefined throws; a flag
            // combination that is not itself a named member returns defaultValue.
            if (!Enum.IsDefined(typeof(T), index)) return defaultValue;
            return (T)Enum.ToObject(typeof(T), index);
        }
        #endregion

        // frees any unmanaged memory that was created by a C dll.  example is string returned from a C++ API
        public static void FreePtr(IntPtr ptr)
        {
            try
            {
                // The pointer must come from the COM task allocator; a zero pointer does nothing.
                // Exceptions are logged and swallowed, so this never throws to the caller.
                Marshal.FreeCoTaskMem(ptr);
            }
            catch (Exception e)
            {
                Utils.LogMsg("Unexpected exception freeing COM memory: " + e);
            }
        }

        public static void ThrowIfNull(Object o, string p)
        {
            if (o == null)
            {
                throw new ArgumentNullException(p);
            }
        }

        public static void ThrowIfNullP(params Object[] checks)
        {
            for (int i = 0; i < checks.Length; i++)
            {
                // The parameter name carries the zero-based position, e.g. a null third argument
                // throws with "Parameter is null: 2".
                Helpers.ThrowIfNull(checks[i], "Parameter is null: " + i);
            }
        }

        public static void TryYield()
        {
            try
            {
                // Blocks the calling thread for 100 ms; any exception, such as an interrupt, is
                // ignored.
                System.Threading.Thread.Sleep(100);
            }
            catch (Exception)
            {}
        }

        public static bool Truncate(ref string s, int maxLength)
        {
            string kTruncatedSuffix = Resources.TruncatedStringSuffix;

            // Returns false and leaves s untouched when it is null or already short enough.
            if (s == null || s.Length <= maxLength) return false;
            // With no room for the suffix the string is emptied, e.g. maxLength 2 with a
            // 3-character suffix gives "".
            if (maxLength <= kTruncatedSuffix.Length)
            {
                s = "";
            } else
            {
                // The result is exactly maxLength long: with a 3-character suffix, a 10-character
                // string and maxLength 8 keep 5 characters plus the suffix.
                s = s.Substring(0, maxLength - kTruncatedSuffix.Length);
                s = s + kTruncatedSuffix;
            }
            return true;
        }

        public static void OpenFile(string filePath)
        {
            Utils.Call(filePath, "", true, true);
        }

        // keeps a path from closing the surrounding quotes on the command line
        private static string QuotedPathArg(string path)
        {
            // Removing every double quote stops the path from ending the quoted argument the
            // callers wrap it in; null becomes an empty argument.
            return path == null ? "" : path.Replace("\"", "");
        }

        public static void OpenFileLocation(string directory)
        {
            Utils.Call("cmd", @"/c explorer.exe """ + QuotedPathArg(directory) + @"""", false, false);
        }

        public static void OpenFileLocationAndSelect(string filePath)
        {
            // Explorer's /select, switch opens the containing folder with the file highlighted.
            Utils.Call("cmd", @"/c explorer.exe /select,""" + QuotedPathArg(filePath) + @"""", false, false);
        }

        public static string GetWinErrorMessage(int value)
        {
            // Win32Exception looks up the system message text for the error code.
            return new System.ComponentModel.Win32Exception(value).Message;
        }

        public static string ShowSaveFileDialog(Window window, string title, string defaultName, string filter)
        {
            var dlg = new Microsoft.Win32.SaveFileDialog
            {
                Title = title,
                FileName = defaultName,
                Filter = filter
            };

            // Show save file dialog box
            var result = dlg.ShowDialog(window);

            // Process save file dialog box results 
            if (result == true)
            {
                // ShowDialog returns a nullable bool, and only true means the user confirmed a
                // name.
                return dlg.FileName;
            }

            // Cancel or close returns null, so callers must check before using the path.
            return null;
        }

        #endregion
    }

    /// <summary>
    /// Binding converter that gives Visible when the bound bool equals mVisibleForValue and
    /// Collapsed otherwise.
    /// </summary>
    public class VisibilityConverter : IValueConverter
    {
        // Should visibility be true or false when the value is true?
        // For example, if your summary is shown when value is true, mVisibleForValue would be true.
        // If your summary is shown when value is false, mVisibleForValue would be false.
        protected Boolean mVisibleForValue = true;

        public Object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // The bound value must be a boxed bool, or the cast fails.
            return Helpers.BoolToVisiblity(((Boolean)value) == mVisibleForValue);
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Converting back is unsupported, so bindings using this converter must be one-way.
            throw new NotImplementedException();
        }
    }
    /// <summary>
    /// Inverse of VisibilityConverter: true collapses the element and false shows it.
    /// </summary>
    public class InvisibilityConverter : VisibilityConverter
    {
        public InvisibilityConverter()
        {
            mVisibleForValue = false;
        }
    }
    /// <summary>
    /// Shows the element when at least one bound bool is true; if none are true, or there are no
    /// values, it becomes Hidden and keeps its layout space.
    /// </summary>
    public class VisibilityCombiner : IMultiValueConverter
    {
        public Object Convert(object[] values, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            bool visible = false;
            foreach (Object o in values)
            {
                // Every value is cast, so each one must be a bool.
                visible |= ((bool)o);
            }
            return Helpers.BoolToVisiblityHidden(visible);
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
