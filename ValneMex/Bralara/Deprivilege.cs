using System;
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace Bralara
{
  /// <summary>
  /// Starts programs without the caller's elevation: an elevated (high integrity) process hands the
  /// program the token of the desktop shell, so it runs at the logged-on user's normal integrity level.
  /// Windows integrity levels exist only on Windows; elsewhere no process is high integrity, and the
  /// programs are started as the caller itself (Utils.Spawn / Utils.Call).
  /// </summary>
  public static class Deprivilege
  {
    private const int SECURITY_MANDATORY_HIGH_RID = 0x3000;
    private const int TokenIntegrityLevel = 25;
    private const uint TOKEN_QUERY = 0x0008;
    private const uint TOKEN_DUPLICATE = 0x0002;
    private const uint TOKEN_ASSIGN_PRIMARY = 0x0001;
    private const uint TOKEN_ADJUST_DEFAULT = 0x0080;
    private const uint TOKEN_ADJUST_SESSIONID = 0x0100;
    private const uint PROCESS_QUERY_INFORMATION = 0x0400;
    private const int SecurityImpersonation = 2;
    private const int TokenPrimary = 1;
    private const uint CREATE_NO_WINDOW = 0x08000000;
    private const uint CREATE_UNICODE_ENVIRONMENT = 0x00000400;
    private const int STARTF_USESHOWWINDOW = 0x00000001;
    private const short SW_HIDE = 0;
    private const short SW_SHOWNORMAL = 1;
    private const uint INFINITE = 0xFFFFFFFF;

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct STARTUPINFO
    {
      public int cb;
      public string lpReserved;
      public string lpDesktop;
      public string lpTitle;
      public int dwX, dwY, dwXSize, dwYSize, dwXCountChars, dwYCountChars, dwFillAttribute, dwFlags;
      public short wShowWindow, cbReserved2;
      public IntPtr lpReserved2, hStdInput, hStdOutput, hStdError;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct PROCESS_INFORMATION
    {
      public IntPtr hProcess, hThread;
      public int dwProcessId, dwThreadId;
    }

    [DllImport("kernel32.dll")]
    private static extern IntPtr GetCurrentProcess();

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern IntPtr OpenProcess(uint access, bool inherit, uint processId);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool CloseHandle(IntPtr handle);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern uint WaitForSingleObject(IntPtr handle, uint milliseconds);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetExitCodeProcess(IntPtr process, out int exitCode);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool OpenProcessToken(IntPtr process, uint access, out IntPtr token);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool GetTokenInformation(IntPtr token, int infoClass, IntPtr info, int length, out int returnLength);

    [DllImport("advapi32.dll")]
    private static extern IntPtr GetSidSubAuthorityCount(IntPtr sid);

    [DllImport("advapi32.dll")]
    private static extern IntPtr GetSidSubAuthority(IntPtr sid, int index);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool DuplicateTokenEx(IntPtr token, uint access, IntPtr attributes, int impersonationLevel, int tokenType, out IntPtr newToken);

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CreateProcessWithTokenW(IntPtr token, int logonFlags, string applicationName, string commandLine,
                                                       uint creationFlags, IntPtr environment, string currentDirectory,
                                                       ref STARTUPINFO startupInfo, out PROCESS_INFORMATION processInfo);

    [DllImport("user32.dll")]
    private static extern IntPtr GetShellWindow();

    [DllImport("user32.dll", SetLastError = true)]
    private static extern uint GetWindowThreadProcessId(IntPtr window, out uint processId);

    private static bool IsWindows
    {
      get { return Environment.OSVersion.Platform == PlatformID.Win32NT; }
    }

    /// <summary>
    /// Whether this process runs at high (elevated) integrity or above.
    /// </summary>
    public static bool IsHighIntegrity()
    {
      if (!IsWindows)
      {
        return false;
      }

      IntPtr token;
      if (!OpenProcessToken(GetCurrentProcess(), TOKEN_QUERY, out token))
      {
        throw new Win32Exception(Marshal.GetLastWin32Error());
      }
      IntPtr info = IntPtr.Zero;
      try
      {
        int length;
        GetTokenInformation(token, TokenIntegrityLevel, IntPtr.Zero, 0, out length);
        info = Marshal.AllocHGlobal(length);
        if (!GetTokenInformation(token, TokenIntegrityLevel, info, length, out length))
        {
          throw new Win32Exception(Marshal.GetLastWin32Error());
        }
        // TOKEN_MANDATORY_LABEL: the label's SID comes first; its last sub-authority is the integrity level.
        IntPtr sid = Marshal.ReadIntPtr(info);
        int count = Marshal.ReadByte(GetSidSubAuthorityCount(sid));
        int level = Marshal.ReadInt32(GetSidSubAuthority(sid, count - 1));
        return level >= SECURITY_MANDATORY_HIGH_RID;
      }
      finally
      {
        if (info != IntPtr.Zero)
        {
          Marshal.FreeHGlobal(info);
        }
        CloseHandle(token);
      }
    }

    /// <summary>
    /// Starts the program without elevation; returns whether it started.
    /// </summary>
    public static bool SpawnDeprivileged(string executable, string args, bool visible)
    {
      if (!IsWindows)
      {
        return Utils.Spawn(executable, args, visible);
      }

      PROCESS_INFORMATION process;
      if (!StartWithShellToken(executable, args, visible, out process))
      {
        return false;
      }
      CloseHandle(process.hThread);
      CloseHandle(process.hProcess);
      return true;
    }

    /// <summary>
    /// Runs the program without elevation and waits for it; returns its exit code, -1 when it could not start.
    /// </summary>
    public static int RunDeprivileged(string executable, string args, bool visible)
    {
      if (!IsWindows)
      {
        return Utils.Call(executable, args, visible).ExitCode;
      }

      PROCESS_INFORMATION process;
      if (!StartWithShellToken(executable, args, visible, out process))
      {
        return -1;
      }
      try
      {
        int exitCode;
        WaitForSingleObject(process.hProcess, INFINITE);
        return GetExitCodeProcess(process.hProcess, out exitCode) ? exitCode : -1;
      }
      finally
      {
        CloseHandle(process.hThread);
        CloseHandle(process.hProcess);
      }
    }

    // Starts the program with a primary token duplicated from the desktop shell's process.
    private static bool StartWithShellToken(string executable, string args, bool visible, out PROCESS_INFORMATION process)
    {
      process = new PROCESS_INFORMATION();
      IntPtr shellProcess = IntPtr.Zero, shellToken = IntPtr.Zero, token = IntPtr.Zero;
      try
      {
        uint shellPid;
        IntPtr shellWindow = GetShellWindow();
        if (shellWindow == IntPtr.Zero || GetWindowThreadProcessId(shellWindow, out shellPid) == 0)
        {
          Utils.LogMsg("Error - No desktop shell to start " + executable + " without elevation");
          return false;
        }
        shellProcess = OpenProcess(PROCESS_QUERY_INFORMATION, false, shellPid);
        if (shellProcess == IntPtr.Zero ||
            !OpenProcessToken(shellProcess, TOKEN_DUPLICATE, out shellToken) ||
            !DuplicateTokenEx(shellToken, TOKEN_QUERY | TOKEN_ASSIGN_PRIMARY | TOKEN_DUPLICATE | TOKEN_ADJUST_DEFAULT | TOKEN_ADJUST_SESSIONID,
                              IntPtr.Zero, SecurityImpersonation, TokenPrimary, out token))
        {
          Utils.LogMsg(String.Format("Error - Cannot take the shell's token to start {0}: {1}", executable, new Win32Exception(Marshal.GetLastWin32Error()).Message));
          return false;
        }

        STARTUPINFO startup = new STARTUPINFO();
        startup.cb = Marshal.SizeOf(typeof(STARTUPINFO));
        startup.dwFlags = STARTF_USESHOWWINDOW;
        startup.wShowWindow = visible ? SW_SHOWNORMAL : SW_HIDE;
        string commandLine = "\"" + executable + "\"" + (String.IsNullOrEmpty(args) ? "" : " " + args);
        uint flags = CREATE_UNICODE_ENVIRONMENT | (visible ? 0 : CREATE_NO_WINDOW);
        if (!CreateProcessWithTokenW(token, 0, executable, commandLine, flags, IntPtr.Zero, null, ref startup, out process))
        {
          Utils.LogMsg(String.Format("Error - Cannot start {0} with args {1} without elevation: {2}", executable, args, new Win32Exception(Marshal.GetLastWin32Error()).Message));
          return false;
        }
        return true;
      }
      finally
      {
        if (token != IntPtr.Zero) CloseHandle(token);
        if (shellToken != IntPtr.Zero) CloseHandle(shellToken);
        if (shellProcess != IntPtr.Zero) CloseHandle(shellProcess);
      }
    }
  }
}
