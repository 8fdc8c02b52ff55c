namespace ValneMex.Constants
{
    /// <summary>
    /// Win32 constants.
    /// </summary>
    public class Win
    {
        /// <summary>
        /// ERROR_FILE_NOT_FOUND
        /// </summary>
        public const int ERROR_FILE_NOT_FOUND = 2;

        /// <summary>
        /// ERROR_FILE_TOO_LARGE
        /// </summary>
        public const int ERROR_FILE_TOO_LARGE = 223;

        /// <summary>
        /// ERROR_NOT_FOUND
        /// </summary>
        public const int ERROR_NOT_FOUND = 1168;

        /// <summary>
        /// ERROR_CANCELLED
        /// </summary>
        public const int ERROR_CANCELLED = 1223;
        
        /// <summary>
        /// S_OK
        /// </summary>
        public const int S_OK = 0;
        
        /// <summary>
        /// MK_E_UNAVAILABLE
        /// </summary>
        public const int MK_E_UNAVAILABLE = -2147221021;
    }
}
