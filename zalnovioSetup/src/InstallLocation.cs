/*
 * Checks a user-typed install folder and either returns a user-facing message describing the
 * problem, or returns null and hands back a normalized full path through the out parameter.
 * Validate runs text checks first, then normalizes with Path.GetFullPath. It then rejects system
 * and profile locations, files or reparse points along the path, unrelated non-empty folders,
 * unready or network drives and drives short on space. Each of the caught file-system exceptions
 * becomes the same generic access message, with normalized left null.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;

namespace zalnovio.Setup
{
    internal static class InstallLocation
    {
        /// <summary>
        /// Compares two paths ignoring case and trailing backslashes, so "C:\Windows\" equals
        /// "c:\windows" and "D:\" equals "D:".
        /// </summary>
        static bool Equal(string left, string right)
        {
            return string.Equals(left.TrimEnd('\\'), right.TrimEnd('\\'),
                StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Every rejection returns a message and leaves normalized null, so callers must test the
        /// return value rather than the out parameter.
        /// </summary>
        internal static string Validate(string input, string executableName, long requiredKB,
            out string normalized)
        {
            normalized = null;
            try
            {
                string candidate = (input ?? "").Trim();
                // Requires a drive letter followed by a backslash, which rules out relative, UNC
                // and drive-relative forms such as "D:Apps". Quotes, semicolons, line breaks and
                // wildcard or redirection characters are refused as well.
                if (!Regex.IsMatch(candidate, @"^[A-Za-z]:\\")
                    || candidate.IndexOfAny(new char[]{'"', ';', '\r', '\n', '*', '?', '<', '>', '|'}) >= 0)
                    return "请选择本机磁盘上的完整路径，例如 D:\\Apps\\义远小助。";
                // Substring(2) skips the drive colon at index 1, so only a later colon is
                // rejected.
                if (candidate.Substring(2).Contains(":")) return "安装路径不能包含冒号。";
                // Checks each segment after "X:\". A trailing backslash yields an empty segment,
                // which passes. Segments ending in a dot or space are refused, and so are device
                // names, matched with or without an extension ("NUL", "com1.txt").
                foreach (string part in candidate.Substring(3).Split('\\'))
                {
                    if (part == "." || part == ".." || part.EndsWith(".") || part.EndsWith(" ")
                        || Regex.IsMatch(part, @"^(CON|PRN|AUX|NUL|COM[1-9]|LPT[1-9])($|\.)",
                            RegexOptions.IgnoreCase))
                        return "请使用不含保留名称、末尾空格或相对目录的路径。";
                }
                // Dropping trailing backslashes gives later comparisons and Path.Combine a single
                // form to work with.
                candidate = Path.GetFullPath(candidate).TrimEnd('\\');
                if (candidate.Length > 220)
                    return "安装路径过长，请选择较短的路径。";
                // Catches the drive root: "D:\" is trimmed to "D:", and GetPathRoot("D:") is also
                // "D:".
                if (Equal(candidate, Path.GetPathRoot(candidate)))
                    return "请在磁盘内选择专用文件夹，不要直接安装到磁盘根目录。";

                Environment.SpecialFolder[] reserved = new[]{
                    Environment.SpecialFolder.Windows,
                    Environment.SpecialFolder.ApplicationData,
                    Environment.SpecialFolder.LocalApplicationData,
                    Environment.SpecialFolder.CommonApplicationData};
                foreach (Environment.SpecialFolder folder in reserved)
                {
                    string root = Environment.GetFolderPath(folder);
                    // For these folders, both the folder itself and anything beneath it are
                    // refused. An empty result means the folder is not defined here, and it is
                    // skipped.
                    if (root.Length > 0 && (Equal(candidate, root)
                        || candidate.StartsWith(root + "\\", StringComparison.OrdinalIgnoreCase)))
                        return "请选择系统及用户数据目录之外的应用文件夹。";
                }
                Environment.SpecialFolder[] commonRoots = new[]{
                    Environment.SpecialFolder.ProgramFiles,
                    Environment.SpecialFolder.ProgramFilesX86,
                    Environment.SpecialFolder.UserProfile,
                    Environment.SpecialFolder.DesktopDirectory,
                    Environment.SpecialFolder.Personal};
                foreach (Environment.SpecialFolder folder in commonRoots)
                {
                    string root = Environment.GetFolderPath(folder);
                    // Unlike the reserved list, only an exact match is refused here, so a
                    // subfolder such as "Program Files\X" is accepted.
                    if (root.Length > 0 && Equal(candidate, root))
                        return "请在该位置下新建义远小助专用文件夹。";
                }

                if (File.Exists(candidate)) return "该位置是文件，请选择文件夹。";
                // Walks from the candidate up to the root. A file anywhere in the chain, or an
                // existing folder flagged as a reparse point, rejects the path. Levels that do not
                // exist yet skip the attribute test because of the Exists check.
                for (DirectoryInfo scan = new DirectoryInfo(candidate); scan != null; scan = scan.Parent)
                {
                    if (File.Exists(scan.FullName)) return "路径中包含已有文件，请选择其他文件夹。";
                    if (scan.Exists && (scan.Attributes & FileAttributes.ReparsePoint) != 0)
                        return "请选择实际文件夹，不要使用目录链接或联接点。";
                }
                // An existing folder passes if it is empty or already holds the configured
                // executable or AideMate.exe, so installing over a previous copy is allowed.
                if (Directory.Exists(candidate) && !File.Exists(Path.Combine(candidate, executableName))
                    && !File.Exists(Path.Combine(candidate, "AideMate.exe")))
                    using (var entries = Directory.EnumerateFileSystemEntries(candidate).GetEnumerator())
                    {
                        if (entries.MoveNext())
                            return "该文件夹已有其他内容，请选择空文件夹或义远小助原安装目录。";
                    }

                DriveInfo drive = new DriveInfo(Path.GetPathRoot(candidate));
                if (!drive.IsReady || drive.DriveType == DriveType.Network)
                    return "所选磁盘不可用，请选择已连接的本机磁盘。";
                // Requires requiredKB kilobytes plus 64 MiB of headroom, with a negative value
                // counted as zero. For example, 100000 KB gives 102,400,000 + 67,108,864 =
                // 169,508,864 bytes.
                if (drive.AvailableFreeSpace < Math.Max(0L, requiredKB) * 1024L + 64L * 1024L * 1024L)
                    return "所选磁盘空间不足，请清理空间或选择其他磁盘。";
                normalized = candidate;
                return null;
            }
            catch (ArgumentException) { return "无法访问该安装位置，请检查路径和磁盘权限。"; }
            catch (NotSupportedException) { return "无法访问该安装位置，请检查路径和磁盘权限。"; }
            catch (System.Security.SecurityException) { return "无法访问该安装位置，请检查路径和磁盘权限。"; }
            catch (IOException) { return "无法访问该安装位置，请检查路径和磁盘权限。"; }
            catch (UnauthorizedAccessException) { return "无法访问该安装位置，请检查路径和磁盘权限。"; }
        }
    }
}
