/*
 * Runs the real UpdateHelper.exe as a child process, either under mono directly or through a stub
 * application.exe. Environment variables tell the stubs where the helper is and what exit code the
 * stub installer should return. Each test gets a fresh temp folder holding a copy of the stub
 * installer. The tests then check the helper's stdout protocol (READY, ARMED, ERROR lines), its
 * exit code, and the files the stub installer leaves beside itself. The helper is called with
 * installer path, checksum, process id and application path, and it reads CANCEL or INSTALL on
 * stdin.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

public class UpdateHelperTests : IDisposable
{
    static readonly string Stubs = FindStubs(AppDomain.CurrentDomain.BaseDirectory);
    static readonly string Helper = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "UpdateHelper.exe");
    /// <summary>
    /// xUnit creates a new instance per test, so every test has its own folder and installer copy,
    /// which Dispose deletes.
    /// </summary>
    readonly string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
    readonly string installer;

    public UpdateHelperTests()
    {
        Directory.CreateDirectory(folder);
        installer = Path.Combine(folder, "installer.exe");
        File.Copy(Path.Combine(Stubs, "installer.exe"), installer);
    }

    public void Dispose() { Directory.Delete(folder, true); }

    static string FindStubs(string directory)
    {
        string stubs = Path.Combine(directory, "stubs");
        // The trailing '/' is trimmed so GetDirectoryName climbs to the parent instead of only
        // dropping the separator; the search walks upward until a "stubs" directory exists.
        return Directory.Exists(stubs) ? stubs : FindStubs(Path.GetDirectoryName(directory.TrimEnd('/')));
    }

    static Process Start(string file, string arguments, string installerExit = "0")
    {
        var start = new ProcessStartInfo(file, arguments)
        {
            UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true
        };
        start.EnvironmentVariables["UPDATE_HELPER"] = Helper;
        // INSTALLER_EXIT is the code the stub installer exits with; "3" drives the failure path.
        start.EnvironmentVariables["INSTALLER_EXIT"] = installerExit;
        return Process.Start(start);
    }

    static string Finish(Process process, bool dialog = false)
    {
        // When the helper shows a dialog, xdotool waits up to 30 s for a window titled "Yan Agent"
        // and presses Return so the helper can exit.
        if (dialog)
        {
            Process search = Process.Start("xdotool", "search --sync --name \"Yan Agent\"");
            Assert.True(search.WaitForExit(30000) && search.ExitCode == 0);
            Process.Start("xdotool", "key Return").WaitForExit();
        }
        // Reading stdout to the end before WaitForExit keeps the child from blocking on a full
        // output pipe.
        string output = process.StandardOutput.ReadToEnd();
        Assert.True(process.WaitForExit(30000));
        return output;
    }

    [Fact]
    public void HandsTheUpdateOverToTheInstaller()
    {
        Process application = Start(Path.Combine(Stubs, "application.exe"), installer);
        Assert.Equal("READY\nARMED\n", Finish(application));
        Assert.Equal(0, application.ExitCode);
        // The installer must receive silent, update and force-run switches and /D= set to the
        // directory holding application.exe.
        Assert.Equal("/S --updated --force-run /D=" + Stubs + "\n",
            File.ReadAllText(Path.Combine(folder, "installer-args.txt")));
        Assert.Contains("Installation succeeded", File.ReadAllText(Path.Combine(folder, "install-update.log")));
    }

    [Fact]
    public void RefusesBeforeTheHandOver()
    {
        Process wrongSum = Start(Path.Combine(Stubs, "application.exe"), installer + " AAAA");
        Assert.Equal("ERROR Installer checksum changed. Installation was not started.\n", Finish(wrongSum));
        Assert.Equal(1, wrongSum.ExitCode);

        // Passing only the installer path is rejected as a wrong argument count.
        Process wrongCount = Start("mono", Helper + " " + installer);
        Assert.Equal("ERROR Invalid update arguments\n", Finish(wrongCount));
        Assert.Equal(1, wrongCount.ExitCode);

        // `true` has already exited, so its id names a process that is not running.
        Process gone = Process.Start("true");
        gone.WaitForExit();
        Process notRunning = Start("mono", Helper + " " + installer + " AAAA " + gone.Id + " /opt/app/app.exe");
        Assert.StartsWith("ERROR ", Finish(notRunning));
        Assert.Equal(1, notRunning.ExitCode);

        // The checksum is correct and the pid is this live test process; answering CANCEL after
        // READY must stop before the installer runs.
        Process cancelled = Start("mono", Helper + " " + installer + " " + Checksum() + " "
            + Process.GetCurrentProcess().Id + " /opt/app/app.exe");
        cancelled.StandardInput.WriteLine("CANCEL");
        Assert.Equal("READY\n", Finish(cancelled));
        Assert.Equal(1, cancelled.ExitCode);
        Assert.False(File.Exists(Path.Combine(folder, "installer-args.txt")));
    }

    [Fact]
    public void FailedInstallerRelaunchesTheApplicationAndShowsTheLog()
    {
        // With the installer exiting 3, the application is relaunched, a dialog is shown, the
        // failure is logged, and the helper exits 1.
        Process application = Start(Path.Combine(Stubs, "application.exe"), installer, "3");
        Assert.Equal("READY\nARMED\napplication relaunched\n", Finish(application, true));
        Assert.Equal(1, application.ExitCode);
        Assert.Contains("Update failed: Installer exited with code 3.",
            File.ReadAllText(Path.Combine(folder, "install-update.log")));
    }

    [Fact]
    public void ApplicationThatDoesNotExitIsNotRelaunchedNorUpdated()
    {
        // The test process's own id never exits, so after INSTALL the helper arms, shows a dialog
        // and gives up without starting the installer.
        Process helper = Start("mono", Helper + " " + installer + " " + Checksum() + " "
            + Process.GetCurrentProcess().Id + " " + Path.Combine(Stubs, "application.exe"));
        helper.StandardInput.WriteLine("INSTALL");
        Assert.Equal("READY\nARMED\n", Finish(helper, true));
        Assert.Equal(1, helper.ExitCode);
        Assert.False(File.Exists(Path.Combine(folder, "installer-args.txt")));
    }

    /// <summary>
    /// The checksum is the Base64 text of the SHA-512 hash of the copied installer, the form the
    /// helper accepts.
    /// </summary>
    string Checksum()
    {
        using (var stream = File.OpenRead(installer))
        using (var hasher = System.Security.Cryptography.SHA512.Create())
            return Convert.ToBase64String(hasher.ComputeHash(stream));
    }
}
