/*
 * Removes a registered Evdevel installation, either silently or through a small bilingual
 * confirmation dialog. When the registered uninstaller itself is started, it copies itself into a
 * fresh temporary directory and runs that copy as a worker. The original then waits for the worker
 * and passes on its exit code. The worker removes the registration and the install root. It then
 * launches a third, cleanup instance that waits for the worker to exit before deleting the
 * temporary helper.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;

/// <summary>
/// Confirmation dialog. It only runs inside a process that Main has already chosen to do the
/// removal itself.
/// </summary>
internal sealed class Uninstall : Form
{
    private readonly InstallationRegistration registration;
    private readonly string root;
    private readonly int parent;
    private readonly Label status;
    private readonly Button remove, close;
    /// <summary>
    /// busy blocks closing while removal runs; complete turns the Uninstall button into a Finish
    /// button that just closes the form.
    /// </summary>
    private bool busy, complete;

    private Uninstall(InstallationRegistration registration, string root, int parent)
    {
        this.registration = registration;
        this.root = root;
        this.parent = parent;
        Text = "卸载 Evdevel / Uninstall Evdevel";
        ClientSize = new Size(560, 270);
        Padding = new Padding(24);
        Font = new Font("Segoe UI", 10F);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterScreen;
        MaximizeBox = false;
        status = new Label { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft };
        status.Text = "卸载 Evdevel？\nUninstall Evdevel?\n\n" + root + "\n\n账户、设备密钥和用户数据将保留。\nAccounts, device keys and user data will be preserved.";
        remove = new Button { Text = "卸载 / Uninstall", Width = 155, Height = 38 };
        close = new Button { Text = "取消 / Cancel", Width = 130, Height = 38 };
        var actions = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 46, FlowDirection = FlowDirection.RightToLeft };
        actions.Controls.Add(close);
        actions.Controls.Add(remove);
        Controls.Add(status);
        Controls.Add(actions);
        close.Click += (_, __) => Close();
        remove.Click += async (_, __) =>
        {
            if (complete) { Close(); return; }
            busy = true; remove.Enabled = false; close.Enabled = false;
            status.Text = "正在卸载…\nUninstalling…";
            try
            {
                // Removal runs on a thread-pool thread so the dialog keeps repainting. Any
                // exception it throws is rethrown at this await and lands in the catch below.
                await Task.Run(() => RemoveInstallation(registration, root, parent));
                status.Text = "Evdevel 已卸载。账户、设备密钥和用户数据已保留。\nEvdevel was uninstalled. Accounts, device keys and user data were preserved.";
                complete = true;
                remove.Text = "完成 / Finish";
                close.Visible = false;
            }
            catch (Exception exception)
            {
                // complete stays false here, and finally re-enables both buttons, so the user can
                // press Uninstall again to retry.
                status.Text = "卸载未完成。\nUninstall did not complete.\n\n" + exception.Message;
            }
            finally { busy = false; remove.Enabled = true; close.Enabled = true; }
        };
        // While busy, every close request is refused, including the title-bar close box.
        FormClosing += (sender, e) => { if (busy) e.Cancel = true; };
    }

    private static void RemoveInstallation(InstallationRegistration registration, string root, int parent)
    {
        registration.Remove(root);
        // Only a copied worker has a nonzero parent; it starts the cleanup step with its own
        // id, and that step deletes the temporary helper after this process ends.
        if (parent != 0)
        {
            Process.Start(new ProcessStartInfo(Assembly.GetExecutingAssembly().Location, "/cleanup " + Process.GetCurrentProcess().Id + registration.TestArguments)
            {
                UseShellExecute = false, CreateNoWindow = true
            });
        }
    }

    [STAThread]
    private static int Main(string[] args)
    {
        bool quiet = false;
        int parent = 0;
        int waitFor = 0;
        try
        {
            // An unknown switch, or /worker or /cleanup with no value after it, yields exit code
            // 2. A non-numeric id makes int.Parse throw, which the outer catch turns into exit
            // code 1.
            for (int i = 0; i < args.Length; ++i)
            {
                if (args[i] == "/quiet") quiet = true;
                else if (args[i] == "/worker" && i + 1 < args.Length) parent = int.Parse(args[++i]);
                else if (args[i] == "/cleanup" && i + 1 < args.Length) { waitFor = int.Parse(args[++i]); quiet = true; }
                else return 2;
            }
            var registration = new InstallationRegistration(null);
            // Cleanup mode deletes only the helper and never touches the installation.
            if (waitFor != 0)
            {
                try
                {
                    // GetProcessById throws ArgumentException when no process has that id, which
                    // is treated as already exited. If the worker is still running after 30000 ms,
                    // the helper is left in place and 1 is returned.
                    using (Process worker = Process.GetProcessById(waitFor))
                        if (!worker.WaitForExit(30000)) return 1;
                }
                catch (ArgumentException) { }
                registration.RemoveUnregisteredHelper();
                return 0;
            }
            string root = registration.InstalledDirectory();
            if (root == null) throw new InvalidOperationException("EVDEVEL_INSTALLATION_NOT_REGISTERED");
            // Only a direct launch of the registered uninstaller is redirected to a copy. A
            // worker, or any other copy, carries on to do the removal itself. Windows cannot
            // delete an executable image that is still running.
            if (parent == 0 && InstallationRegistration.Same(Assembly.GetExecutingAssembly().Location, registration.Uninstaller))
            {
                // Guid format "N" gives 32 hex digits without dashes, so each run gets a distinct
                // directory.
                string directory = Path.Combine(Path.GetTempPath(), "EvdevelUninstall-" + Guid.NewGuid().ToString("N"));
                InstallationRegistration.CreatePrivateDirectory(directory);
                string worker = Path.Combine(directory, "Uninstall-Evdevel.exe");
                File.Copy(registration.Uninstaller, worker);
                var start = new ProcessStartInfo(worker, "/worker " + Process.GetCurrentProcess().Id + (quiet ? " /quiet" : "") + registration.TestArguments)
                {
                    UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = directory
                };
                using (Process process = Process.Start(start))
                {
                    process.WaitForExit();
                    // The original process stays alive only to report the worker's result to
                    // whoever launched it.
                    return process.ExitCode;
                }
            }
            // Quiet mode skips the dialog entirely; any failure propagates to the catch below.
            if (quiet) { RemoveInstallation(registration, root, parent); return 0; }
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new Uninstall(registration, root, parent));
            return 0;
        }
        catch (Exception exception)
        {
            // Errors always give exit code 1; the message box is shown only when /quiet or
            // /cleanup was parsed before the failure.
            if (!quiet) MessageBox.Show("卸载未完成 / Uninstall did not complete\n\n" + exception.Message, "Evdevel", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return 1;
        }
    }
}
