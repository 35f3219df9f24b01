/*
 * Installs a helper program for the current Windows account and removes it again, with the command
 * line choosing the mode. A plain run shows a welcome dialog and checks the embedded helper
 * against BuildInfo.PayloadHash. It then copies the helper and this installer into a versioned
 * folder, stops any running helper, registers a Start-menu shortcut, a sign-in Run value and an
 * Uninstall entry, and launches the helper. Uninstall stops the helper and hands file removal to a
 * temporary copy of this program, which runs RemoveFiles. All paths come from the static fields,
 * so install and removal agree only within one Version.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;
using Microsoft.Win32;
using System.Windows.Forms;

namespace GartaLix.Installer
{
    internal static class Setup
    {
        private const string Product = "DalsaTec";
        private const string HelperName = "GartaLix.PrintHelper.exe";
        private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
        private const string RemovalKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\DalsaTec";
        /// <summary>
        /// Root lies under the user's local application data, and every registry write goes to
        /// HKEY_CURRENT_USER, so the install stays within the current account.
        /// </summary>
        private static readonly string Root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GartaLix", "Print Helper", "Application");
        /// <summary>
        /// Each version gets its own folder, e.g. Root\1.0.1 for Version "1.0.1"; removal only
        /// touches the folder of the build that runs it.
        /// </summary>
        private static readonly string Bin = Path.Combine(Root, BuildInfo.Version);
        private static readonly string Helper = Path.Combine(Bin, HelperName);
        private static readonly string InstalledSetup = Path.Combine(Bin, "Setup.exe");
        private static readonly string Shortcut = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "DalsaTec.lnk");
        /// <summary>
        /// Self is the running executable; it is copied into Bin as Setup.exe and to the temporary
        /// folder for uninstalling.
        /// </summary>
        private static readonly string Self = Assembly.GetExecutingAssembly().Location;

        [STAThread]
        private static int Main(string[] args)
        {
            Application.EnableVisualStyles();
            try
            {
                // Exit codes: 0 for success or a cancelled dialog, 1 after an error message, 2 for
                // any other argument list.
                if (args.Length == 1 && args[0] == "--uninstall") return Uninstall();
                // This mode is run by the temporary copy that Uninstall starts, so it can delete
                // files the original process held.
                if (args.Length == 1 && args[0] == "--finish-removal") { RemoveFiles(); return 0; }
                if (args.Length != 0) return 2;
                if (!ShowWelcome()) return 0;
                using (Stream payload = Assembly.GetExecutingAssembly().GetManifestResourceStream(HelperName))
                using (MemoryStream ms = new MemoryStream()) {
                    if (payload == null) throw new InvalidDataException("The helper is missing from this installer.");
                    payload.CopyTo(ms); byte[] bytes = ms.ToArray();
                    // Hash yields uppercase hex, so the comparison ignores case to accept a
                    // lowercase PayloadHash; a mismatch stops setup before anything is written.
                    if (!string.Equals(Hash(bytes), BuildInfo.PayloadHash, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("The installer is incomplete. Download it again.");
                    Directory.CreateDirectory(Bin);
                    InstallFile(Helper, bytes);
                    InstallFile(InstalledSetup, File.ReadAllBytes(Self));
                }
                // The freshly written helper is run with --exit and must end with exit code 0
                // within 20 seconds; otherwise setup fails before any shortcut or registry value
                // is written.
                ProcessStartInfo old = new ProcessStartInfo(Helper, "--exit") { UseShellExecute = false };
                using (Process stop = Process.Start(old)) {
                    if (!stop.WaitForExit(20000) || stop.ExitCode != 0) throw new IOException("Finish the current print, exit the helper from its tray menu, then install again.");
                }
                WriteShortcut();
                // The Run value starts the helper with --background at each sign-in; RemoveFiles
                // deletes it only if it still has exactly this text.
                using (RegistryKey run = Registry.CurrentUser.CreateSubKey(RunKey)) run.SetValue("DalsaTec", Quote(Helper) + " --background");
                using (RegistryKey entry = Registry.CurrentUser.CreateSubKey(RemovalKey)) {
                    entry.SetValue("DisplayName", Product);
                    entry.SetValue("Publisher", "Example Audio Works");
                    entry.SetValue("DisplayVersion", BuildInfo.Version);
                    entry.SetValue("DisplayIcon", Helper);
                    entry.SetValue("InstallLocation", Bin);
                    // The uninstall command points at the copy in Bin rather than the downloaded
                    // installer, so it does not depend on the download staying in place.
                    entry.SetValue("UninstallString", Quote(InstalledSetup) + " --uninstall");
                    entry.SetValue("NoModify", 1, RegistryValueKind.DWord);
                    entry.SetValue("NoRepair", 1, RegistryValueKind.DWord);
                }
                // Main returns right after starting the helper and does not wait for it.
                Process.Start(new ProcessStartInfo(Helper) { UseShellExecute = true, WorkingDirectory = Bin });
                return 0;
            }
            catch (Exception ex) {
                // GetBaseException shows the innermost error, e.g. the COM failure wrapped in a
                // TargetInvocationException from WriteShortcut.
                MessageBox.Show(ex.GetBaseException().Message, Product, MessageBoxButtons.OK, MessageBoxIcon.Error);
                return 1;
            }
        }

        /// <summary>
        /// Returns true only for the install button; Cancel, Escape or closing the window give a
        /// non-OK result, which Main treats as a clean exit.
        /// </summary>
        private static bool ShowWelcome()
        {
            using (Form form = new Form { Text = "DalsaTec Setup", StartPosition = FormStartPosition.CenterScreen,
                FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false,
                ClientSize = new Size(478, 250), BackColor = Color.White, AutoScaleMode = AutoScaleMode.Dpi })
            using (Stream logoStream = Assembly.GetExecutingAssembly().GetManifestResourceStream("wordmark.png"))
            using (Image logo = Image.FromStream(logoStream)) {
                form.Controls.Add(new PictureBox { Image = logo, Location = new Point(24, 14), Size = new Size(150, 48), SizeMode = PictureBoxSizeMode.Zoom });
                form.Controls.Add(new Label { Text = Product, Font = new Font("Segoe UI", 16, FontStyle.Bold), AutoSize = true, Location = new Point(22, 70) });
                form.Controls.Add(new Label { Text = "Install for this Windows account and start the helper at sign-in. Then enter your T3224’s IP address and pair the label printer. Windows may ask for administrator approval to set up a new printer queue.", Font = new Font("Segoe UI", 10), Size = new Size(430, 87), Location = new Point(24, 110) });
                Button ok = new Button { Text = "Install and open", Size = new Size(130, 32), Location = new Point(230, 201), DialogResult = DialogResult.OK };
                Button cancel = new Button { Text = "Cancel", Size = new Size(84, 32), Location = new Point(370, 201), DialogResult = DialogResult.Cancel };
                form.Controls.Add(ok); form.Controls.Add(cancel);
                form.AcceptButton = ok; form.CancelButton = cancel;
                return form.ShowDialog() == DialogResult.OK;
            }
        }

        private static string Quote(string path) { return "\"" + path + "\""; }
        /// <summary>
        /// BitConverter gives 32 dash-separated byte pairs; removing the dashes leaves 64 uppercase
        /// hex characters.
        /// </summary>
        private static string Hash(byte[] bytes) { using (SHA256 sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", ""); }
        /// <summary>
        /// Skips the write when the existing file already has the same SHA-256. Otherwise it stages
        /// the bytes under a unique .tmp name beside the destination, so the destination only
        /// changes through a whole-file Replace or Move. The finally block deletes the staged file
        /// if it remains.
        /// </summary>
        private static void InstallFile(string destination, byte[] bytes)
        {
            if (File.Exists(destination) && Hash(File.ReadAllBytes(destination)) == Hash(bytes)) return;
            string stage = destination + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try {
                File.WriteAllBytes(stage, bytes);
                if (File.Exists(destination)) File.Replace(stage, destination, null);
                else File.Move(stage, destination);
            }
            finally { if (File.Exists(stage)) File.Delete(stage); }
        }
        private static void WriteShortcut()
        {
            // Drives the WScript.Shell COM object through late binding; passing true makes
            // GetTypeFromProgID throw when the ProgID is not registered.
            Type shellType = Type.GetTypeFromProgID("WScript.Shell", true); object shell = Activator.CreateInstance(shellType);
            object shortcut = null;
            // The finally block releases both COM objects even when a property set or Save throws.
            try {
                shortcut = shellType.InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, shell, new object[] { Shortcut });
                Type linkType = shortcut.GetType();
                linkType.InvokeMember("TargetPath", BindingFlags.SetProperty, null, shortcut, new object[] { Helper });
                linkType.InvokeMember("WorkingDirectory", BindingFlags.SetProperty, null, shortcut, new object[] { Bin });
                linkType.InvokeMember("Description", BindingFlags.SetProperty, null, shortcut, new object[] { "Configure and pair the workshop label printer" });
                linkType.InvokeMember("Save", BindingFlags.InvokeMethod, null, shortcut, new object[0]);
            }
            finally { if (shortcut != null) Marshal.FinalReleaseComObject(shortcut); Marshal.FinalReleaseComObject(shell); }
        }
        private static int Uninstall()
        {
            // Answering No returns 0 with nothing changed.
            if (MessageBox.Show("Remove the print helper from this Windows account? Your printer queue and workshop files are kept.", Product, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return 0;
            if (File.Exists(Helper))
            {
                ProcessStartInfo info = new ProcessStartInfo(Helper, "--exit") { UseShellExecute = false };
                using (Process stop = Process.Start(info))
                    if (!stop.WaitForExit(15000) || stop.ExitCode != 0) throw new IOException("Finish the current print job, exit the helper from its tray menu, then try uninstalling again.");
            }
            // The copy gets a unique temporary name so it can delete the installed Setup.exe,
            // which may be the process running this method.
            string copy = Path.Combine(Path.GetTempPath(), "GartaLix-" + Guid.NewGuid().ToString("N") + "-uninstall.exe");
            File.Copy(Self, copy);
            // Not waiting lets this process exit and release its executable while the copy deletes
            // the files.
            Process.Start(new ProcessStartInfo(copy, "--finish-removal") { UseShellExecute=false });
            return 0;
        }
        private static void RemoveFiles()
        {
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(RemovalKey))
                if (!string.Equals(key == null ? null : key.GetValue("InstallLocation") as string, Bin, StringComparison.OrdinalIgnoreCase)) return;
            // Each deletion retries because the helper or Setup.exe may still be held by a process
            // that is exiting.
            RemoveReleasedFile(Helper); RemoveReleasedFile(InstalledSetup);
            if (File.Exists(Shortcut)) File.Delete(Shortcut);
            using (RegistryKey run = Registry.CurrentUser.OpenSubKey(RunKey, true)) if (run != null && string.Equals((string)run.GetValue("DalsaTec"), Quote(Helper) + " --background", StringComparison.OrdinalIgnoreCase)) run.DeleteValue("DalsaTec", false);
            Registry.CurrentUser.DeleteSubKey(RemovalKey, false);
            // Bin is deleted only when empty; Root and its parent folders stay.
            if (Directory.Exists(Bin) && Directory.GetFileSystemEntries(Bin).Length == 0) Directory.Delete(Bin);
        }

        private static void RemoveReleasedFile(string path)
        {
            // Tries 40 times with 125 ms pauses, about 4.9 seconds in all, then rethrows the last
            // error; File.Delete does not throw for a file that is already gone.
            for (int attempt = 0; ; attempt++) {
                try { File.Delete(path); break; }
                catch (UnauthorizedAccessException) { if (attempt == 39) throw; Thread.Sleep(125); }
                catch (IOException) { if (attempt == 39) throw; Thread.Sleep(125); }
            }
        }
    }
}
