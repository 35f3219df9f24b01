using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using GartaLix.PrintHelper;
using GartaLix.Stubs;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GartaLix.Tests {
    /// <summary>
    /// What the tests share: the Windows loader's members in this process, dialogs answered as a
    /// user answers them, the bridge over its socket, and pictures to print.
    /// </summary>
    static class Harness {
        internal const string Site = "https://site-one.example";
        internal static readonly string Output = Path.GetDirectoryName(typeof(Harness).Assembly.Location);

        // One thread runs every window of the tests in turn, and it starts Windows Forms: Mono wakes
        // a message loop for a BeginInvoke from another thread only on the thread that did.
        static readonly BlockingCollection<Action> ui = new BlockingCollection<Action>();

        static Harness() {
            WindowsLoader.Install(Path.Combine(Output, "GartaLix.PrintHelper.exe"));
            BlockingCollection<Action> runs = ui;
            var thread = new Thread(() => { foreach (Action run in runs.GetConsumingEnumerable()) run(); });
            thread.SetApartmentState(ApartmentState.STA);
            thread.IsBackground = true;
            thread.Start();
            Sta(() => { using (var control = new Control()) return control.Handle; }).Wait();
        }
        internal static void Ready() { }

        internal static string TempDir() {
            string folder = Path.Combine(Path.GetTempPath(), "gartalix-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        internal static T Field<T>(object owner, string name) {
            return (T)owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(owner);
        }

        /// <summary>
        /// Runs body on the tests' Windows Forms thread (STA), as Main runs.
        /// </summary>
        internal static Task<T> Sta<T>(Func<T> body) {
            var done = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
            ui.Add(() => { try { done.SetResult(body()); } catch (Exception error) { done.SetException(error); } });
            return done.Task;
        }

        /// <summary>
        /// Waits for an open window with a visible button of this text, clicks it on the window's
        /// thread and returns what the window says.
        /// </summary>
        internal static string Press(string text) {
            for (DateTime until = DateTime.UtcNow.AddSeconds(30); DateTime.UtcNow < until; Thread.Sleep(100)) {
                Form[] forms;
                try { forms = Application.OpenForms.Cast<Form>().ToArray(); } catch (InvalidOperationException) { continue; }
                foreach (Form form in forms) {
                    Button button = null;
                    try { form.Invoke(new Action(() => button = Find<Button>(form, b => b.Visible && b.Enabled && b.Text.Replace("&", "") == text))); } catch (Exception) { continue; }
                    if (button == null) continue;
                    string title = null, message = null;
                    form.Invoke(new Action(() => { title = form.Text; message = Message(form); }));
                    form.BeginInvoke(new Action(button.PerformClick));
                    return title + ": " + message;
                }
            }
            throw new TimeoutException("No window offers " + text);
        }

        /// <summary>
        /// What a window says: a message box's text, or its controls' texts.
        /// </summary>
        static string Message(Form form) {
            FieldInfo text = form.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance);
            return text != null ? (string)text.GetValue(form) : string.Join(" ", Descendants(form).Select(c => c.Text));
        }

        static IEnumerable<Control> Descendants(Control parent) {
            return parent.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(Descendants(c)));
        }

        internal static T Find<T>(Control parent, Func<T, bool> match) where T : Control {
            return Descendants(parent).OfType<T>().FirstOrDefault(match);
        }

        /// <summary>
        /// One request to the bridge on 127.0.0.1:17643: the status, the JSON answer and the head.
        /// </summary>
        internal static (int Status, Dictionary<string, object> Body, string Head) Send(string method, string path, string origin = Site,
            string token = null, string json = null, string headers = "Host: 127.0.0.1:17643\r\n") {
            using (var client = new TcpClient("127.0.0.1", Bridge.Port))
            using (NetworkStream stream = client.GetStream()) {
                byte[] body = Encoding.UTF8.GetBytes(json ?? "");
                string head = method + " " + path + " HTTP/1.1\r\n" + headers + (origin == null ? "" : "Origin: " + origin + "\r\n") +
                    (token == null ? "" : "Authorization: Bearer " + token + "\r\n") +
                    (json == null ? "" : "Content-Type: application/json\r\nContent-Length: " + body.Length + "\r\n") + "\r\n";
                byte[] request = Encoding.ASCII.GetBytes(head).Concat(body).ToArray();
                stream.Write(request, 0, request.Length);
                string answer = new StreamReader(stream, Encoding.UTF8).ReadToEnd();
                int split = answer.IndexOf("\r\n\r\n", StringComparison.Ordinal);
                string content = answer.Substring(split + 4);
                return (int.Parse(answer.Substring(9, 3)), content.Length == 0 ? null : new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(content), answer.Substring(0, split));
            }
        }

        /// <summary>
        /// A white 8-bit RGB PNG of this many pixels.
        /// </summary>
        internal static byte[] Png(int width, int height) {
            using (var picture = new Bitmap(width, height, PixelFormat.Format24bppRgb))
            using (var stream = new MemoryStream()) {
                using (var graphics = Graphics.FromImage(picture)) graphics.Clear(Color.White);
                picture.Save(stream, ImageFormat.Png);
                return stream.ToArray();
            }
        }
    }

    /// <summary>
    /// The helper as Program.Main joins it: a Bridge on a HelperState whose settings lie in a
    /// temporary folder, and the HelperContext started in the background on its own UI thread.
    /// </summary>
    public sealed class HelperFixture : IDisposable {
        internal readonly HelperState State;
        internal readonly HelperContext Context;
        internal readonly EventWaitHandle Show = new EventWaitHandle(false, EventResetMode.AutoReset), Stop = new EventWaitHandle(false, EventResetMode.AutoReset);
        readonly Task<int> ui;

        public HelperFixture() {
            Harness.Ready();
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Harness.TempDir());
            State = new HelperState();
            var started = new TaskCompletionSource<HelperContext>();
            ui = Harness.Sta(() => {
                using (Bridge bridge = new Bridge(State))
                using (HelperContext context = new HelperContext(bridge, Show, Stop, true)) {
                    bridge.Start();
                    started.SetResult(context);
                    Application.Run(context);
                }
                return 0;
            });
            Context = started.Task.Result;
        }

        internal SetupWindow Window { get { return Harness.Field<SetupWindow>(Context, "window"); } }

        public void Dispose() { Stop.Set(); ui.Wait(20000); }
    }

    [CollectionDefinition("helper")]
    public class HelperCollection : ICollectionFixture<HelperFixture> { }

    /// <summary>
    /// The printer stand-in (stubs/printer/t3224.py) on 127.0.0.1:9100, keeping its jobs in a
    /// temporary folder.
    /// </summary>
    sealed class Printer : IDisposable {
        internal readonly string Jobs = Harness.TempDir();
        readonly Process process;

        internal Printer() {
            process = Process.Start(new ProcessStartInfo("python3", "\"" + Path.Combine(Harness.Output, "stubs", "t3224.py") + "\" 127.0.0.1 \"" + Jobs + "\"") { UseShellExecute = false });
            for (int i = 0; i < 50; i++, Thread.Sleep(100)) {
                try { using (new TcpClient("127.0.0.1", 9100)) return; } catch (SocketException) { }
            }
        }

        /// <summary>
        /// The jobs received, once there are count of them (or after 20 s).
        /// </summary>
        internal string[] Received(int count) {
            for (int i = 0; i < 200 && Directory.GetFiles(Jobs, "*.prn").Length < count; i++) Thread.Sleep(100);
            return Directory.GetFiles(Jobs, "*.prn").OrderBy(f => f).Select(f => File.ReadAllText(f, Encoding.ASCII)).ToArray();
        }

        public void Dispose() {
            if (!process.HasExited) process.Kill();
            process.WaitForExit();
        }
    }
}
