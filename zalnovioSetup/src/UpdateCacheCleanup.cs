/*
 * Deletes leftover update files under two profile folders in the roaming application data
 * directory, touching only names that match fixed patterns. CleanProfile first opens every
 * directory from the drive down to the updates folder through Pin and keeps those handles until it
 * returns. It then empties matching subfolders and removes each one once it is empty. The pointer
 * file latest-install.json is removed only if every matched deletion succeeded. The result is 0
 * when the work is done or there is nothing to clean, and 1 otherwise.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Text.RegularExpressions;
using Microsoft.Win32.SafeHandles;

namespace zalnovio.Setup
{
    internal static class UpdateCacheCleanup
    {
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern SafeFileHandle CreateFile(string path, FileSystemRights access, FileShare share,
            IntPtr security, FileMode creation, uint flags, IntPtr template);

        /// <summary>
        /// Opens a directory handle with attribute-read access, sharing only reading, and returns
        /// it only if the path is a real directory rather than a reparse point. Two specific error
        /// codes mean the path is absent and return null; any other open failure throws with the
        /// code.
        /// </summary>
        static SafeFileHandle Pin(string path)
        {
            SafeFileHandle handle = CreateFile(path, FileSystemRights.ReadAttributes, FileShare.Read, IntPtr.Zero,
                FileMode.Open, 0x02000000 | 0x00200000, IntPtr.Zero);
            if (handle.IsInvalid)
            {
                int error = Marshal.GetLastWin32Error();
                handle.Dispose();
                if (error == 2 || error == 3) return null;
                throw new IOException("无法安全打开更新缓存目录：" + error);
            }
            try
            {
                FileAttributes attributes = File.GetAttributes(path);
                // Masks both flags and requires exactly Directory: a file yields neither flag, and
                // a junction or link directory carries both, so either throws.
                if ((attributes & (FileAttributes.Directory | FileAttributes.ReparsePoint)) != FileAttributes.Directory)
                    throw new IOException("更新缓存路径不是普通目录，已保留。");
                return handle;
            }
            catch
            {
                handle.Dispose();
                throw;
            }
        }

        /// <summary>
        /// ORs the two profile results, so the exit code is 0 only when both return 0. For example,
        /// 0 | 1 gives 1.
        /// </summary>
        internal static int Clean(string roaming)
        {
            return CleanProfile(roaming, "zalnovio-Release") | CleanProfile(roaming, "AideMate-Release");
        }

        private static int CleanProfile(string roaming, string profile)
        {
            Stack<SafeFileHandle> handles = new Stack<SafeFileHandle>();
            try
            {
                // Only an absolute drive-letter path is accepted; anything else counts as failure
                // (1).
                if (string.IsNullOrEmpty(roaming) || !Regex.IsMatch(roaming, @"^[A-Za-z]:\\"))
                    return 1;
                string updates = Path.Combine(Path.GetFullPath(roaming), profile, "updates");
                Stack<string> chain = new Stack<string>();
                // Pushes each level from the updates folder up to, but not including, the drive
                // root. Popping then opens them top-down, so each parent is pinned before its
                // child.
                for (DirectoryInfo scan = new DirectoryInfo(updates); scan.Parent != null; scan = scan.Parent)
                    chain.Push(scan.FullName);
                while (chain.Count > 0)
                {
                    SafeFileHandle handle = Pin(chain.Pop());
                    // A missing level means there is no cache for this profile, which counts as
                    // success. Handles already opened are released in finally.
                    if (handle == null) return 0;
                    handles.Push(handle);
                }

                bool complete = true;
                foreach (string directory in Directory.GetDirectories(updates))
                {
                    string id = Path.GetFileName(directory);
                    // Only two folder shapes are touched: "install-" followed by six letters or
                    // digits, and version names such as "1.2.3" or "1.2.3-beta.1". Any other
                    // folder is skipped.
                    bool staged = Regex.IsMatch(id, @"\Ainstall-[A-Za-z0-9]{6}\z");
                    bool official = Regex.IsMatch(id,
                        @"\A[0-9]+\.[0-9]+\.[0-9]+(?:-[0-9A-Za-z]+(?:[.-][0-9A-Za-z]+)*)?\z");
                    if (!staged && !official) continue;
                    // For id "1.2.3" this is "zalnovio-Setup-1.2.3.exe". A partial download adds
                    // "." plus a lower-case GUID and ".part", and the AideMate prefix is matched
                    // as well.
                    string setup = "zalnovio-Setup-" + id + ".exe";
                    try
                    {
                        using (SafeFileHandle directoryHandle = Pin(directory))
                        {
                            if (directoryHandle == null) continue;
                            foreach (string file in Directory.GetFiles(directory))
                            {
                                string name = Path.GetFileName(file);
                                // Staged folders lose only these five fixed names, and version
                                // folders only their installer and its partial downloads. Any
                                // other file stays, which then keeps the folder from being deleted
                                // below.
                                bool stagedFile = staged && Array.IndexOf(new[]{"job.json", "installer.ps1",
                                    "result.json", "cancel", "handoff.vbs"}, name) >= 0;
                                bool downloadedFile = !staged && (name == setup || name == "AideMate-Setup-" + id + ".exe"
                                    || Regex.IsMatch(name, @"\A(?:zalnovio|AideMate)-Setup-" +
                                        Regex.Escape(id + ".exe") + @"\.[0-9a-f]{8}(?:-[0-9a-f]{4}){3}" +
                                        @"-[0-9a-f]{12}\.part\z"));
                                if ((stagedFile || downloadedFile) && !DeleteRegularFile(file))
                                    complete = false;
                            }
                        }
                        // The folder is deleted only if nothing at all remains, and recursive
                        // deletion is off.
                        if (Directory.GetFileSystemEntries(directory).Length == 0) Directory.Delete(directory, false);
                    }
                    catch (IOException) { complete = false; }
                    catch (UnauthorizedAccessException) { complete = false; }
                }
                // latest-install.json is kept while any matched item failed. A missing pointer
                // file still counts as success.
                if (complete)
                    complete = DeleteRegularFile(Path.Combine(updates, "latest-install.json"));
                return complete ? 0 : 1;
            }
            catch (Exception) { return 1; }
            finally { while (handles.Count > 0) handles.Pop().Dispose(); }
        }

        /// <summary>
        /// Returns true if the file is gone afterwards, including when it was already missing, and
        /// false for directories, reparse points or any other I/O or access error.
        /// </summary>
        private static bool DeleteRegularFile(string file)
        {
            try
            {
                FileAttributes attributes = File.GetAttributes(file);
                if ((attributes & (FileAttributes.Directory | FileAttributes.ReparsePoint)) != 0)
                    return false;
                File.Delete(file);
                return true;
            }
            catch (FileNotFoundException) { return true; }
            catch (IOException) { return false; }
            catch (UnauthorizedAccessException) { return false; }
        }
    }
}
