// Stand-in for the product's setup program, which is not part of this project: it does only the
// part that the uninstaller relies on. It copies the built uninstaller into FOLDER and registers
// the installation there as setup does.
// Build: mcs stubs/Install.cs -out:stubs/Install.exe
// Use:   mono stubs/Install.exe src/bin/Debug/net48/Uninstall-Evdevel.exe FOLDER
using System.IO;
using Microsoft.Win32;

internal static class Install
{
    internal static void Main(string[] args)
    {
        string folder = Path.GetFullPath(args[1]);
        string uninstaller = Path.Combine(folder, "Uninstall-Evdevel.exe");
        Directory.CreateDirectory(folder);
        File.Copy(args[0], uninstaller, true);
        using (RegistryKey entry = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\Evdevel"))
        {
            entry.SetValue("InstallLocation", folder);
            entry.SetValue("UninstallString", "\"" + uninstaller + "\"");
        }
    }
}
