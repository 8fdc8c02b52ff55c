/*
 * Static helpers for a WPF desktop process. A named session-local event lets a second launch raise
 * an existing window. Other helpers pick icon frames and convert bitmaps, append to a
 * per-executable log file, read the registry through native calls that open the 64-bit view, and
 * gate startup on install, version and disable checks that end the process. A further group
 * launches child processes, optionally deprivileged, and closes or kills chrome processes from
 * outside the install folders. Failures are mostly logged and turned into null, false or -1, and
 * several answers (admin, UAC, install folders, log path) are cached in static fields after the
 * first successful read.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Management;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Win32;
using System.Drawing;

using ValneMex;
using ValneMex.Properties;


namespace Bralara
{
  /// <summary>
  /// Holds only static members; the static fields below act as process-wide caches and flags shared
  /// by every caller, and only the log write is guarded by a lock.
  /// </summary>
  public class Utils
  {
    /// <summary>
    /// Cached UAC answer filled by IsUacEnabled; it is only meaningful once mKnowIfUacEnabled is
    /// true.
    /// </summary>
    public static bool mIsUacEnabled = false;

    #region Functions for bringing an existing Bralara UI to front rather than start a new one

    /// <summary>
    /// Set by UnregisterForBringToFront and never cleared, so from then on every signal is ignored
    /// by BringToFrontCallback while the thread-pool wait stays registered.
    /// </summary>
    private static bool mUnregisteredBringToFront = false;

    /// <summary>
    /// Order matters: a hidden window must be shown and a minimized one restored before Activate
    /// can bring it forward; an InvalidOperationException, for example on a closed window, is
    /// logged instead of thrown.
    /// </summary>
    public static void BringToFront(Window w)
    {
      try
      {
        if (!w.IsVisible)
        {
          w.Show();
        }
        if (w.WindowState == WindowState.Minimized)
        {
          w.WindowState = WindowState.Normal;
        }
        w.Activate();
        // Flipping Topmost on and straight back off pushes the window above others in z-order
        // without leaving it pinned; a window that is already topmost is left alone.
        if (!w.Topmost)
        {
          w.Topmost = true;
          w.Topmost = false;
        }
        w.Focus();
      }
      catch (InvalidOperationException e)
      {
        Utils.LogMsg("Failed to bring to front: " + e);
      }
    }

    /// <summary>
    /// Runs on a thread-pool thread each time the named event is signalled; timedOut is ignored
    /// because the wait is registered with an infinite timeout.
    /// </summary>
    public static void BringToFrontCallback(object win, bool timedOut)
    {
      if (mUnregisteredBringToFront)
      {
        return;
      }
      if (!(win is Window))
      {
        return;
      }
      Window w = (Window)win;
      // WPF windows may only be touched from their own dispatcher thread, so the work is
      // marshalled there and this pool thread blocks until it finishes.
      w.Dispatcher.Invoke(new Action(() =>
      {
        BringToFront(w);
      }));
    }

    /// <summary>
    /// Full log file path, built on the first LogMsg call that gets that far and reused afterwards;
    /// it stays null if building it throws, so the next call retries.
    /// </summary>
    private static String mLogName = null;
    private static object mLogLock = new object();

    /// <summary>
    /// The Local\ prefix puts the event in the current session's namespace, so launches in other
    /// logon sessions don't see it; an executable named App.exe yields Local\App.event.
    /// </summary>
    private static String BringToFrontEventName()
    {
      return @"Local\" + Path.ChangeExtension(Path.GetFileName(System.Windows.Forms.Application.ExecutablePath), "event");
    }

    /// <summary>
    /// Called once by the running instance; the wait is registered with executeOnlyOnce false on an
    /// auto-reset event, so each Set from SendBringToFront wakes the callback once and the event
    /// rearms itself.
    /// </summary>
    public static void RegisterForBringToFront(Window w)
    {
      try
      {
        // Creates the event, or opens it if another process created it first, which needs full
        // access; when that throws, the catch retries with only the rights a wait needs.
        using (EventWaitHandle h = new EventWaitHandle(false, EventResetMode.AutoReset, BringToFrontEventName()))
        {
          ThreadPool.RegisterWaitForSingleObject(h, BringToFrontCallback, w, Timeout.Infinite, false);
        }
      }
      catch (Exception e)
      {
        Utils.LogMsg("RegisterForBringToFront: " + e);
        try
        {
          // In case the creator of the event doesn't have permissions to modify and synchronise, try OpenExisting on the existing event
          using (EventWaitHandle h = EventWaitHandle.OpenExisting(BringToFrontEventName(),
                    EventWaitHandleRights.Modify | EventWaitHandleRights.Synchronize))
          {
            ThreadPool.RegisterWaitForSingleObject(h, BringToFrontCallback, w, Timeout.Infinite, false);
          }
        }
        catch (Exception ex)
        {
          Utils.LogMsg("RegisterForBringToFront OpenExisting: " + ex);
        }
      }
    }

    /// <summary>
    /// Does not cancel the pool wait; it only makes later callbacks return early, so it is one-way
    /// for the life of the process.
    /// </summary>
    public static void UnregisterForBringToFront()
    {
      mUnregisteredBringToFront = true;
    }

    /// <summary>
    /// Called by a second launch; if the first instance already created the event, that event keeps
    /// its auto-reset mode and the ManualReset argument has no effect.
    /// </summary>
    public static void SendBringToFront()
    {
      try
      {
        using (EventWaitHandle h = new EventWaitHandle(false, EventResetMode.ManualReset, BringToFrontEventName()))
        {
          // If no instance has created the event, this creates a fresh one that is closed straight
          // after the Set, so nothing is woken.
          h.Set();
        }
      }
      catch (Exception e)
      {
        Utils.LogMsg("SendBringToFront: " + e);
      }
    }

    #endregion

    /// <summary>
    /// Swaps image.Source for the decoder frame whose pixel size best fits the control at the
    /// window's DPI. It does nothing unless the source is a BitmapFrame with a decoder and the
    /// window has a presentation source. Width is used first; Height only when Width is NaN (auto).
    /// </summary>
    public static void FixImageResolution(System.Windows.Controls.Image image, Window window)
    {
      // Find an existing BitmapFrame.
      BitmapFrame frame = image.Source as BitmapFrame;
      if (frame == null)
      {
        return;
      }

      // Find the Decoder that has all of the frames.
      BitmapDecoder decoder = frame.Decoder;
      if (decoder == null)
      {
        return;
      }

      // Find the presentation source, and its transform to find DPI.
      PresentationSource presentationSource = PresentationSource.FromVisual(window);
      if (presentationSource == null || presentationSource.CompositionTarget == null)
      {
        return;
      }
      // M11 and M22 scale device-independent units to device pixels; a 16 unit wide image at 150%
      // scaling gives 16 * 1.5 = 24 pixels, and the int cast drops any fraction.
      Matrix transform = presentationSource.CompositionTarget.TransformToDevice;
      if (!Double.IsNaN(image.Width))
      {
        int targetWidth = (int)(image.Width * transform.M11);
        image.Source = GetBestWidthBitmapFrame(decoder.Frames, targetWidth);
      }
      else if (!Double.IsNaN(image.Height))
      {
        int targetHeight = (int)(image.Height * transform.M22);
        image.Source = GetBestHeightBitmapFrame(decoder.Frames, targetHeight);
      }
    }

    /// <summary>
    /// Uses the application's main window for DPI; if that window has no presentation source yet,
    /// the image is left unchanged.
    /// </summary>
    public static void FixImageResolution(System.Windows.Controls.Image image)
    {
      FixImageResolution(image, System.Windows.Application.Current.MainWindow);
    }

    /// <summary>
    /// Returns an exact width match at once. Otherwise it keeps the smallest frame at least as wide
    /// as the target, or the widest frame if none is large enough, and null for an empty list. E.g.
    /// widths 16, 32, 48, 256 with target 40: 32 replaces 16, 48 replaces 32 because it reaches the
    /// target, and 256 loses to 48, so 48 wins; with target 300 the result is 256.
    /// </summary>
    private static BitmapFrame GetBestWidthBitmapFrame(ReadOnlyCollection<BitmapFrame> frames, int targetWidth)
    {
      // Strategy is to first find a matching size.  
      // Next expand to larger sizes.  
      // Finally shrink to smaller sizes.
      // Bitmap frames are generally stored in the following dimensions:
      //      16x16
      //      24x24
      //      32x32
      //      48x48
      //      64x64
      //      128x128
      //      256x256
      // BitmapSource has one BitmapFrame per scale.
      if (frames.Count == 0)
      {
        return null;
      }

      BitmapFrame bestFrame = frames[0];
      foreach (BitmapFrame bitmapFrame in frames)
      {
        if (bitmapFrame.PixelWidth == targetWidth)
        {
          return bitmapFrame;
        }
        // First clause: an adequate frame beats an inadequate current best; second: among adequate
        // frames the smaller wins; third: while no adequate frame has been found, the larger wins.
        if ((bitmapFrame.PixelWidth >= targetWidth && bestFrame.PixelWidth < targetWidth) ||
            (bitmapFrame.PixelWidth >= targetWidth && bitmapFrame.PixelWidth < bestFrame.PixelWidth) ||
            (bitmapFrame.PixelWidth < targetWidth && bitmapFrame.PixelWidth > bestFrame.PixelWidth))
        {
          bestFrame = bitmapFrame;
        }
      }

      return bestFrame;
    }

    /// <summary>
    /// Same selection as GetBestWidthBitmapFrame applied to PixelHeight; FixImageResolution uses it
    /// only when the control's width is auto.
    /// </summary>
    private static BitmapFrame GetBestHeightBitmapFrame(ReadOnlyCollection<BitmapFrame> frames, int targetHeight)
    {
      // Strategy is to first find a matching size.  
      // Next expand to larger sizes.  
      // Finally shrink to smaller sizes.
      // Bitmap frames are generally stored in the following dimensions:
      //      16x16
      //      24x24
      //      32x32
      //      48x48
      //      64x64
      //      128x128
      //      256x256
      // BitmapSource has one BitmapFrame per scale.
      if (frames.Count == 0)
      {
        return null;
      }

      BitmapFrame bestFrame = frames[0];
      foreach (BitmapFrame bitmapFrame in frames)
      {
        if (bitmapFrame.PixelHeight == targetHeight)
        {
          return bitmapFrame;
        }
        if ((bitmapFrame.PixelHeight >= targetHeight && bestFrame.PixelHeight < targetHeight) ||
            (bitmapFrame.PixelHeight >= targetHeight && bitmapFrame.PixelHeight < bestFrame.PixelHeight) ||
            (bitmapFrame.PixelHeight < targetHeight && bitmapFrame.PixelHeight > bestFrame.PixelHeight))
        {
          bestFrame = bitmapFrame;
        }
      }

      return bestFrame;
    }

    #region Functions for resolving BitmapSources from Windows icons

    public enum IconSize
    {
      SmallIcon,
      LargeIcon
    }

    public enum IconType
    {
      UacShield,
      WarningShield
    }

    // http://stackoverflow.com/questions/539672/wpf-images-with-transparency-become-black-when-converted
    [DllImport("Shell32.dll")]
    static extern int ExtractIconEx(string libName, int iconIndex, [Out] IntPtr[] largeIcon, [Out] IntPtr[] smallIcon, uint nIcons);

    [DllImport("user32.dll")]
    static extern bool DestroyIcon(IntPtr hIcon);

    [DllImport("gdi32.dll")]
    private static extern bool DeleteObject(IntPtr hObject);

    /// <summary>
    /// Extracts one icon of the requested size and returns it as a GDI+ bitmap the caller owns, or
    /// null when extraction or wrapping fails.
    /// </summary>
    public static System.Drawing.Bitmap GetIconBitmapFromFile(string filePath, int index, IconSize iconSize)
    {
      // Get an icon from a file.
      //
      // The SmallIcon is 16x16, LargeIcon is 32x32.

      UInt32 numIcons = 1;
      // One slot serves both sizes: only the array for the requested size is passed and the other
      // is null, so the handle always lands in hLargeIcons[0] whichever size was asked for.
      IntPtr[] hLargeIcons = new IntPtr[numIcons];

      IntPtr[] hLargeIconArray = (iconSize == IconSize.LargeIcon) ? hLargeIcons : null;
      IntPtr[] hSmallIconArray = (iconSize == IconSize.SmallIcon) ? hLargeIcons : null;

      // The result is the count of icons extracted; zero or less is treated as failure before any
      // handle is used.
      int res = ExtractIconEx(filePath, index, hLargeIconArray, hSmallIconArray, numIcons);
      if (res <= 0)
      {
        Utils.LogMsg(String.Format("Failed to extract icon from file: {0} index {1} - result = {2}", filePath, index, res));
        return null;
      }
      try
      {
        System.Drawing.Icon icon = System.Drawing.Icon.FromHandle(hLargeIcons[0]);
        if (icon == null)
        {
          Utils.LogMsg(String.Format("Failed to get icon from handle: {0} index {1} size {2}", filePath, index, iconSize));
          return null;
        }

        // The Icon wraps the native handle without owning it, so the bitmap is produced here
        // before the finally block destroys that handle.
        return icon.ToBitmap();
      }
      finally
      {
        DestroyIcon(hLargeIcons[0]);
      }
    }

    /// <summary>
    /// GetHbitmap makes a GDI bitmap the caller must delete; it is deleted once WPF has built its
    /// own source from it. Freeze makes the result read-only and usable from any thread. Null input
    /// gives null.
    /// </summary>
    public static BitmapSource ConvertBitmapToBitmapSource(System.Drawing.Bitmap bitmap)
    {
      if (bitmap == null)
      {
        return null;
      }

      BitmapSource bitmapSource;
      IntPtr hBitmap = bitmap.GetHbitmap();
      try
      {
        bitmapSource = Imaging.CreateBitmapSourceFromHBitmap(hBitmap, IntPtr.Zero, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
        bitmapSource.Freeze();
      }
      finally
      {
        DeleteObject(hBitmap);
      }

      return bitmapSource;
    }

    /// <summary>
    /// Only the two IconType values map to an index; any other value returns null without touching
    /// the file.
    /// </summary>
    public static System.Drawing.Bitmap LoadIconBitmap(IconType iconType, IconSize iconSize)
    {
      // Wrapper around the above two functions.

      string iconLibraryPath = Environment.SystemDirectory + @"\imageres.dll";
      int iconIndex = 0;
      switch (iconType)
      {
      case IconType.UacShield:
        iconIndex = -78;
        break;
      case IconType.WarningShield:
        iconIndex = -107;
        break;
      default:
        return null;
      }

      return Utils.GetIconBitmapFromFile(iconLibraryPath, iconIndex, iconSize);
    }

    /// <summary>
    /// The GDI+ bitmap is disposed as soon as it has been converted; a null from LoadIconBitmap
    /// passes through the using block and comes back as null.
    /// </summary>
    public static BitmapSource LoadIconBitmapSource(IconType iconType, IconSize iconSize)
    {
      using (System.Drawing.Bitmap bitmap = Utils.LoadIconBitmap(iconType, iconSize))
      {
        return Utils.ConvertBitmapToBitmapSource(bitmap);
      }
    }

    #endregion

    #region Logging

    // Docs say that the current user is GOOD for creating:
    // AppData / Local and Local Low folders
    // LocalLow is also visible to low integrity processes.
    [DllImport("shell32.dll")]
    static extern int SHGetKnownFolderPath([MarshalAs(UnmanagedType.LPStruct)] Guid rfid, uint dwFlags, IntPtr hToken, out IntPtr pszPath);

    /// <summary>
    /// Returns the path for a known-folder GUID; a negative HRESULT becomes an exception, and any
    /// string the shell allocated is freed in the finally block on both paths.
    /// </summary>
    private static string GetKnownFolderPath(Guid knownFolderId)
    {
      IntPtr pszPathPtr = IntPtr.Zero;
      try
      {
        // Call SHGetKnownFolderPath
        int hr = SHGetKnownFolderPath(knownFolderId, 0, IntPtr.Zero, out pszPathPtr);

        // Throw an exception if SHGetKnownFolderPath failed
        if (hr < 0)
          throw Marshal.GetExceptionForHR(hr);

        // Get the path from the returned native string
        return Marshal.PtrToStringAuto(pszPathPtr);
      }
      finally
      {
        // Release the returned native string
        if (pszPathPtr != IntPtr.Zero)
          Marshal.FreeCoTaskMem(pszPathPtr);

      }
    }


    /* Preferred path - note that LocalLow is the preferred location, visible to Low Integrity processes
       See https://msdn.microsoft.com/en-us/library/bb762584.aspx

       Fallback path:
       Docs say that the current user is GOOD for creating AppData / Local and Local Low folders, so we should always be able to write here:
       https://msdn.microsoft.com/en-us/library/system.environment.specialfolder.aspx

       When running as System, the common application data folder is used instead.
      */
    public static void LogMsg(string s)
    {
      // A logging failure must never reach the caller, so every error here, including directory
      // creation or a locked file, ends in a console line instead.
      try
      {
        if (mLogName == null)
        {
          string appDataDir = null;

          // Processes running as LocalSystem log to the machine-wide application data folder;
          // other accounts fall through to the per-user lookups below.
          if (WindowsIdentity.GetCurrent().IsSystem)
          {
            appDataDir = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
          }
          if (appDataDir == null)
          {
            // This function is guaranteed to work on Vista+
            try
            {
              appDataDir = GetKnownFolderPath(new Guid("A520A1A4-1780-4FF6-BD18-167343C5AF16")); // FOLDERID_LocalAppDataLow
            }
            catch (Exception) // failure handled below
            {}
          }

          // Appending Low to the local application data path yields its LocalLow sibling without
          // the native call.
          if (appDataDir == null)
          {
            // fallback to known-good location, using Enumeration and string concatenation
            appDataDir = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + "Low";
          }

          // CreateDirectory also makes any missing parent folders, so only the full path needs
          // checking.
          string logsDir = Path.Combine(appDataDir, "Bralara\\vSentry\\Logs");
          if (!Directory.Exists(logsDir))
          {
            Directory.CreateDirectory(logsDir);
          }

          // Use same name without extension + ".log" (So "Foo.exe" => "Foo.log".
          // In particular, this is different from PID in case a service is stopped and started
          // then it restarts with a different PID.
          string filename = Path.ChangeExtension(Path.GetFileName(System.Windows.Forms.Application.ExecutablePath), "log");
          mLogName = Path.Combine(logsDir, filename);
        }

        // The path is resolved outside the lock, but each append opens, writes and closes the file
        // under it, so lines from this process's threads are not interleaved.
        lock (mLogLock)
        {
          using (StreamWriter sw = File.AppendText(mLogName))
          {
            string now = Helpers.DateTimeLogString(DateTime.Now);
            int processId = Process.GetCurrentProcess().Id;
            int threadId = Thread.CurrentThread.ManagedThreadId;
            // Each line is a timestamp, then the process id padded to five digits and the managed
            // thread id to three, then the message; process 42 and thread 7 give P00042T007.
            sw.WriteLine("{0} P{1:D5}T{2:D3} {3}", now, processId, threadId, s);
            sw.Flush();
            sw.Close();
          }
        }
      }
      catch (Exception e)
      {
        // Really bad to be halted by a LogMsg failure.
        System.Console.WriteLine("LogMsg(" + s + ") failed: " + e);
      }
    }

    #endregion

    #region Install dir and version checks

    //
    // Version checks: terminate if we're not the current version and we're running as admin
    // For safety, we assume present if the registry queries fail.
    //

    public static string mInstallDir = null;

    /// <summary>
    /// Cached like mInstallDir; both stay null while the registry value is missing, so each call
    /// reads the registry again until it is found.
    /// </summary>
    public static string mInstallLaunchDir = null;

    /// <summary>
    /// Returns the install folder from a versioned HKLM key, or null when the value is absent;
    /// CheckInstallAndVersion treats null as no install.
    /// </summary>
    public static string InstallDir()
    {
      if (mInstallDir == null)
      {
        mInstallDir = (String)Utils.GetHKLMValue("Software\\Bralara\\vSentry\\4.0.4.511\\State", "InstallDir");
      }
      return mInstallDir;
    }

    public static string InstallLaunchDir()
    {
      if (mInstallLaunchDir == null)
      {
        mInstallLaunchDir = (String)Utils.GetHKLMValue("Software\\Bralara\\vSentry\\4.0.4.511\\State", "UnversionedInstallDir");
      }
      return mInstallLaunchDir;
    }

    /// <summary>
    /// Reads through the Registry class directly; only the string "0" counts as not activated,
    /// while a missing value, a non-string value or any read error yields true.
    /// </summary>
    public static bool IsProductActivated()
    {
      try
      {
        String value = Registry.GetValue(@"HKEY_LOCAL_MACHINE\Software\Bralara\vSentry\State", @"Installer.IsProductActivated", null) as String;
        if (value != null)
        {
          return value != "0";
        }
      }
      catch (Exception e)
      {
        Utils.LogMsg("Failed to get activated flag: " + e);
      }
      // Default true - desktop UI will handle this and bug user
      return true;
    }

    /// <summary>
    /// Returns true when the service's recorded version differs from the one hard-coded here.
    /// RunningVersion wins over CurrentVersion when both exist, and if neither can be read the
    /// answer is false.
    /// </summary>
    public static bool IsThisVersionDormant()
    {
      Utils.LogMsg("IsThisVersionDormant() called for version 4.0.4.511");
      Object currentVersion = Utils.GetHKLMValue("System\\CurrentControlSet\\services\\BrService\\CurrentVersion", "Version");
      Object runningVersion = Utils.GetHKLMValue("System\\CurrentControlSet\\services\\BrService\\RunningVersion", "Version");

      // RunningVersion key only exists if someone calls BrStart but is not necessarily running
      if (runningVersion != null)
      {
        Utils.LogMsg("- Found RunningVersion " + (string)runningVersion);
        return ("4.0.4.511" != (String)runningVersion);
      }
      else if (currentVersion != null)
      {
        Utils.LogMsg("- Found CurrentVersion " + (string)currentVersion);
        return ("4.0.4.511" != (String)currentVersion);
      }
      Utils.LogMsg("- Unexpected: Could not read System\\CurrentControlSet\\services\\BrService\\CurrentVersion");
      // This is a failure to query the version. This means nobody should be trusting us.
      // (But we do not treat it as dormant in case we should still do the start-menu cleanup.)
      return false;
    }

    // Check for are we dormant - see comments on IsThisVersionDormant
    // Note: don't check for install present, as PrepareToPlayUninstallSetup uses this!
    public static bool IsThisVersionCurrent()
    {
      // Unlike IsThisVersionDormant, only CurrentVersion is consulted here.
      object currentVersion = GetHKLMValue("System\\CurrentControlSet\\services\\BrService\\CurrentVersion", "Version");
      if (currentVersion != null)
        return ("4.0.4.511" == (string)currentVersion);

      // The flag makes the missing-value message appear once per process rather than on every
      // call.
      if (!sCurrentVersionMissingWarningLogged)
      {
        Utils.LogMsg("Unexpected: Could not read System\\CurrentControlSet\\services\\BrService\\CurrentVersion");
        sCurrentVersionMissingWarningLogged = true;
      }

      // If there is no version, then the service is not defined, and so there is nothing to run
      // anyway.
      return true;
    }
    private static bool sCurrentVersionMissingWarningLogged = false;

    /// <summary>
    /// Meant to run before any UI work: both failures end the process with exit code 0 through
    /// Environment.Exit, with a warning box only in the no-install case.
    /// </summary>
    public static void CheckInstallAndVersion()
    {
      // Bail if no install
      if (InstallDir() == null)
      {
        System.Windows.MessageBox.Show(Resources.InstallationNotFoundMsg, Resources.GenericTitle,
                            MessageBoxButton.OK, MessageBoxImage.Warning);
        Environment.Exit(0);
      }

      // Bail if dormant.
      // The user should never see any UI, as it is uninstalling.
      if (IsThisVersionDormant())
      {
        Utils.LogMsg("Version 4.0.4.511 launched, is dormant, terminating.");
        Environment.Exit(0);
      }
    }

    /// <summary>
    /// Adds a third gate after the install and version checks: a true hard-disabled property shows
    /// a warning and exits with code 0.
    /// </summary>
    public static void CheckInstallAndVersionAndEnabled()
    {
      CheckInstallAndVersion();

      // Terminate if hard-disabled
      if (CppLibs.GetPropertyBoolean("vSentry.HardDisabled"))
      {
        System.Windows.MessageBox.Show(Resources.HardDisabledvSentryMessage, Resources.GenericTitle,
                            MessageBoxButton.OK, MessageBoxImage.Warning);
        Environment.Exit(0);
      }
    }

    /// <summary>
    /// Unknown names come back unchanged, so new registry entries still appear in the summary under
    /// their raw key name.
    /// </summary>
    private static string GetAppPackPrettyName(string appPackRegName)
    {
      // Map internal reg names to user-visible display names - for all supported app packs
      switch (appPackRegName)
      {
      case "adobeacrobat": return "Adobe Acrobat";
      case "adobereader": return "Adobe Reader";
      case "chrome": return "Chrome";
      case "firefox": return "Firefox";
      case "flash": return "Adobe Flash";
      case "ie": return "Internet Explorer";
      case "java": return "Java";
      case "office": return "Microsoft Office";
      case "other_apps": return "Other";
      case "quicktime": return "Quicktime";
      case "silverlight": return "Silverlight";
      case "windows": return "Windows";
      case "wmp": return "Windows Media Player";
      }
      return appPackRegName;
    }

    /// <summary>
    /// Builds one line from two registry levels: each subkey under the support key is an app pack,
    /// and that pack's own subkey names are joined with a slash. A pack with subkeys a and b gives
    /// its display name, a colon, then a/b, and packs are separated by a comma and space. Packs
    /// with no subkeys are skipped, and a missing root or any exception returns an empty string.
    /// </summary>
    public static string GetAppPackSummary()
    {
      try
      {
        List<string> appPackNames = EnumHKLMSubKeys("Software\\Bralara\\ApplicationSupport");
        if (appPackNames == null)
        {
          return "";
        }
        List<string> appPackSummary = new List<string>();
        foreach (string appPackName in appPackNames)
        {
          List<string> browsers = EnumHKLMSubKeys("Software\\Bralara\\ApplicationSupport\\" + appPackName);
          if (browsers == null)
          {
            continue;
          }
          string browsersStr = String.Join("/", browsers.ToArray());
          if (browsersStr == "")
          {
            continue;
          }
          appPackSummary.Add(String.Format("{0}: {1}", GetAppPackPrettyName(appPackName), browsersStr));
        }
        return String.Join(", ", appPackSummary.ToArray());
      }
      catch (Exception e)
      {
        Log.DefaultLog().Error("Unexpected exception fetching app pack info: " + e);
      }
      return "";
    }

    #endregion

    #region Admin and UAC

    //
    // Info routines
    //

    public static bool mKnowIfIsAdmin = false;
    /// <summary>
    /// Filled by IsAdmin on first call; the role check runs once per process and is not repeated.
    /// </summary>
    public static bool mIsAdmin = false;
    public static bool mKnowIfUacEnabled = false;

    public static bool IsAdmin()
    {
      if (!mKnowIfIsAdmin)
      {
        WindowsPrincipal principal = new WindowsPrincipal(WindowsIdentity.GetCurrent());
        mIsAdmin = principal.IsInRole(WindowsBuiltInRole.Administrator);
        mKnowIfIsAdmin = true;
      }
      return mIsAdmin;
    }

    /// <summary>
    /// UAC counts as enabled unless the EnableLUA policy value reads exactly 0; a missing value or
    /// unreadable key counts as enabled, and the answer is cached after the first call.
    /// </summary>
    public static bool IsUacEnabled()
    {
      if (!mKnowIfUacEnabled)
      {
        {
          Object value = GetHKLMValue("Software\\Microsoft\\Windows\\CurrentVersion\\Policies\\System", "EnableLUA");
          mIsUacEnabled = (value == null || value.ToString() != "0");
          mKnowIfUacEnabled = true;
        }
      }
      return mIsUacEnabled;
    }

    /// <summary>
    /// Both safe boot modes count, with or without networking; SpawnLow and CallLow use this to
    /// skip the deprivileged path.
    /// </summary>
    public static bool IsSafeMode()
    {
      BootMode bootMode = SystemInformation.BootMode;
      return (bootMode == BootMode.FailSafe || bootMode == BootMode.FailSafeWithNetwork);
    }

    #endregion

    #region Generic Registry read/write

    /// <summary>
    /// Win32 registry access mask bits; KEY_WOW64_64KEY makes even a 32-bit process open the 64-bit
    /// registry view.
    /// </summary>
    public const int KEY_QUERY_VALUE = 1;
    public const int KEY_ENUMERATE_SUB_KEYS = 8;
    public const int KEY_WOW64_64KEY = 0x0100;

    /// <summary>
    /// These are the predefined Win32 root key handle values, passed straight to RegOpenKeyEx and
    /// RegDeleteKeyEx.
    /// </summary>
    public static UIntPtr HKCR { get { return (UIntPtr)0x80000000; } }
    public static UIntPtr HKCU { get { return (UIntPtr)0x80000001; } }
    public static UIntPtr HKLM { get { return (UIntPtr)0x80000002; } }

    public static List<string> EnumHKLMSubKeys(string key)
    {
      return EnumSubKeys(HKLM, key);
    }
    public static List<string> EnumHKCUSubKeys(string key)
    {
      return EnumSubKeys(HKCU, key);
    }

    [DllImport("advapi32.dll")]
    private static extern UInt32 RegOpenKeyEx(UIntPtr hKey, string lpSubKey, UInt32 ulOptions, Int32 samDesired, out IntPtr phkResult);
    [DllImport("advapi32.dll")]
    private static extern UInt32 RegCloseKey(IntPtr hKey);
    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern UInt32 RegQueryValueEx(IntPtr hKey, string lpValueName, Int32 lpReserved, ref RegistryValueKind lpType, IntPtr lpData, ref Int32 lpcbData);
    [DllImport("advapi32.dll")]
    private static extern int RegEnumKeyEx(IntPtr hkey, UInt32 index, StringBuilder lpName, ref UInt32 lpcbName, IntPtr reserved, IntPtr lpClass, IntPtr lpcbClass, out long lpftLastWriteTime);
    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern Int32 RegDeleteKeyEx(UIntPtr hKey, String lpSubKey, UInt32 samDesired, UInt32 reserved);

    /// <summary>
    /// Returns the names of the immediate subkeys, an empty list when there are none, and null when
    /// the key cannot be opened or an exception occurs; the opened key is closed on every path.
    /// </summary>
    public static List<string> EnumSubKeys(UIntPtr hive, string key)
    {
      IntPtr hKey = IntPtr.Zero;
      try
      {
        UInt32 ret = RegOpenKeyEx(hive, key, 0, KEY_ENUMERATE_SUB_KEYS | KEY_QUERY_VALUE | KEY_WOW64_64KEY, out hKey);
        if (ret != 0)
        {
          // If a 32-bit only key, or weird Bralara 32/64 value issue,
          // just return null.
          return null;
        }
        StringBuilder sb = new StringBuilder(1024);
        List<string> subKeys = new List<string>();
        // Counts up from zero until RegEnumKeyEx returns nonzero, which normally marks the end of
        // the list; any other error, such as a name too long for the 1024-character buffer, also
        // stops the enumeration, keeping what was found so far.
        for (UInt32 idx = 0; true; idx++)
        {
          long time;
          // The length is in-out: the API overwrites it with the name length, so it is reset to
          // the buffer size before every call.
          UInt32 l = (UInt32)sb.Capacity;
          Int32 status = RegEnumKeyEx(hKey, idx, sb, ref l, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, out time);
          if (status == 0)
          {
            subKeys.Add(sb.ToString());
            sb.Length = 0;
          }
          else
          {
            break;
          }
        }
        return subKeys;
      }
      catch (Exception)
      {
      }
      finally
      {
        if (hKey != IntPtr.Zero)
        {
          RegCloseKey(hKey);
        }
      }
      return null;
    }

    /// <summary>
    /// Reads one value and returns it boxed as string, int or long for string, DWORD and QWORD
    /// types; a missing key, a missing or empty value, or any other type such as multi-string or
    /// binary gives null.
    /// </summary>
    public static Object GetRegistryValue(UIntPtr hive, string key, string value)
    {
      IntPtr hKey = IntPtr.Zero;
      IntPtr pData = IntPtr.Zero;
      try
      {
        Int32 datalen = 0;
        UInt32 status = RegOpenKeyEx(hive, key, 0, KEY_QUERY_VALUE | KEY_WOW64_64KEY, out hKey);
        if (status != 0)
        {
          Log.DefaultLog().Verbose("GetRegistryValue could not open " + key + " : " + Helpers.GetWinErrorMessage((int)status));
          return null;
        }
        RegistryValueKind type = RegistryValueKind.Unknown;
        // The first call passes no buffer only to learn the size in bytes; the second call fills a
        // buffer of exactly that size.
        RegQueryValueEx(hKey, value, 0, ref type, IntPtr.Zero, ref datalen);
        if (datalen == 0)
        {
          // Note: this is fine - it means there is no value - not an error
          return null;
        }
        pData = Marshal.AllocHGlobal(datalen);
        status = RegQueryValueEx(hKey, value, 0, ref type, pData, ref datalen);
        if (status != 0)
        {
          return null;
        }
        switch (type)
        {
          case RegistryValueKind.String:
            // Reads UTF-16 characters up to the first null character, which the stored string
            // normally ends with.
            return Marshal.PtrToStringUni(pData);
          case RegistryValueKind.DWord:
            return Marshal.ReadInt32(pData);
          case RegistryValueKind.QWord:
            return Marshal.ReadInt64(pData);
        }
      }
      catch (Exception)
      {
      }
      finally
      {
        // Both the key handle and the unmanaged buffer are released here on every path, including
        // the early returns.
        if (hKey != IntPtr.Zero)
        {
          RegCloseKey(hKey);
        }
        if (pData != IntPtr.Zero)
        {
          Marshal.FreeHGlobal(pData);
        }
      }
      return null;
    }

    public static Object GetHKCRValue(string key, string value)
    {
      return GetRegistryValue(HKCR, key, value);
    }

    public static Object GetHKLMValue(string key, string value)
    {
      return GetRegistryValue(HKLM, key, value);
    }

    public static Object GetHKCUValue(string key, string value)
    {
      return GetRegistryValue(HKCU, key, value);
    }

    /// <summary>
    /// Deletes under HKCU in the 64-bit view; RegDeleteKeyEx only removes a key that has no
    /// subkeys, so true means that leaf key is gone.
    /// </summary>
    public static bool DeleteHKCUKey(string key)
    {
      return (RegDeleteKeyEx(HKCU, key, KEY_WOW64_64KEY, 0) == 0);
    }

    /// <summary>
    /// Only ERROR_FILE_NOT_FOUND counts as absent; any other outcome, including access denied or an
    /// exception, reports the key as present.
    /// </summary>
    public static bool RegKeyExists(UIntPtr hive, string key)
    {
      IntPtr hKey = IntPtr.Zero;
      try
      {
        UInt32 status = RegOpenKeyEx(hive, key, 0, KEY_QUERY_VALUE | KEY_WOW64_64KEY, out hKey);
        if (status == ValneMex.Constants.Win.ERROR_FILE_NOT_FOUND)
        {
          return false;
        }
      }
      catch (Exception)
      {
      }
      finally
      {
        if (hKey != IntPtr.Zero)
        {
          RegCloseKey(hKey);
        }
      }
      return true;
    }

    public static bool RegKeyExistsHKLM(string key)
    {
      return RegKeyExists(HKLM, key);
    }
    public static bool RegKeyExistsHKCU(string key)
    {
      return RegKeyExists(HKCU, key);
    }

    #endregion

    #region Processes

    //
    // Process-wide utilities
    //

    public static List<Process> GetProcessesByNameCurrentSession(string name)
    {
      // Filters to the caller's session so processes of other logged-on users are ignored; the
      // returned Process objects are not disposed here and belong to the caller.
      Process[] processes = Process.GetProcessesByName(name);
      int currentSessionID = Process.GetCurrentProcess().SessionId;
      return processes.Where(p => p.SessionId == currentSessionID).ToList();
    }

    public static bool IsProcessRunning(string name)
    {
      return GetProcessesByNameCurrentSession(name).Count > 0;
    }

    /// <summary>
    /// UseShellExecute is false so CreateNoWindow takes effect and the file is started directly;
    /// returns false when Start throws. Disposing the Process object releases only this handle, not
    /// the child process.
    /// </summary>
    public static bool Spawn(string executable, string args, bool visible)
    {
      using (Process process = new Process())
      {
        process.StartInfo.UseShellExecute = false;
        process.StartInfo.FileName = executable;
        process.StartInfo.Arguments = args;
        process.StartInfo.CreateNoWindow = !visible;
        process.StartInfo.WindowStyle = visible ? ProcessWindowStyle.Normal : ProcessWindowStyle.Hidden;
        try
        {
          return process.Start();
        }
        catch (Exception e)
        {
          Utils.LogMsg(String.Format("Error - Exception spawning process {0} with args {1} - {2}", executable, args, e));
        }
      }
      return false;
    }

    /// <summary>
    /// When the process is elevated at high integrity outside safe mode, the launch goes through
    /// Deprivilege; otherwise the child starts with the current token.
    /// </summary>
    public static bool SpawnLow(string executable, string args, bool visible)
    {
      if (Utils.IsAdmin() && Deprivilege.IsHighIntegrity() && !IsSafeMode())
      {
        return Deprivilege.SpawnDeprivileged(executable, args, visible);
      }
      else
      {
        return Utils.Spawn(executable, args, visible);
      }
    }

    /// <summary>
    /// Without shell execute, it waits for exit and gathers the non-empty stdout lines; with shell
    /// execute it returns exit code 0 as soon as the process starts, without waiting. A failed
    /// start or an exception gives ExitCode -1 with no output.
    /// </summary>
    public static ProcessResult Call(string executable, string args, bool visible, bool useShellExecute = false)
    {
      Log log = Log.DefaultLog();
      using (Process process = new Process())
      {
        process.StartInfo.UseShellExecute = useShellExecute;
        process.StartInfo.FileName = executable;
        process.StartInfo.CreateNoWindow = !visible;
        process.StartInfo.WindowStyle = visible ? ProcessWindowStyle.Normal : ProcessWindowStyle.Hidden;
        List<string> lines = new List<string>();
        if (useShellExecute == false)
        {
          process.StartInfo.Arguments = args;
          process.StartInfo.RedirectStandardOutput = true;
          // Raised on a pool thread once per line; null or empty Data is not stored, and the empty
          // marker is logged only while nothing has been captured.
          process.OutputDataReceived += (senderProcess, dataRcvEvent) =>
          {
            if (!string.IsNullOrEmpty(dataRcvEvent.Data))
            {
              log.Debug(args + ": " + dataRcvEvent.Data);
              lines.Add(dataRcvEvent.Data);
            }
            else if (lines.Count == 0)
            {
              log.Debug(args + ": <empty>");
            }
          };
        }
        try
        {
          if (!process.Start())
          {
            return new ProcessResult(-1);
          }
          else if (useShellExecute == true)
          {
            return new ProcessResult(0);
          }
          process.BeginOutputReadLine();
          // The parameterless WaitForExit also waits for the redirected output to reach end of
          // stream, so every line is in the list once it returns.
          process.WaitForExit();
          // When a failing process prints nothing, its exit code becomes the only line; exit code
          // 5 gives Output holding the single string "5", so callers reading Output still see
          // something.
          if (lines.Count == 0)
          {
            log.Debug(String.Format("No output for {0} - exit code is {1}", args, process.ExitCode));
            if (process.ExitCode != 0)
            {
              lines.Add(process.ExitCode.ToString());
            }
          }
          return new ProcessResult(process.ExitCode, lines.ToArray());
        }
        catch (Exception e)
        {
          Utils.LogMsg(String.Format("Error - Exception calling process {0} with args {1} - {2}", executable, args, e));
        }
      }
      return new ProcessResult(-1);
    }

    /// <summary>
    /// Returns only the exit code; the deprivileged branch uses the same admin, integrity and
    /// safe-mode test as SpawnLow.
    /// </summary>
    public static int CallLow(string executable, string args, bool visible)
    {
      if (Utils.IsAdmin() && Deprivilege.IsHighIntegrity() && !IsSafeMode())
      {
        return Deprivilege.RunDeprivileged(executable, args, visible);
      }
      else
      {
        return Utils.Call(executable, args, visible).ExitCode;
      }
    }

    #endregion

    #region Chrome "special" handling

    /// <summary>
    /// Reading HasExited and MainModule needs access to the process; if any chrome process in the
    /// session throws, the answer is true, and with no such processes it is false.
    /// </summary>
    private static bool IsChromeProcessInaccessible()
    {
      foreach (Process chromeProc in GetProcessesByNameCurrentSession("chrome"))
      {
        try
        {
          bool exited = chromeProc.HasExited;
          String filename = chromeProc.MainModule.FileName;
        }
        catch (Exception)
        {
          return true;
        }
      }
      return false;
    }

    /// <summary>
    /// Keeps running chrome processes whose main module lies outside both install folders; the
    /// others, and any that throw, are disposed here, so the caller owns the returned list.
    /// </summary>
    private static List<Process> GetNativeChromeProcessList()
    {
      List<Process> exes = new List<Process>();
      foreach (Process chromeProc in GetProcessesByNameCurrentSession("chrome"))
      {
        try
        {
          if (!chromeProc.HasExited && !chromeProc.MainModule.FileName.StartsWith(Utils.InstallDir())
              && !chromeProc.MainModule.FileName.StartsWith(Utils.InstallLaunchDir()))
          {
            exes.Add(chromeProc);
          }
          else
          {
            chromeProc.Dispose();
          }
        }
        catch (Exception e)
        {
          Utils.LogMsg("Error - exception accessing chrome process: " + e);
          chromeProc.Dispose();
        }
      }
      return exes;
    }

    /// <summary>
    /// Allows up to one second of repeated CloseMainWindow passes, relisting after each, then kills
    /// whatever the last list still holds.
    /// </summary>
    private static void KillNativeChromeProcesses()
    {
      DateTime startTime = DateTime.Now;
      // For up to 1s Close existing main windows - let each close a window and its subprocesses cleanly
      List<Process> exes = GetNativeChromeProcessList();
      // The update clause builds a new list after the old one is disposed, so the kill loop below
      // works on the list from the last pass, or from the first call if the loop never ran.
      for (;
            exes.Count > 0 && DateTime.Now.Subtract(startTime).TotalSeconds < 1;
            exes = GetNativeChromeProcessList())
      {
        foreach (Process chromeProc in exes)
        {
          try
          {
            if (!chromeProc.HasExited)
            {
              chromeProc.CloseMainWindow();
            }
          }
          catch (Exception e)
          {
            Utils.LogMsg("Error - exception closing chrome window: " + e);
          }
        }
        // the next pass lists the processes anew
        exes.ForEach(p => p.Dispose());
      }
      // Next then Kill each remaining process without warning
      foreach (Process chromeProc in exes)
      {
        try
        {
          if (!chromeProc.HasExited)
          {
            chromeProc.Kill();
          }
        }
        catch (Exception e)
        {
          Utils.LogMsg("Error - exception killing chrome process: " + e);
        }
      }
      exes.ForEach(p => p.Dispose());
    }

    /// <summary>
    /// Acts only when the redirect property is true and the browser mode is enabled or auto-detect.
    /// If any process can't be inspected, it only warns the user; otherwise it kills the native
    /// processes only when some exist and the user answers Yes.
    /// </summary>
    public static void DoNativeChromeCheck()
    {
      // The integer property is cast straight to the enum, so a value outside it fails both
      // comparisons and nothing happens.
      BrowserChromeSupport chromeSupport = (BrowserChromeSupport)CppLibs.GetPropertyInteger("Browser.Chrome");
      if (CppLibs.GetPropertyBoolean("Browser.ChromeRedirect")
          && (chromeSupport == BrowserChromeSupport.BrowserChromeEnabled || chromeSupport == BrowserChromeSupport.BrowserChromeHostAutoDetect))
      {
        if (IsChromeProcessInaccessible())
        {
          // Advise user to close all instance of Chrome: access to the process failing because we are running at low integrity
          System.Windows.MessageBox.Show(Resources.CloseChromeUserMsg, Resources.GenericTitle, MessageBoxButton.OK, MessageBoxImage.Warning);
          return;
        }
        if (Utils.GetNativeChromeProcessList().Count > 0
          && System.Windows.MessageBox.Show(Resources.CloseChromeAutoMsg, Resources.GenericTitle, MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes)
        {
          // Force Close all instances of Chrome: we are running at low integrity
          KillNativeChromeProcesses();
        }
      }
    }

    #endregion
  }

  /// <summary>
  /// Result of Call; the exit-code-only constructor gives an empty Output array, and the others
  /// store the given line or array as passed.
  /// </summary>
  public class ProcessResult
  {
    public int ExitCode { get; set; }
    public string[] Output { get; set; }

    public ProcessResult(int exitCode)
    {
      this.ExitCode = exitCode;
      this.Output = new string[0];
    }

    /// <summary>
    /// Wraps a single string as a one-element Output array.
    /// </summary>
    public ProcessResult(int exitCode, string output)
    {
      this.ExitCode = exitCode;
      this.Output = new string[1] { output };
    }

    public ProcessResult(int exitCode, string[] output)
    {
      this.ExitCode = exitCode;
      this.Output = output;
    }
  }


}
