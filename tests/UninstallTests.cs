/*
 * Runs end-to-end tests that install the built uninstaller into a fresh temp folder with
 * Install.Main, start it as a child process and check exit codes, folders and the registry entry
 * afterwards. Each test gets its own temp folder, created by the constructor. Dispose removes that
 * folder and the entry, so the next test starts unregistered.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

// Every test uses the product's own per-user entry, which the uninstaller's processes read too.
public sealed class UninstallTests : IDisposable
{
    private static readonly string Built = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Uninstall-Evdevel.exe");
    /// <summary>
    /// A new GUID per instance keeps each test's files apart from the others.
    /// </summary>
    private readonly string temp = Path.Combine(Path.GetTempPath(), "EvdevelTests-" + Guid.NewGuid().ToString("N"));
    private readonly string folder;
    private readonly InstallationRegistration registration = new InstallationRegistration(null);

    public UninstallTests()
    {
        folder = Path.Combine(temp, "Evdevel");
        Directory.CreateDirectory(temp);
    }

    public void Dispose()
    {
        // Remove deletes the whole temp tree, including any helper folder made under it, and then
        // drops the entry even when the test never registered.
        registration.Remove(temp);
    }

    private Process Start(string exe, string arguments)
    {
        var start = new ProcessStartInfo(exe, arguments) { UseShellExecute = false };
        // On Unix, Path.GetTempPath reads TMPDIR, so any helper folder the child makes lands
        // inside this test's temp folder.
        start.EnvironmentVariables["TMPDIR"] = temp;
        return Process.Start(start);
    }

    private int Run(string exe, string arguments)
    {
        using (Process process = Start(exe, arguments))
        {
            process.WaitForExit();
            return process.ExitCode;
        }
    }

    [Fact]
    public void QuietUninstallRemovesTheInstallationAndKeepsUserData()
    {
        Install.Main(new[] { Built, folder });
        File.WriteAllText(Path.Combine(folder, "settings.ini"), "");
        // UserData lies beside the install folder, not inside it, so it must survive the
        // uninstall.
        Directory.CreateDirectory(Path.Combine(temp, "UserData"));
        Assert.Equal(0, Run(Path.Combine(folder, "Uninstall-Evdevel.exe"), "/quiet"));
        Assert.False(Directory.Exists(folder));
        Assert.True(Directory.Exists(Path.Combine(temp, "UserData")));
        // With the entry already removed, a second quiet run is expected to exit with 1.
        Assert.Equal(1, Run(Built, "/quiet"));
    }

    [Fact]
    public void WindowedUninstallRemovesTheInstallationOnUninstallThenFinish()
    {
        Install.Main(new[] { Built, folder });
        using (Process process = Start(Path.Combine(folder, "Uninstall-Evdevel.exe"), ""))
        {
            // Uninstall, then Finish, which stands where Cancel stood once the folder is gone.
            for (int i = 0; i < 40 && !process.WaitForExit(500); ++i)
                Run("xdotool", "search --name \"Uninstall Evdevel\" mousemove --window %1 " + (Directory.Exists(folder) ? 319 : 455) + " 222 click 1");
            Assert.True(process.HasExited);
            Assert.Equal(0, process.ExitCode);
        }
        Assert.False(Directory.Exists(folder));
        Assert.Null(registration.InstalledDirectory());
    }

    [Fact]
    public void ArgumentErrorsExitWithTheirCodes()
    {
        Assert.Equal(2, Run(Built, "/unknown"));
        Assert.Equal(2, Run(Built, "/worker"));
        Assert.Equal(1, Run(Built, "/quiet /worker x"));
    }

    [Fact]
    public void CleanupDeletesOnlyAHelperFolder()
    {
        int ended;
        // Starting and awaiting "true" gives an id of a process that has already ended.
        using (Process process = Process.Start("true")) { ended = process.Id; process.WaitForExit(); }
        // Only the first name has the helper prefix and sits directly under the temp path, so
        // RemoveUnregisteredHelper deletes it and leaves Other.
        string helper = Path.Combine(temp, "EvdevelUninstall-test"), other = Path.Combine(temp, "Other");
        foreach (string directory in new[] { helper, other })
        {
            Directory.CreateDirectory(directory);
            File.Copy(Built, Path.Combine(directory, "Uninstall-Evdevel.exe"));
            Assert.Equal(0, Run(Path.Combine(directory, "Uninstall-Evdevel.exe"), "/cleanup " + ended));
        }
        Assert.False(Directory.Exists(helper));
        Assert.True(Directory.Exists(other));
    }

    [Fact]
    public void RegistrationReadsNullUntilRegisteredAndTheUninstallerWithoutQuotes()
    {
        Assert.Null(registration.InstalledDirectory());
        Assert.Null(registration.Uninstaller);
        Install.Main(new[] { Built, folder });
        // Install wrote the path in quotes, and Uninstaller trims them.
        Assert.Equal(Path.Combine(folder, "Uninstall-Evdevel.exe"), registration.Uninstaller);
    }

    [Fact]
    public void RemoveOfAFolderAlreadyGoneStillDropsTheRegistration()
    {
        Install.Main(new[] { Built, folder });
        Directory.Delete(folder, true);
        // The folder is already gone, so Remove skips the delete and still deletes the key.
        registration.Remove(folder);
        Assert.Null(registration.InstalledDirectory());
    }

    [Fact]
    public void SameComparesFullPathsRegardlessOfCase()
    {
        // "/a/b/../c.exe" resolves to "/a/c.exe", which matches "/A/C.EXE" once case is ignored.
        Assert.True(InstallationRegistration.Same("/a/b/../c.exe", "/A/C.EXE"));
        Assert.False(InstallationRegistration.Same("/a/c.exe", "/a/d.exe"));
        Assert.False(InstallationRegistration.Same(null, null));
    }
}
