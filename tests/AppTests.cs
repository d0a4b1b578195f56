using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;
using BMusicSetup;
using Xunit;

namespace BMusic.Tests
{
    public class AppTests : UserState
    {
        /// <summary>
        /// Runs code on the UI thread once a form of type T is open.
        /// </summary>
        private static void WhenOpen<T>(Action<T> act) where T : Form
        {
            Timer timer = new Timer { Interval = 100 };
            timer.Tick += (s, e) =>
            {
                foreach (Form form in Application.OpenForms)
                {
                    if (!(form is T) || !form.Visible) continue;
                    timer.Dispose();
                    act((T)form);
                    return;
                }
            };
            timer.Start();
        }

        [Fact]
        public void StartOpensTitledWindowAndLogs()
        {
            string log = Path.Combine(Application.StartupPath, "desktop-error.log");
            File.Delete(log);
            string title = null;
            // The tray menu's last item exits.
            WhenOpen<MainForm>(form =>
            {
                title = form.Text;
                Get<NotifyIcon>(form, "tray").ContextMenuStrip.Items[2].PerformClick();
            });
            Call(typeof(global::Program), null, "Main", new object[] { new string[0] });
            Assert.Equal("B·Music", title);
            string text = File.ReadAllText(log);
            File.Delete(log);
            Assert.Contains("app start", text);
            Assert.Contains("app exit normal", text);
        }

        [Fact]
        public void CloseHidesToTrayOnlyWhenPreferenceSaysSoAndShowBringsItBack()
        {
            InstallerEngine.SaveCloseToTray(true);
            MainForm form = new MainForm();
            form.Show();
            form.Close();
            Application.DoEvents();
            Assert.False(form.IsDisposed);
            Assert.False(form.Visible);
            // A second start's broadcast shows it, as does the tray menu's first item.
            Call(typeof(MainForm), form, "WndProc", Message.Create(form.Handle, (int)global::Program.ShowExistingMessage, IntPtr.Zero, IntPtr.Zero));
            Assert.True(form.Visible);
            form.Close();
            Application.DoEvents();
            Assert.False(form.Visible);
            Get<NotifyIcon>(form, "tray").ContextMenuStrip.Items[0].PerformClick();
            Assert.True(form.Visible);
            InstallerEngine.SaveCloseToTray(false);
            form.Close();
            Application.DoEvents();
            Assert.True(form.IsDisposed);
        }

        [Fact]
        public void SilentUninstallRemovesWhatInstallWroteAndKeepsData()
        {
            string dir = NewDir("app");
            InstallerEngine.Install(dir, true, true, true, true, (pct, msg) => { });
            Assert.NotNull(Value(@"Software\BMusicDesktop", "ForceUpdateCheck"));
            using (Process uninstall = Process.Start(new ProcessStartInfo(Path.Combine(dir, "BetterMusic.exe"), "--uninstall /S") { UseShellExecute = false }))
                Assert.True(uninstall.WaitForExit(60000));
            // Without PowerShell on PATH the clean-up script is left behind.
            foreach (string script in Directory.GetFiles(Path.GetTempPath(), "bmusic-uninstall-*.ps1")) File.Delete(script);
            Assert.Null(Value(RunKey, "B·Music"));
            Assert.Null(Value(UninstallKey, "InstallLocation"));
            Assert.Null(Value(@"Software\BMusicDesktop", "ForceUpdateCheck"));
            Assert.False(File.Exists(DesktopLink));
            Assert.True(File.Exists(Path.Combine(InstallerEngine.DataDir, "settings.ini")));
        }

        [Fact]
        public void UninstallDialogCancelChangesNothing()
        {
            string dir = NewDir("app");
            InstallerEngine.Install(dir, true, false, true, false, (pct, msg) => { });
            WhenOpen<UninstallForm>(form => form.CancelButton.PerformClick());
            Call(typeof(global::Program), null, "RunUninstall", false);
            Assert.NotNull(Value(RunKey, "B·Music"));
            Assert.NotNull(Value(UninstallKey, "InstallLocation"));
            Assert.True(File.Exists(DesktopLink));
            Assert.True(File.Exists(Path.Combine(dir, "BetterMusic.exe")));
        }
    }
}
