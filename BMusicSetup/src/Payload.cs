using System;
using System.Drawing;
using System.IO;
using System.Reflection;

namespace BMusicSetup
{
    /// <summary>
    /// What the installer carries inside itself: the built BetterMusic.exe and the header logo,
    /// both embedded resources of BMusicSetup.exe.
    /// </summary>
    internal static class Payload
    {
        internal const string ExeName = "BetterMusic.exe";

        private static Stream Open(string name)
        {
            Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(name);
            if (stream == null) throw new FileNotFoundException("安装包不完整，缺少 " + name);
            return stream;
        }

        public static long TotalBytes()
        {
            using (Stream stream = Open(ExeName)) return stream.Length;
        }

        public static Bitmap LoadLogo()
        {
            // The copy keeps the bitmap valid after the resource stream is closed.
            using (Stream stream = Open("logo.png"))
            using (Image image = Image.FromStream(stream))
                return new Bitmap(image);
        }

        /// <summary>
        /// Writes the app into dir, reporting the copied share of it as 0 to 100.
        /// </summary>
        internal static void WriteTo(string dir, Action<int> copied)
        {
            byte[] buffer = new byte[81920];
            using (Stream source = Open(ExeName))
            using (FileStream target = new FileStream(Path.Combine(dir, ExeName), FileMode.Create, FileAccess.Write))
            {
                long done = 0;
                int read;
                while ((read = source.Read(buffer, 0, buffer.Length)) > 0)
                {
                    target.Write(buffer, 0, read);
                    done += read;
                    copied((int)(done * 100 / source.Length));
                }
            }
        }
    }
}
