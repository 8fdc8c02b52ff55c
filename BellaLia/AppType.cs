/*
 * Looks up display names and icons for file extensions and executables through the Windows shell
 * association API and icon extraction. It caches each result in static dictionaries so repeated
 * rows reuse one bitmap. Every icon it returns is converted to a 32-bit bitmap whose alpha is
 * scaled down before it is handed to WPF as a BitmapSource.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Runtime.InteropServices;
using System.Drawing;
using System.Windows.Media.Imaging;

using ValneMex;

namespace BellaLia
{
    class AppType
    {
        /// <summary>
        /// These flag values are passed unchanged to AssocQueryString, so each must equal the
        /// native constant. Init_ByExeName and Open_ByExeName share the value 2.
        /// </summary>
        public enum AssocF : int
        {
            Init_NoRemapCLSID = 0x1,
            Init_ByExeName = 0x2,
            Open_ByExeName = 0x2,
            Init_DefaultToStar = 0x4,
            Init_DefaultToFolder = 0x8,
            NoUserSettings = 0x10,
            NoTruncate = 0x20,
            Verify = 0x40,
            RemapRunDll = 0x80,
            NoFixUps = 0x100,
            IgnoreBaseClass = 0x200
        }

        /// <summary>
        /// Command is 1 and each later member is one higher, so DefaultIcon is 15. The numbers must
        /// line up with the native string identifiers.
        /// </summary>
        public enum AssocStr : int
        {
            Command = 1,
            Executable,
            FriendlyDocName,
            FriendlyAppName,
            NoOpen,
            ShellNewValue,
            DDECommand,
            DDEIfExec,
            DDEApplication,
            DDETopic,
            InfoTip,
            QuickTip,
            TitleInfo,
            ContentType,
            DefaultIcon,
        }

        [DllImport("Shlwapi.dll", SetLastError = true, CharSet = CharSet.Auto)]
        static extern uint AssocQueryString(AssocF flags, AssocStr str, string pszAssoc,
            string pszExtra, [Out] StringBuilder pszOut, [In, Out] ref uint pcchOut);

        /// <summary>
        /// Extension-to-type cache. It is static and unlocked, so lookups share it across every
        /// caller.
        /// </summary>
        static Dictionary<string, AppType> mAppTypes = new Dictionary<string, AppType>();

        /// <summary>
        /// Executable-path-to-icon cache. It also stores null for paths whose extraction threw, so
        /// those are not tried again.
        /// </summary>
        static Dictionary<string, BitmapSource> mAppIcons = new Dictionary<string, BitmapSource>();
        public BitmapSource Icon { get; set; }
        public string Name { get; set; }

        /// <summary>
        /// Returns null for a null or empty extension and otherwise never returns null. The first
        /// request for an extension queries the shell, and later requests return the same cached
        /// object.
        /// </summary>
        public static AppType GetAppType(string extension)
        {
            if (String.IsNullOrEmpty(extension))
                return null;

            if (mAppTypes.ContainsKey(extension))
                return mAppTypes[extension];

            AppType result = new AppType { Icon = AppType.GetAppIconForExtension(extension), Name = AppType.GetAppNameForExtension(extension) };
            mAppTypes.Add(extension, result);
            return result;
        }

        public static BitmapSource GetApplicationIcon(string exePath)
        {
            if (String.IsNullOrEmpty(exePath))
                return null;

            if (mAppIcons.ContainsKey(exePath))
                return mAppIcons[exePath];

            BitmapSource bs = null;
            try
            {
                // When ExtractAssociatedIcon yields null, the method returns before the cache
                // line, so that path is queried again next time.
                using (Icon icon = System.Drawing.Icon.ExtractAssociatedIcon(exePath))
                {
                    if (icon == null)
                        return null;

                    using (Bitmap bitmap = icon.ToBitmap())
                    {
                        bs = MakeTransparentBitmapSource(bitmap);
                    }
                }
            }
            catch (Exception e)
            {
                Bralara.Utils.LogMsg("GetApplicationIcon(" + exePath + ") failed: " + e);
            }

            mAppIcons[exePath] = bs;
            return bs;
        }

        /// <summary>
        /// The icon index parsed from the path is dropped; the icon comes from the file's
        /// associated icon.
        /// </summary>
        public static BitmapSource GetIconFromIconPath(string iconPath)
        {
            int index = 0;
            return GetApplicationIcon(AppType.GetFilePathFromIconPath(iconPath, out index));
        }

        /// <summary>
        /// Calls the shell twice: first with no buffer to learn the required length, then with a
        /// buffer of that size. A zero length means no association and yields an empty name.
        /// </summary>
        static string GetAppNameForExtension(string extension)
        {
            uint pcchOut = 0;
            AssocQueryString(AssocF.Verify, AssocStr.FriendlyAppName, extension, null, null, ref pcchOut);
            if (pcchOut == 0)
                return string.Empty;
            StringBuilder pszOut = new StringBuilder((int)pcchOut);
            AssocQueryString(AssocF.Verify, AssocStr.FriendlyAppName, extension, null, pszOut, ref pcchOut);
            return pszOut.ToString();
        }

        /// <summary>
        /// Uses the same two-call length query for the default icon string, then loads the small
        /// icon at the parsed file and index.
        /// </summary>
        static BitmapSource GetAppIconForExtension(string extension)
        {
            
            uint pcchOut = 0;
            AssocQueryString(AssocF.Verify, AssocStr.DefaultIcon, extension, null, null, ref pcchOut);
            if (pcchOut == 0)
                return null;
            StringBuilder pszOut = new StringBuilder((int)pcchOut);
            AssocQueryString(AssocF.Verify, AssocStr.DefaultIcon, extension, null, pszOut, ref pcchOut);
            
            string extIconPath = pszOut.ToString();
            int iconIndex = 0;
            using (Bitmap bitmap = Bralara.Utils.GetIconBitmapFromFile(GetFilePathFromIconPath(extIconPath, out iconIndex), iconIndex, Bralara.Utils.IconSize.SmallIcon))
            {
                return MakeTransparentBitmapSource(bitmap);
            }
        }

        /// <summary>
        /// Splits an icon location on commas. For example, "C:\App\app.exe,2" gives the path
        /// "C:\App\app.exe" and index 2. A missing or unparsable index leaves 0, and a null or
        /// empty input gives null.
        /// </summary>
        private static string GetFilePathFromIconPath(string iconPath, out int index)
        {
            index = 0;
            if (string.IsNullOrEmpty(iconPath))
                return null;

            string[] data = iconPath.Split(new char[] { ',' });
            index = 0;
            
            if (data.Length > 1)
                Int32.TryParse(data[1], out index);

            return data[0];
        }

        /// <summary>
        /// Clones to 32bpp ARGB so every pixel has an alpha channel, then multiplies each alpha by
        /// 0.6. An opaque pixel with alpha 255 becomes 153, and a fully transparent one stays 0. A
        /// null bitmap gives null.
        /// </summary>
        static private BitmapSource MakeTransparentBitmapSource(Bitmap bitmap)
        {
            if (bitmap == null)
                return null;
            
            using (Bitmap bitmap32 = bitmap.Clone(new Rectangle(0, 0, bitmap.Width, bitmap.Height), System.Drawing.Imaging.PixelFormat.Format32bppArgb))
            {

                for (int y = 0; y < bitmap32.Height; ++y)
                    for (int x = 0; x < bitmap32.Width; ++x)
                    {
                        Color c = bitmap32.GetPixel(x, y);
                        //replace with 60% transparency
                        bitmap32.SetPixel(x, y, Color.FromArgb((int)(c.A * .6), c.R, c.G, c.B));
                    }

                return Bralara.Utils.ConvertBitmapToBitmapSource(bitmap32);
            }
        }
    }    
}
