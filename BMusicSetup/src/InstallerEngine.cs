using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using Microsoft.Win32;

namespace BMusicSetup
{
    /// <summary>
    /// Does the install. What it writes is what BetterMusic.exe --uninstall removes: the Run value
    /// and the uninstall entry, the shortcuts, ForceUpdateCheck, and the data folder BMusicDesktop.
    /// </summary>
    internal static class InstallerEngine
    {
        public const string AppVersion = "1.0.0";
        private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
        private const string RunValue = "B·Music";
        private const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\BMusic";
        /// <summary>
        /// The argument with which the app starts in the tray without showing its window.
        /// </summary>
        private const string TrayArg = "--tray";

        private static string LocalAppData
        {
            get { return Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData); }
        }

        internal static string DataDir
        {
            get { return Path.Combine(LocalAppData, "BMusicDesktop"); }
        }

        private static string SettingsFile
        {
            get { return Path.Combine(DataDir, "settings.ini"); }
        }

        public static string DefaultDir
        {
            get { return Path.Combine(Path.Combine(LocalAppData, "Programs"), "BMusic"); }
        }

        public static string NormalizeDir(string text)
        {
            string dir = (text ?? "").Trim().Trim('"').Trim();
            if (dir == "") throw new ArgumentException("请先填写安装位置。");
            return Path.GetFullPath(Environment.ExpandEnvironmentVariables(dir));
        }

        public static void CheckDir(string dir)
        {
            string root = Path.GetPathRoot(dir) ?? "";
            if (string.Equals(dir.TrimEnd('\\', '/'), root.TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase))
                throw new IOException("不能直接安装到磁盘根目录，请选择一个文件夹。");
            try
            {
                Directory.CreateDirectory(dir);
                string probe = Path.Combine(dir, ".bmusic-write-test");
                File.WriteAllText(probe, "");
                File.Delete(probe);
            }
            catch (Exception ex)
            {
                throw new IOException("无法写入这个文件夹，请换一个位置。\n" + ex.Message, ex);
            }
        }

        public static bool IsAutoStartEnabled()
        {
            return ReadValue(RunKey, RunValue) != "";
        }

        public static bool LoadCloseToTray()
        {
            if (!File.Exists(SettingsFile)) return true;
            foreach (string line in File.ReadAllLines(SettingsFile))
            {
                if (line.StartsWith("CloseToTray=", StringComparison.OrdinalIgnoreCase))
                    return !line.Substring(12).Trim().Equals("false", StringComparison.OrdinalIgnoreCase);
            }
            return true;
        }

        internal static void SaveCloseToTray(bool closeTray)
        {
            StringBuilder text = new StringBuilder();
            if (File.Exists(SettingsFile))
            {
                foreach (string line in File.ReadAllLines(SettingsFile))
                {
                    if (!line.StartsWith("CloseToTray=", StringComparison.OrdinalIgnoreCase)) text.AppendLine(line);
                }
            }
            text.AppendLine("CloseToTray=" + (closeTray ? "true" : "false"));
            Directory.CreateDirectory(DataDir);
            File.WriteAllText(SettingsFile, text.ToString());
        }

        /// <summary>
        /// The folder of an old zip copy that the autostart entry still starts, or "".
        /// </summary>
        public static string FindOldInstall(string defaultDir)
        {
            string command = ReadValue(RunKey, RunValue).Trim();
            if (command == "") return "";
            string exe = command.StartsWith("\"") ? command.Substring(1, command.IndexOf('"', 1) - 1) : command.Split(' ')[0];
            string dir = Path.GetDirectoryName(Path.GetFullPath(exe));
            if (!File.Exists(Path.Combine(dir, Payload.ExeName))) return "";
            if (SameDir(dir, defaultDir) || SameDir(dir, ReadValue(UninstallKey, "InstallLocation"))) return "";
            return dir;
        }

        public static void Install(string dir, bool autoStart, bool closeTray, bool shortcut, bool forceUpdateCheck, Action<int, string> progress)
        {
            string exe = Path.Combine(dir, Payload.ExeName);
            progress(2, "正在创建安装目录…");
            Directory.CreateDirectory(dir);
            Payload.WriteTo(dir, pct => progress(5 + pct * 60 / 100, "正在复制 " + Payload.ExeName + "…"));

            progress(70, "正在迁移登录状态…");
            string old = FindOldInstall(dir);
            string oldState = old == "" ? "" : Path.Combine(old, Payload.ExeName + ".WebView2");
            string loginState = Path.Combine(DataDir, "WebView2");
            if (oldState != "" && Directory.Exists(oldState) && !Directory.Exists(loginState)) CopyDir(oldState, loginState);

            progress(76, "正在保存偏好设置…");
            SaveCloseToTray(closeTray);

            progress(82, "正在设置开机自启动…");
            using (RegistryKey run = Registry.CurrentUser.CreateSubKey(RunKey))
            {
                if (autoStart) run.SetValue(RunValue, "\"" + exe + "\" " + TrayArg);
                else run.DeleteValue(RunValue, false);
            }

            progress(88, "正在写入卸载信息…");
            using (RegistryKey entry = Registry.CurrentUser.CreateSubKey(UninstallKey))
            {
                entry.SetValue("DisplayName", "B·Music");
                entry.SetValue("DisplayVersion", AppVersion);
                entry.SetValue("DisplayIcon", exe);
                entry.SetValue("InstallLocation", dir);
                entry.SetValue("UninstallString", "\"" + exe + "\" --uninstall");
                entry.SetValue("QuietUninstallString", "\"" + exe + "\" --uninstall /S");
            }

            progress(94, "正在创建快捷方式…");
            // Mono has no Start menu folder and gives "" for it: no Programs shortcut is written then.
            string programs = Environment.GetFolderPath(Environment.SpecialFolder.Programs);
            if (shortcut)
            {
                string desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
                Directory.CreateDirectory(desktop);
                WriteShortcut(Path.Combine(desktop, "B·Music.lnk"), exe, "");
                if (programs != "") WriteShortcut(Path.Combine(programs, "B·Music.lnk"), exe, "");
            }
            if (programs != "") WriteShortcut(Path.Combine(programs, "卸载 B·Music.lnk"), exe, "--uninstall");

            if (forceUpdateCheck)
            {
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(@"Software\BMusicDesktop"))
                    key.SetValue("ForceUpdateCheck", 1, RegistryValueKind.DWord);
            }
            progress(100, "安装完成");
        }

        public static void Launch(string dir)
        {
            Process.Start(new ProcessStartInfo(Path.Combine(dir, Payload.ExeName)) { WorkingDirectory = dir, UseShellExecute = false });
        }

        private static string ReadValue(string keyPath, string name)
        {
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(keyPath))
                return key == null ? "" : Convert.ToString(key.GetValue(name, ""));
        }

        private static bool SameDir(string a, string b)
        {
            return b != "" && string.Equals(Path.GetFullPath(a).TrimEnd('\\', '/'), Path.GetFullPath(b).TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase);
        }

        private static void CopyDir(string from, string to)
        {
            Directory.CreateDirectory(to);
            foreach (string file in Directory.GetFiles(from)) File.Copy(file, Path.Combine(to, Path.GetFileName(file)), true);
            foreach (string sub in Directory.GetDirectories(from)) CopyDir(sub, Path.Combine(to, Path.GetFileName(sub)));
        }

        /// <summary>
        /// Writes a .lnk file in the Shell Link binary format: the header, a LinkInfo that holds the
        /// target as a local base path, then the working folder and the arguments as StringData.
        /// </summary>
        private static void WriteShortcut(string lnk, string target, string arguments)
        {
            byte[] basePath = Encoding.Default.GetBytes(target + "\0");
            const int infoHeader = 28, volumeId = 17;
            using (BinaryWriter w = new BinaryWriter(File.Create(lnk)))
            {
                w.Write(0x4C);
                w.Write(new Guid("00021401-0000-0000-C000-000000000046").ToByteArray());
                // HasLinkInfo, HasWorkingDir and IsUnicode, plus HasArguments when there are any.
                w.Write(0x02 | 0x10 | 0x80 | (arguments != "" ? 0x20 : 0));
                w.Write(0x80);                          // FILE_ATTRIBUTE_NORMAL
                w.Write(new byte[24]);                  // creation, access and write times
                w.Write((int)new FileInfo(target).Length);
                w.Write(0);                             // icon index
                w.Write(1);                             // SW_SHOWNORMAL
                w.Write(new byte[12]);                  // hot key and reserved fields

                w.Write(infoHeader + volumeId + basePath.Length + 1);
                w.Write(infoHeader);
                w.Write(1);                             // VolumeIDAndLocalBasePath
                w.Write(infoHeader);
                w.Write(infoHeader + volumeId);
                w.Write(0);                             // no network location
                w.Write(infoHeader + volumeId + basePath.Length);
                // VolumeID of a fixed drive with an empty label.
                w.Write(volumeId);
                w.Write(3);
                w.Write(0);
                w.Write(16);
                w.Write((byte)0);
                w.Write(basePath);
                w.Write((byte)0);                       // empty common path suffix

                WriteLinkString(w, Path.GetDirectoryName(target));
                if (arguments != "") WriteLinkString(w, arguments);
                w.Write(0);                             // terminal block
            }
        }

        private static void WriteLinkString(BinaryWriter w, string text)
        {
            w.Write((short)text.Length);
            w.Write(Encoding.Unicode.GetBytes(text));
        }
    }
}
