/*
 * Drives the setup wizard and the installer engine end to end against the real current-user
 * registry, desktop and data folder, with UserState clearing all of it after each test. The first
 * test sets up an old copy that the autostart entry still starts, along with its login cookies. It
 * then steps the wizard forward by clicking buttons and reading private fields, and checks the
 * installed file, the registry values, the moved cookies and the desktop link. The other tests
 * check that the exit switch flips with its hint, that the close paths tried here leave the form
 * open while the installing flag is set, how bad folders are refused, and that a failed payload
 * write leaves no uninstall entry.
 */
using System;
using System.IO;
using System.Text;
using System.Windows.Forms;
using BMusicSetup;
using Microsoft.Win32;
using Xunit;

namespace BMusic.Tests
{
    public class InstallerTests : UserState
    {
        [Fact]
        public void WizardInstallsIntoTypedFolderAndMovesOldLoginState()
        {
            // An old zip copy that the autostart entry still starts, with its login state.
            string old = NewDir("old");
            // The empty file is enough for an old copy, because the wizard is expected to find it
            // through the autostart value written below.
            File.WriteAllText(Path.Combine(old, "BetterMusic.exe"), "");
            string cookies = Path.Combine(old, "BetterMusic.exe.WebView2", "Default");
            Directory.CreateDirectory(cookies);
            File.WriteAllText(Path.Combine(cookies, "Cookies"), "login");
            using (RegistryKey run = Registry.CurrentUser.CreateSubKey(RunKey))
                run.SetValue("B·Music", "\"" + Path.Combine(old, "BetterMusic.exe") + "\"");
            string dir = Path.Combine(NewDir("new"), "BMusic");
            string exe = Path.Combine(dir, "BetterMusic.exe");

            using (SetupForm form = new SetupForm())
            {
                form.Show();
                // The hint is expected here because the autostart value points at an existing
                // copy.
                Assert.True(Get<Label>(form, "lblOldHint").Visible);
                Get<TextBox>(form, "txtPath").Text = dir;
                RoundButton next = Get<RoundButton>(form, "btnNext");
                // step is the wizard's private page index, so one Next followed by one Back must
                // land on page 0 again.
                next.PerformClick();
                Get<RoundButton>(form, "btnBack").PerformClick();
                Assert.Equal(0, Get<int>(form, "step"));
                next.PerformClick();
                // The autostart switch is on by default, and that is what later produces the
                // --tray autostart value.
                Assert.True(Get<ToggleSwitch>(form, "swAuto").Checked);
                next.PerformClick();
                // The third Next starts the install, which finishes without blocking the test
                // thread, so the message loop is pumped until the done page, step 3, appears.
                PumpUntil(() => Get<int>(form, "step") == 3);
                Assert.Contains(dir, Get<Label>(form, "lblDoneDir").Text);
                // The old copy found earlier is offered for deletion on the done page.
                Assert.True(Get<RoundButton>(form, "btnDeleteOld").Visible);
            }

            // The installed exe must be exactly as long as Payload.TotalBytes reports.
            Assert.Equal(Payload.TotalBytes(), new FileInfo(exe).Length);
            Assert.Equal("\"" + exe + "\" --tray", Value(RunKey, "B·Music"));
            Assert.Equal(dir, Value(UninstallKey, "InstallLocation"));
            Assert.Equal("\"" + exe + "\" --uninstall /S", Value(UninstallKey, "QuietUninstallString"));
            // The cookie file written under the old exe's WebView2 folder must now be under
            // DataDir\WebView2\Default.
            Assert.Equal("login", File.ReadAllText(Path.Combine(InstallerEngine.DataDir, "WebView2", "Default", "Cookies")));
            Assert.True(InstallerEngine.LoadCloseToTray());
            // A .lnk file is binary, so its bytes are decoded with the default code page and
            // searched for the new exe path.
            Assert.Contains(exe, Encoding.Default.GetString(File.ReadAllBytes(DesktopLink)));
            // The autostart entry now starts the new copy, so no old copy is left to offer.
            Assert.Equal("", InstallerEngine.FindOldInstall(InstallerEngine.DefaultDir));
        }

        [Fact]
        public void ExitSwitchClickFlipsItAndItsHint()
        {
            using (SetupForm form = new SetupForm())
            {
                ToggleSwitch exit = Get<ToggleSwitch>(form, "swExit");
                Label hint = Get<Label>(form, "lblExitHint");
                bool was = exit.Checked;
                string wasHint = hint.Text;
                // Invoking the protected Control.OnClick stands in for a user's click without the
                // form being shown.
                Call(typeof(Control), exit, "OnClick", EventArgs.Empty);
                Assert.NotEqual(was, exit.Checked);
                Assert.NotEqual(wasHint, hint.Text);
            }
        }

        [Fact]
        public void WindowStaysOpenWhileInstalling()
        {
            using (SetupForm form = new SetupForm())
            {
                form.Show();
                // The flag is set directly, so no real install is needed to put the form into its
                // installing state.
                Set(form, "installing", true);
                Get<RoundButton>(form, "btnCancel").PerformClick();
                Call(typeof(Control), Get<IconButton>(form, "btnClose"), "OnClick", EventArgs.Empty);
                Call(typeof(Control), form, "OnKeyDown", new KeyEventArgs(Keys.Escape));
                // The system close (Alt+F4) reaches the form as a plain Close.
                form.Close();
                // DoEvents lets any close that was queued by the attempts above run before the
                // check.
                Application.DoEvents();
                Assert.False(form.IsDisposed);
                Set(form, "installing", false);
                // With the flag cleared, the same Escape key must close and dispose the form.
                Call(typeof(Control), form, "OnKeyDown", new KeyEventArgs(Keys.Escape));
                Application.DoEvents();
                Assert.True(form.IsDisposed);
            }
        }

        [Fact]
        public void EmptyRootOrUnwritableFolderIsRefused()
        {
            // Spaces and quotes alone normalize to nothing, and that is refused as an argument
            // error.
            Assert.Throws<ArgumentException>(() => InstallerEngine.NormalizeDir("  \"\" "));
            // The root of the temp drive is refused as an install folder.
            Assert.Throws<IOException>(() => InstallerEngine.CheckDir(Path.GetPathRoot(Path.GetTempPath())));
            // A folder below a file can be neither created nor written.
            string file = Path.Combine(NewDir("blocked"), "file");
            File.WriteAllText(file, "");
            IOException refused = Assert.Throws<IOException>(() => InstallerEngine.CheckDir(Path.Combine(file, "BMusic")));
            Assert.StartsWith("无法写入", refused.Message);
        }

        [Fact]
        public void FailedInstallThrowsBeforeRegistering()
        {
            // The payload cannot be written over a folder of the same name.
            string dir = NewDir("busy");
            Directory.CreateDirectory(Path.Combine(dir, "BetterMusic.exe"));
            Assert.ThrowsAny<Exception>(() => InstallerEngine.Install(dir, true, true, true, false, (pct, msg) => { }));
            // The uninstall key has no InstallLocation, so registration never ran after the failed
            // copy.
            Assert.Null(Value(UninstallKey, "InstallLocation"));
        }
    }
}
