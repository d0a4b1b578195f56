/*
 * Starts the desktop player as one instance per session, or runs an uninstall when given an
 * uninstall switch. Main checks for the uninstall switch first, then tries to bring a window of
 * another running copy to the front, and only then claims a named mutex before running MainForm. A
 * copy that loses the mutex broadcasts a registered message, retries activation and exits. The
 * uninstall path removes the autorun value, registry entries, shortcuts and other running copies,
 * and can also remove user data. It then hands deletion of the install folder to a background
 * PowerShell script.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.Collections.Generic;
using Microsoft.Win32;

internal static class Program {
  [DllImport("user32.dll")]
  private static extern bool SetProcessDPIAware();
  [DllImport("user32.dll")]
  private static extern uint RegisterWindowMessage(string lpString);
  [DllImport("user32.dll")]
  private static extern bool PostMessage(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam);
  [DllImport("user32.dll")]
  private static extern bool EnumWindows(EnumWindowsProc lpEnumFunc, IntPtr lParam);
  private delegate bool EnumWindowsProc(IntPtr hWnd, IntPtr lParam);
  [DllImport("user32.dll")]
  private static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint pid);
  [DllImport("user32.dll")]
  private static extern int GetWindowTextLength(IntPtr hWnd);
  [DllImport("user32.dll", CharSet = CharSet.Unicode)]
  private static extern int GetWindowText(IntPtr hWnd, StringBuilder text, int count);
  [DllImport("user32.dll")]
  private static extern bool IsIconic(IntPtr hWnd);
  [DllImport("user32.dll")]
  private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);
  [DllImport("user32.dll")]
  private static extern bool SetForegroundWindow(IntPtr hWnd);
  /// <summary>
  /// Registered by name, so every process that registers the same string gets the same message id;
  /// Main broadcasts it when a second copy starts.
  /// </summary>
  internal static readonly uint ShowExistingMessage = RegisterWindowMessage("BMusic.ShowExisting");
  [STAThread]
  private static void Main(string[] args) {
    // Any failure here, including a missing export, is ignored so that startup continues.
    try { SetProcessDPIAware(); } catch {}
    Application.EnableVisualStyles();
    Application.SetCompatibleTextRenderingDefault(false);
    // Uninstall is handled before any instance check, so it proceeds even while the player runs;
    // RunUninstall kills other copies itself.
    if (HasArg(args, "--uninstall") || HasArg(args, "/uninstall")) {
      RunUninstall(HasArg(args, "/S") || HasArg(args, "/SILENT") || HasArg(args, "--silent"));
      return;
    }
    // Checked before the mutex, so a second launch usually only surfaces the existing window; the
    // scan skips the current process.
    if (ActivateExistingWindow()) return;
    bool ownsMutex;
    // Because initiallyOwned is true, ownsMutex comes back true only for the process that first
    // creates the name; the Local prefix limits the name to the current session.
    Mutex singleMutex = new Mutex(true, "Local\\BetterMusic.SingleInstance", out ownsMutex);
    if (!ownsMutex) {
      // 65535 is HWND_BROADCAST, so the message goes to all top-level windows; the 120 ms pause
      // gives the running copy time to react before a second activation attempt, whose result is
      // ignored.
      try { PostMessage((IntPtr)65535, ShowExistingMessage, IntPtr.Zero, IntPtr.Zero); } catch {}
      Thread.Sleep(120);
      ActivateExistingWindow();
      return;
    }
    // Handlers are attached only in the owning process; UI-thread exceptions reach ThreadException
    // and are logged instead of showing the default error dialog.
    Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
    Application.ThreadException += delegate(object s, ThreadExceptionEventArgs e) { Log(e.Exception); };
    AppDomain.CurrentDomain.UnhandledException += delegate(object s, UnhandledExceptionEventArgs e) { Log(e.ExceptionObject as Exception); };
    try {
      Log("app start");
      Application.Run(new MainForm());
      Log("app exit normal");
    } catch (Exception ex) {
      Log(ex);
      MessageBox.Show("B·Music 启动失败：\n" + ex.Message, "B·Music", MessageBoxButtons.OK, MessageBoxIcon.Error);
    } finally {
      // Released in finally so the next launch can own the name; it is released on the same thread
      // that acquired it, as a mutex requires.
      try { singleMutex.ReleaseMutex(); } catch {}
      try { singleMutex.Dispose(); } catch {}
    }
  }

  /// <summary>
  /// Returns true only when a window of another process named BetterMusic or B·Music is found and
  /// brought forward; any exception yields false.
  /// </summary>
  private static bool ActivateExistingWindow() {
    try {
      int current = Process.GetCurrentProcess().Id;
      List<int> pids = new List<int>();
      foreach (string name in new string[] { "BetterMusic", "B·Music" }) {
        foreach (Process process in Process.GetProcessesByName(name)) {
          if (process.Id != current) pids.Add(process.Id);
        }
      }
      if (pids.Count == 0) return false;
      IntPtr found = IntPtr.Zero;
      // Returning false stops enumeration at the first window whose title contains B·Music but not
      // 歌词; otherwise the first titled window of a matching process is kept as a fallback.
      // Example: windows titled "B·Music 歌词" and then "B·Music" make the first the fallback, and
      // the second replaces it and ends the scan.
      EnumWindows(delegate(IntPtr hWnd, IntPtr lParam) {
        uint pid;
        GetWindowThreadProcessId(hWnd, out pid);
        if (!pids.Contains((int)pid)) return true;
        int length = GetWindowTextLength(hWnd);
        // Leaves room for the terminating null; the minimum of 2 covers empty titles.
        StringBuilder title = new StringBuilder(Math.Max(2, length + 2));
        GetWindowText(hWnd, title, title.Capacity);
        string text = title.ToString();
        if (text.IndexOf("B·Music", StringComparison.OrdinalIgnoreCase) >= 0 &&
            text.IndexOf("歌词") < 0) {
          found = hWnd;
          return false;
        }
        if (found == IntPtr.Zero && text.Length > 0) found = hWnd;
        return true;
      }, IntPtr.Zero);
      if (found != IntPtr.Zero) {
        // 9 restores a minimized window, and 5 shows a window at its current size and position.
        ShowWindow(found, IsIconic(found) ? 9 : 5);
        SetForegroundWindow(found);
        return true;
      }
    } catch {}
    return false;
  }

  /// <summary>
  /// Matches whole arguments without regard to case: "/s" matches "/S", but "/S=1" matches nothing.
  /// </summary>
  internal static bool HasArg(string[] args, string name) {
    if (args == null) return false;
    foreach (string item in args) {
      if (string.Equals(item, name, StringComparison.OrdinalIgnoreCase)) return true;
    }
    return false;
  }

  /// <summary>
  /// Silent mode skips the dialog and keeps user data; in the non-silent path, cancelling the
  /// dialog returns before anything is changed.
  /// </summary>
  private static void RunUninstall(bool silent) {
    string exe = Application.ExecutablePath;
    string installDir = Application.StartupPath;
    bool deleteData = false;
    if (!silent) {
      using (UninstallForm form = new UninstallForm(exe, installDir)) {
        if (form.ShowDialog() != DialogResult.OK) return;
        deleteData = form.DeletePreferences;
      }
    }
    try {
      using (RegistryKey run = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run", true)) {
        if (run != null) run.DeleteValue("B·Music", false);
      }
    } catch {}
    try {
      // Other copies are killed before their files are removed, waiting up to 4 s for each; a
      // failure on one process is swallowed and the loop continues.
      int current = Process.GetCurrentProcess().Id;
      foreach (string name in new string[] { "BetterMusic", "B·Music" }) {
        foreach (Process process in Process.GetProcessesByName(name)) {
          if (process.Id == current) continue;
          try {
            process.Kill();
            process.WaitForExit(4000);
          } catch {}
        }
      }
    } catch {}
    try { Registry.CurrentUser.DeleteSubKeyTree(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\BMusic", false); } catch {}
    DeleteShortcut(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "B·Music.lnk"));
    DeleteShortcut(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "B·Music.lnk"));
    DeleteShortcut(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "卸载 B·Music.lnk"));
    if (deleteData) {
      try {
        string data = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BMusicDesktop");
        if (Directory.Exists(data)) Directory.Delete(data, true);
      } catch {}
    }
    try {
      using (RegistryKey key = Registry.CurrentUser.OpenSubKey(@"Software\BMusicDesktop", true)) {
        if (key != null) key.DeleteValue("ForceUpdateCheck", false);
      }
    } catch {}
    try {
      string cleanup = Path.Combine(Path.GetTempPath(), "bmusic-uninstall-" + Guid.NewGuid().ToString("N") + ".ps1");
      int currentPid = Process.GetCurrentProcess().Id;
      // The script waits 2 s, then polls every 300 ms until this process exits, so its executable
      // is no longer locked when the folder is deleted. Single quotes in the path are doubled to
      // fit PowerShell's single-quoted literal. The script then deletes itself.
      string script =
          "Start-Sleep -Seconds 2\r\n" +
          "while (Get-Process -Id " + currentPid + " -ErrorAction SilentlyContinue) { Start-Sleep -Milliseconds 300 }\r\n" +
          "Remove-Item -LiteralPath '" + installDir.Replace("'", "''") + "' -Recurse -Force -ErrorAction SilentlyContinue\r\n" +
          "Remove-Item -LiteralPath $PSCommandPath -Force -ErrorAction SilentlyContinue\r\n";
      // Encoding.Unicode writes UTF-16 with a byte order mark, which PowerShell reads correctly,
      // so non-ASCII path characters survive.
      File.WriteAllText(cleanup, script, Encoding.Unicode);
      // It runs outside the install folder, which PowerShell will not remove while standing in it.
      Process.Start(new ProcessStartInfo("powershell.exe", "-NoProfile -ExecutionPolicy Bypass -WindowStyle Hidden -File \"" + cleanup + "\"") { UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = Path.GetTempPath() });
    } catch {}
    if (!silent) {
      MessageBox.Show(
        "B·Music 已卸载。\n\n" +
        "程序文件会在几秒内清理完毕。" +
        (deleteData ? "\n偏好设置、歌词缓存和登录状态已删除。" : "\n偏好设置已保留，重新安装后可以继续使用。"),
        "卸载 B·Music", MessageBoxButtons.OK, MessageBoxIcon.Information);
    }
  }

  private static void DeleteShortcut(string path) {
    try { if (File.Exists(path)) File.Delete(path); } catch {}
  }

  private static void Log(Exception ex) {
    if (ex == null) return;
    Log(ex.ToString());
  }

  /// <summary>
  /// Write failures are ignored so that logging never throws into its callers, including the
  /// exception handlers.
  /// </summary>
  private static void Log(string text) {
    try {
      string file = Path.Combine(Application.StartupPath, "desktop-error.log");
      File.AppendAllText(file, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + text + Environment.NewLine);
    } catch {}
  }
}
