/*
 * Base class for the installer tests that saves and restores the current user's install state
 * around each test, which xUnit runs on a fresh instance. The constructor moves any existing data
 * folder aside. Dispose removes the autostart value, the uninstall key, the ForceUpdateCheck value
 * and the desktop link, deletes the folders the test made and puts the saved data folder back.
 * Helpers read registry values, reach private fields and methods by reflection, and pump the
 * Windows Forms message loop.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using BMusicSetup;
using Microsoft.Win32;
using Xunit;

// The tests share the current user's registry, desktop and data folder, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BMusic.Tests
{
    /// <summary>
    /// Removes what an install writes for the current user, after each test.
    /// </summary>
    public abstract class UserState : IDisposable
    {
        protected const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
        protected const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\BMusic";
        protected static readonly string DesktopLink = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "B·Music.lnk");
        /// <summary>
        /// This name sits next to the data folder, so moving the folder there and back stays within
        /// its parent.
        /// </summary>
        private static readonly string SavedData = InstallerEngine.DataDir + ".saved-by-test";
        /// <summary>
        /// Each instance gets its own GUID-named temp root, so NewDir folders from different tests
        /// never collide.
        /// </summary>
        private readonly string temp = Path.Combine(Path.GetTempPath(), "bmusic-test-" + Guid.NewGuid().ToString("N"));

        /// <summary>
        /// Each test starts without a data folder; the user's own is put back afterwards.
        /// </summary>
        protected UserState()
        {
            if (Directory.Exists(InstallerEngine.DataDir)) Directory.Move(InstallerEngine.DataDir, SavedData);
        }

        protected string NewDir(string name)
        {
            string dir = Path.Combine(temp, name);
            Directory.CreateDirectory(dir);
            return dir;
        }

        protected static object Value(string key, string name)
        {
            // Returns null both when the key is absent and when the value is absent, and the
            // failed-install test relies on that.
            using (RegistryKey k = Registry.CurrentUser.OpenSubKey(key)) return k == null ? null : k.GetValue(name);
        }

        protected static T Get<T>(object owner, string field)
        {
            // Only instance fields are searched, so the name must be a private field declared on
            // the owner's runtime type.
            return (T)owner.GetType().GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(owner);
        }

        protected static void Set(object owner, string field, object value)
        {
            owner.GetType().GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).SetValue(owner, value);
        }

        /// <summary>
        /// Calls a non-public method, such as a control's OnClick, the way a user's input would.
        /// </summary>
        protected static object Call(Type type, object owner, string method, params object[] args)
        {
            // Static is included so the same helper can reach static methods as well, with owner
            // ignored in that case.
            BindingFlags flags = BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance;
            return type.GetMethod(method, flags).Invoke(owner, args);
        }

        protected static void PumpUntil(Func<bool> done)
        {
            Stopwatch clock = Stopwatch.StartNew();
            while (!done())
            {
                // Fails the test after 60 seconds instead of letting a stalled install hang the
                // run.
                Assert.True(clock.Elapsed < TimeSpan.FromSeconds(60), "timed out");
                Application.DoEvents();
                Thread.Sleep(20);
            }
        }

        public void Dispose()
        {
            // CreateSubKey opens the key or creates it, and passing false lets DeleteValue skip a
            // value that is already gone.
            using (RegistryKey run = Registry.CurrentUser.CreateSubKey(RunKey)) run.DeleteValue("B·Music", false);
            Registry.CurrentUser.DeleteSubKeyTree(UninstallKey, false);
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(@"Software\BMusicDesktop")) key.DeleteValue("ForceUpdateCheck", false);
            File.Delete(DesktopLink);
            // The data folder written by the test must be deleted first, since Directory.Move
            // needs its target to be absent.
            if (Directory.Exists(InstallerEngine.DataDir)) Directory.Delete(InstallerEngine.DataDir, true);
            if (Directory.Exists(SavedData)) Directory.Move(SavedData, InstallerEngine.DataDir);
            if (Directory.Exists(temp)) Directory.Delete(temp, true);
        }
    }
}
