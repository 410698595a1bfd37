/*
 * Reads and writes string values in the "Setup" section of an INI-style state file through the
 * Win32 private profile functions. Reads fall back to a caller-supplied default, and writes throw
 * IOException when the API reports failure.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace zalnovio.Setup
{
    internal sealed class SetupState
    {
        internal readonly string FilePath;

        internal SetupState(string file)
        {
            // Resolved once to a full path, so later calls keep naming the same file even if the
            // current directory changes.
            FilePath = System.IO.Path.GetFullPath(file);
        }

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        static extern uint GetPrivateProfileString(string section, string key, string fallback,
            StringBuilder value, uint size, string file);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern bool WritePrivateProfileString(string section, string key, string value, string file);

        internal string Read(string key, string fallback = "")
        {
            // Values longer than the 2048-character buffer come back truncated, and a missing key
            // yields the fallback text.
            StringBuilder value = new StringBuilder(2048);
            GetPrivateProfileString("Setup", key, fallback, value, (uint)value.Capacity, FilePath);
            return value.ToString();
        }

        internal void Write(string key, string value)
        {
            // The message becomes user-facing text, because callers pass exception messages on to
            // Fail.
            if (!WritePrivateProfileString("Setup", key, value, FilePath))
                throw new System.IO.IOException("无法与安装程序通信，请关闭面板后重新运行安装包。");
        }
    }
}
