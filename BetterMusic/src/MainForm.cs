using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

/// <summary>
/// The main window. The player itself is not part of this code: the window answers a second
/// start's ShowExisting broadcast, keeps the tray icon and closes to the tray when the
/// CloseToTray preference says so.
/// </summary>
internal class MainForm : Form {
  /// <summary>
  /// The argument the installer's autostart entry passes: the app then waits in the tray.
  /// </summary>
  private const string TrayArg = "--tray";
  private readonly NotifyIcon tray;
  private bool startHidden;
  private bool exiting;

  public MainForm() {
    Text = "B·Music";
    ClientSize = new Size(960, 640);
    StartPosition = FormStartPosition.CenterScreen;
    try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch {}
    startHidden = Program.HasArg(Environment.GetCommandLineArgs(), TrayArg);
    ContextMenuStrip menu = new ContextMenuStrip();
    menu.Items.Add("打开 B·Music", null, delegate { ShowFromTray(); });
    menu.Items.Add("卸载 B·Music", null, delegate {
      Process.Start(new ProcessStartInfo(Application.ExecutablePath, "--uninstall") { UseShellExecute = false });
    });
    menu.Items.Add("退出", null, delegate { ExitApp(); });
    tray = new NotifyIcon();
    tray.Text = "B·Music";
    tray.Icon = Icon;
    tray.ContextMenuStrip = menu;
    tray.DoubleClick += delegate { ShowFromTray(); };
    tray.Visible = true;
  }

  protected override void WndProc(ref Message m) {
    if (m.Msg == (int)Program.ShowExistingMessage) {
      ShowFromTray();
      return;
    }
    base.WndProc(ref m);
  }

  /// <summary>
  /// Started in the tray, the first show only creates the handle, so the broadcast still reaches
  /// the window while it stays hidden.
  /// </summary>
  protected override void SetVisibleCore(bool value) {
    if (startHidden) {
      startHidden = false;
      value = false;
      if (!IsHandleCreated) CreateHandle();
    }
    base.SetVisibleCore(value);
  }

  protected override void OnFormClosing(FormClosingEventArgs e) {
    if (!exiting && e.CloseReason == CloseReason.UserClosing && CloseToTray()) {
      e.Cancel = true;
      Hide();
      return;
    }
    base.OnFormClosing(e);
  }

  protected override void OnFormClosed(FormClosedEventArgs e) {
    tray.Dispose();
    base.OnFormClosed(e);
  }

  private void ShowFromTray() {
    Show();
    if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
    Activate();
  }

  private void ExitApp() {
    exiting = true;
    Close();
  }

  /// <summary>
  /// The installer saves this preference in the data folder that the uninstall deletes; none
  /// saved means true.
  /// </summary>
  private static bool CloseToTray() {
    try {
      string data = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BMusicDesktop");
      foreach (string line in File.ReadAllLines(Path.Combine(data, "settings.ini"))) {
        if (line.StartsWith("CloseToTray=", StringComparison.OrdinalIgnoreCase)) {
          return !line.Substring(12).Trim().Equals("false", StringComparison.OrdinalIgnoreCase);
        }
      }
    } catch {}
    return true;
  }
}
