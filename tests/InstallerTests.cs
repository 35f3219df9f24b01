/*
 * Runs the installer's non-public static Main through reflection on an STA thread and checks what
 * it leaves on disk and in the current user's registry. Installation copies the helper and
 * Setup.exe into a versioned Application folder and writes a shortcut, a Run value that starts the
 * helper with --background, and an uninstall entry. --uninstall and --finish-removal take these
 * away again, while a Run value that points elsewhere is kept. Harmony corrupts the embedded
 * helper payload to show that a payload failing its hash writes nothing, and Harness presses the
 * setup dialogs' buttons while Main waits.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using GartaLix.Installer;
using HarmonyLib;
using Microsoft.Win32;
using Xunit;

namespace GartaLix.Tests {
    /// <summary>
    /// Setup's own Main as the installed Setup.exe runs it, with this test run's home folder (its
    /// registry) and a temporary LocalApplicationData (the files and the shortcut).
    /// </summary>
    [Collection("installer")]
    public class InstallerTests {
        const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run", RemovalKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\DalsaTec";
        // Setup reads LocalApplicationData once, so every test here shares this one.
        static readonly string Data = Harness.TempDir();
        static readonly string Bin = Path.Combine(Data, "GartaLix", "Print Helper", "Application", "1.0.1"), Helper = Path.Combine(Bin, "GartaLix.PrintHelper.exe");

        public InstallerTests() { Harness.Ready(); Environment.SetEnvironmentVariable("XDG_DATA_HOME", Data); }

        static Task<int> Setup(params string[] args) {
            // Main is found by name in the assembly that holds BuildInfo, and the argument array
            // is wrapped as its one parameter.
            MethodInfo main = typeof(BuildInfo).Assembly.GetType("GartaLix.Installer.Setup").GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static);
            return Harness.Sta(() => (int)main.Invoke(null, new object[] { args }));
        }

        /// <summary>
        /// Returns null when either the key or the value is missing, and the removal checks rely on
        /// that.
        /// </summary>
        static object Value(string key, string name) { using (RegistryKey open = Registry.CurrentUser.OpenSubKey(key)) return open == null ? null : open.GetValue(name); }

        [Fact]
        public void InstallThenUninstallRemovesItAll() {
            var install = Setup();
            Harness.Press("Install and open");
            Assert.Equal(0, install.Result);
            // The installed helper must match the built output byte for byte.
            Assert.Equal(File.ReadAllBytes(Path.Combine(Harness.Output, "GartaLix.PrintHelper.exe")), File.ReadAllBytes(Helper));
            Assert.True(File.Exists(Path.Combine(Bin, "Setup.exe")));
            string shortcut = Path.Combine(Data, "applications", "DalsaTec.lnk");
            Assert.Contains(Helper, File.ReadAllText(shortcut));
            Assert.Equal("\"" + Helper + "\" --background", Value(RunKey, "DalsaTec"));
            Assert.Equal("\"" + Path.Combine(Bin, "Setup.exe") + "\" --uninstall", Value(RemovalKey, "UninstallString"));
            // The helper it started: Mono keeps --exit from reaching it in another process.
            foreach (Process process in Process.GetProcesses()) {
                // Reads each process's command line from /proc and kills any process running the
                // installed helper. A process that ends or cannot be read meanwhile is passed over
                // by the empty catch.
                try { if (File.ReadAllText("/proc/" + process.Id + "/cmdline").Contains(Helper)) process.Kill(); } catch (Exception) { }
            }
            var uninstall = Setup("--uninstall");
            Assert.Contains("Remove the print helper", Harness.Press("Yes"));
            Assert.Equal(0, uninstall.Result);
            // Removing the folder finishes after Main returns, so the folder is polled up to 200
            // times, 100 ms apart.
            for (int i = 0; i < 200 && Directory.Exists(Bin); i++) Thread.Sleep(100);
            Assert.False(Directory.Exists(Bin));
            Assert.False(File.Exists(shortcut));
            Assert.Null(Value(RemovalKey, "UninstallString"));
            Assert.Null(Value(RunKey, "DalsaTec"));
        }

        [Fact]
        public void FinishRemovalLeavesARunValueThatPointsElsewhere() {
            Directory.CreateDirectory(Bin);
            // Fakes an existing install with a folder, an uninstall entry holding InstallLocation,
            // and a Run value that names a helper outside Bin.
            using (RegistryKey entry = Registry.CurrentUser.CreateSubKey(RemovalKey)) entry.SetValue("InstallLocation", Bin);
            using (RegistryKey run = Registry.CurrentUser.CreateSubKey(RunKey)) run.SetValue("DalsaTec", "\"/opt/other/GartaLix.PrintHelper.exe\" --background");
            try {
                Assert.Equal(0, Setup("--finish-removal").Result);
                Assert.Null(Value(RemovalKey, "InstallLocation"));
                Assert.False(Directory.Exists(Bin));
                Assert.Equal("\"/opt/other/GartaLix.PrintHelper.exe\" --background", Value(RunKey, "DalsaTec"));
            } finally {
                // The false argument keeps a missing value from throwing, so this cleanup works
                // whether or not removal touched it.
                using (RegistryKey run = Registry.CurrentUser.CreateSubKey(RunKey)) run.DeleteValue("DalsaTec", false);
            }
        }

        [Fact]
        public void APayloadThatDoesNotMatchItsHashWritesNothing() {
            var harmony = new Harmony("GartaLix.Tests.Payload");
            // Damaged is added as a postfix to GetManifestResourceStream(string) on the runtime
            // assembly type, so resource reads made through it pass through Damaged.
            harmony.Patch(AccessTools.Method(typeof(BuildInfo).Assembly.GetType(), "GetManifestResourceStream", new[] { typeof(string) }), postfix: new HarmonyMethod(typeof(InstallerTests), nameof(Damaged)));
            // UnpatchAll runs in finally, so the damaged stream cannot reach later tests even if
            // an assertion fails.
            try {
                var install = Setup();
                Harness.Press("Install and open");
                Assert.Contains("Download it again", Harness.Press("OK"));
                Assert.Equal(1, install.Result);
            } finally { harmony.UnpatchAll("GartaLix.Tests.Payload"); }
            Assert.False(Directory.Exists(Bin));
            Assert.Null(Value(RemovalKey, "UninstallString"));
        }

        /// <summary>
        /// Only the helper resource is replaced. Its bytes are copied into memory and one bit of
        /// the middle byte is flipped; for a 1000-byte stream, byte 500 changes. GetBuffer exposes
        /// the backing array, and Position goes back to 0 so the reader starts at the beginning.
        /// </summary>
        static void Damaged(string name, ref Stream __result) {
            if (name != "GartaLix.PrintHelper.exe") return;
            var copy = new MemoryStream();
            __result.CopyTo(copy);
            copy.GetBuffer()[copy.Length / 2] ^= 1;
            copy.Position = 0;
            __result = copy;
        }

        [Fact]
        public void OtherArgumentsExit2() {
            // An unknown switch, or an extra argument after --uninstall, ends Main with 2.
            Assert.Equal(2, Setup("--repair").Result);
            Assert.Equal(2, Setup("--uninstall", "--quiet").Result);
        }
    }
}
