/*
 * Runs a downloaded installer on behalf of a running app. The app passes the installer path, its
 * expected Base64 SHA-512 hash, the app's process id and the app's executable path. The helper
 * checks the hash, then talks to the app over standard input and output: it sends READY, waits for
 * INSTALL, replies ARMED, and waits for the app to exit. It then hashes the installer again and
 * runs it silently. If anything fails after arming, it restarts the app when possible and shows an
 * error dialog.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;

internal static class UpdateHelper
{
    private static string logPath;

    /// <summary>
    /// Failures are ignored, so logging can never end the update; before logPath is set, nothing is
    /// written.
    /// </summary>
    private static void Log(string message)
    {
        try
        {
            File.AppendAllText(logPath, DateTime.UtcNow.ToString("o") + " " + message + Environment.NewLine, Encoding.UTF8);
        }
        catch { }
    }

    private static void Reply(string message)
    {
        Console.Out.WriteLine(message);
        Console.Out.Flush();
    }

    /// <summary>
    /// Doubles a trailing backslash so that it does not escape the closing quote under Windows
    /// argument parsing, e.g. C:\App\ becomes "C:\App\\".
    /// </summary>
    private static string Quote(string value)
    {
        return "\"" + value + (value.EndsWith("\\") ? "\\" : "") + "\"";
    }

    [STAThread]
    private static int Main(string[] args)
    {
        var requested = false;
        var applicationExited = false;
        string appPath = null;
        try
        {
            // UTF-8 without a byte order mark, so the first reply the app reads is exactly READY
            // rather than prefixed bytes.
            var output = new StreamWriter(Console.OpenStandardOutput(), new UTF8Encoding(false));
            output.AutoFlush = true;
            Console.SetOut(output);
            // Arguments: installer path, expected hash, parent process id, application path.
            if (args.Length != 4) throw new ArgumentException("Invalid update arguments");
            var source = Path.GetFullPath(args[0]);
            appPath = Path.GetFullPath(args[3]);
            // The log sits beside the installer, so early argument errors are only reported
            // through ERROR replies.
            logPath = Path.Combine(Path.GetDirectoryName(source), "install-update.log");
            Log("Preparing native update helper.");

            using (var parent = Process.GetProcessById(int.Parse(args[2])))
            {
                // Open the exact target handle Windows will wait on for this process
                // before reporting readiness to the unprivileged app.
                var keepParentHandle = parent.Handle;
                using (var stream = File.OpenRead(source))
                using (var hasher = SHA512.Create())
                    if (Convert.ToBase64String(hasher.ComputeHash(stream)) != args[1])
                        throw new InvalidDataException("Installer checksum changed. Installation was not started.");

                Reply("READY");
                // Any reply other than INSTALL, including end of input, ends quietly with code 1.
                if (Console.ReadLine() != "INSTALL") return 1;
                Log("Armed; waiting for Yan to exit.");
                Reply("ARMED");
                requested = true;
                // 120000 ms is the 120 seconds named in the message.
                if (!parent.WaitForExit(120000))
                    throw new TimeoutException("Yan did not exit within 120 seconds. Installation was not started.");
                applicationExited = true;
            }

            // FileShare.Read denies writers while this stream stays open until the installer
            // exits, so the bytes hashed here are the bytes run.
            using (var stream = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (var hasher = SHA512.Create())
            {
                if (Convert.ToBase64String(hasher.ComputeHash(stream)) != args[1])
                    throw new InvalidDataException("Installer checksum changed. Installation was not started.");
                Log("Starting installer.");
                var directory = Path.GetDirectoryName(appPath);
                var psi = new ProcessStartInfo(source, "/S --updated --force-run /D=" + Quote(directory));
                psi.UseShellExecute = false;
                psi.WorkingDirectory = Path.GetDirectoryName(source);
                psi.CreateNoWindow = true;
                using (var process = Process.Start(psi))
                {
                    process.WaitForExit();
                    // A nonzero installer exit code is treated as a failure and goes through the
                    // recovery path.
                    if (process.ExitCode != 0)
                        throw new InvalidOperationException("Installer exited with code " + process.ExitCode + ".");
                }
            }
            Log("Installation succeeded; restart requested from installer.");
            return 0;
        }
        catch (Exception exc)
        {
            Log("Update failed: " + exc.Message);
            // Before arming, the app is still waiting on the pipe, so the error goes back to it as
            // a single line.
            if (!requested)
            {
                try
                {
                    Reply("ERROR " + exc.Message.Replace('\r', ' ').Replace('\n', ' '));
                }
                catch { }
                return 1;
            }
            // After arming, the app may already be gone; it is relaunched only if it is confirmed
            // to have exited.
            if (applicationExited && File.Exists(appPath))
            {
                try
                {
                    var startInfo = new ProcessStartInfo(appPath);
                    startInfo.UseShellExecute = true;
                    startInfo.WorkingDirectory = Path.GetDirectoryName(appPath);
                    Process.Start(startInfo);
                }
                catch (Exception launchExc)
                {
                    Log("Recovery launch failed: " + launchExc.Message);
                }
            }
            MessageBox.Show(
                "更新未完成。请检查安全软件拦截记录，或手动运行已下载的安装包。\n" + exc.Message + "\n日志：" + logPath,
                "Yan Agent 更新失败",
                MessageBoxButtons.OK,
                MessageBoxIcon.Error);
            return 1;
        }
    }
}
