using System;
using System.IO;
using System.Reflection;
using System.Security.AccessControl;
using System.Security.Principal;
using Microsoft.Win32;

// The per-user entry that setup writes into Windows' list of installed programs.
internal sealed class InstallationRegistration
{
    private readonly string key;

    // Main passes null: the product's own entry.
    public InstallationRegistration(string key)
    {
        this.key = key ?? @"Software\Microsoft\Windows\CurrentVersion\Uninstall\Evdevel";
    }

    public string Uninstaller
    {
        get { return Read("UninstallString")?.Trim('"'); }
    }

    // Main's argument rules take no registration, so its children already read the same entry.
    public string TestArguments
    {
        get { return ""; }
    }

    public string InstalledDirectory()
    {
        return Read("InstallLocation");
    }

    private string Read(string name)
    {
        using (RegistryKey entry = Registry.CurrentUser.OpenSubKey(key))
            return entry?.GetValue(name) as string;
    }

    public static bool Same(string a, string b)
    {
        return a != null && b != null && string.Equals(Path.GetFullPath(a), Path.GetFullPath(b), StringComparison.OrdinalIgnoreCase);
    }

    public static void CreatePrivateDirectory(string directory)
    {
        var security = new DirectorySecurity();
        security.SetAccessRuleProtection(true, false);
        // Owner Rights: the user who creates the folder, with no look-up of the account.
        security.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier("S-1-3-4"), FileSystemRights.FullControl,
            InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.None, AccessControlType.Allow));
        Directory.CreateDirectory(directory, security);
    }

    // The folder goes first, so a failed delete leaves the program registered for another try.
    public void Remove(string root)
    {
        if (Directory.Exists(root)) Directory.Delete(root, true);
        Registry.CurrentUser.DeleteSubKeyTree(key, false);
    }

    // Deletes the folder of this running copy only when it is a helper folder that Main made.
    public void RemoveUnregisteredHelper()
    {
        string helper = Assembly.GetExecutingAssembly().Location;
        string directory = Path.GetDirectoryName(helper);
        string name = Path.GetFileName(directory);
        if (!Same(helper, Uninstaller) && name.StartsWith("EvdevelUninstall-", StringComparison.Ordinal)
            && Same(directory, Path.Combine(Path.GetTempPath(), name)))
            Directory.Delete(directory, true);
    }
}
