// Stand-in for Windows' program loader, for the helper and the installer under Mono on Linux. It
// supplies in-process (Lib.Harmony) the members that Mono lacks and the programs call, then runs the
// program's own Main with its arguments and returns its exit code:
// - WindowsIdentity.User: a SID for the Unix user, S-1-22-1-<uid>;
// - Application.ExecutablePath: the program launched, not this loader;
// - Type.GetTypeFromProgID("WScript.Shell") and Marshal.FinalReleaseComObject: the Shell below;
// - Environment.SpecialFolder.Programs: the desktop's applications folder;
// - Socket.ExclusiveAddressUse: Windows' meaning, where a listener may bind again while closed
//   connections of an earlier one wait out TIME_WAIT (on Linux that takes SO_REUSEADDR);
// - Process.Start of a .NET program: through this loader too (Mono itself starts such a child
//   with its own runtime binary, whatever mono is first on PATH).
// - Process.Start of a web address with the shell: the browser, through xdg-open (Mono's own
//   shell execute fails here).
// Usage: mono WindowsLoader.exe PROGRAM.exe [ARGUMENTS…] (stubs/bin/mono does this for a user's start).
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using HarmonyLib;

namespace GartaLix.Stubs {
    public static class WindowsLoader {
        static string program;

        [STAThread]
        static int Main(string[] args) {
            Assembly assembly = Assembly.LoadFrom(Path.GetFullPath(args[0]));
            Install(assembly.Location);
            MethodInfo main = assembly.EntryPoint;
            object code = main.Invoke(null, main.GetParameters().Length == 0 ? null : new object[] { args.Skip(1).ToArray() });
            return code is int ? (int)code : 0;
        }

        /// <summary>
        /// Puts the members in place for the program at path, in this AppDomain.
        /// </summary>
        public static void Install(string path) {
            program = path;
            var harmony = new Harmony("GartaLix.Stubs.WindowsLoader");
            harmony.Patch(AccessTools.PropertyGetter(typeof(WindowsIdentity), "User"), new HarmonyMethod(typeof(WindowsLoader), nameof(User)));
            harmony.Patch(AccessTools.PropertyGetter(typeof(Application), "ExecutablePath"), new HarmonyMethod(typeof(WindowsLoader), nameof(ExecutablePath)));
            harmony.Patch(AccessTools.Method(typeof(Type), "GetTypeFromProgID", new[] { typeof(string), typeof(bool) }), new HarmonyMethod(typeof(WindowsLoader), nameof(ProgId)));
            harmony.Patch(AccessTools.Method(typeof(Marshal), "FinalReleaseComObject"), new HarmonyMethod(typeof(WindowsLoader), nameof(Release)));
            harmony.Patch(AccessTools.Method(typeof(Environment), "GetFolderPath", new[] { typeof(Environment.SpecialFolder) }), postfix: new HarmonyMethod(typeof(WindowsLoader), nameof(Folder)));
            harmony.Patch(AccessTools.PropertySetter(typeof(Socket), "ExclusiveAddressUse"), postfix: new HarmonyMethod(typeof(WindowsLoader), nameof(Exclusive)));
            harmony.Patch(AccessTools.Method(typeof(Process), "Start", new Type[0]), new HarmonyMethod(typeof(WindowsLoader), nameof(Start)));
        }

        static void Exclusive(Socket __instance) { __instance.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true); }

        static void Start(Process __instance) {
            ProcessStartInfo info = __instance.StartInfo;
            if (info.UseShellExecute && Regex.IsMatch(info.FileName, "^https?://")) {
                info.Arguments = "\"" + info.FileName + "\"";
                info.FileName = "xdg-open";
                info.UseShellExecute = false;
                return;
            }
            if (!info.FileName.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) || !File.Exists(info.FileName)) return;
            using (var file = File.OpenRead(info.FileName)) if (file.ReadByte() != 'M' || file.ReadByte() != 'Z') return;
            info.Arguments = "\"" + Path.GetFullPath(info.FileName) + "\" " + info.Arguments;
            info.FileName = typeof(WindowsLoader).Assembly.Location;
        }

        [DllImport("libc")] static extern uint getuid();

        static bool User(ref SecurityIdentifier __result) { __result = new SecurityIdentifier("S-1-22-1-" + getuid()); return false; }
        static bool ExecutablePath(ref string __result) { __result = program; return false; }
        static bool ProgId(string progID, ref Type __result) {
            if (progID != "WScript.Shell") return true;
            __result = typeof(Shell); return false;
        }
        static bool Release(object o, ref int __result) {
            if (!(o is Shell || o is Shell.Shortcut)) return true;
            __result = 0; return false;
        }
        static void Folder(Environment.SpecialFolder folder, ref string __result) {
            if (folder == Environment.SpecialFolder.Programs && __result == "")
                __result = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "applications");
        }
    }

    /// <summary>
    /// The WScript.Shell object, for its CreateShortcut. Save writes the shortcut as a desktop entry
    /// holding what was set.
    /// </summary>
    public sealed class Shell {
        public Shortcut CreateShortcut(string path) { return new Shortcut { FullName = path }; }

        public sealed class Shortcut {
            public string FullName { get; set; }
            public string TargetPath { get; set; }
            public string WorkingDirectory { get; set; }
            public string Description { get; set; }
            public void Save() {
                Directory.CreateDirectory(Path.GetDirectoryName(FullName));
                File.WriteAllText(FullName, "[Desktop Entry]\nType=Application\nName=" + Path.GetFileNameWithoutExtension(FullName) +
                    "\nExec=mono \"" + TargetPath + "\"\nPath=" + WorkingDirectory + "\nComment=" + Description + "\n");
            }
        }
    }
}
