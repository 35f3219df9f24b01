/*
 * Runs a per-user, single-instance tray helper for printer setup, or applies a printer IPv4
 * address when given one. A launch that finds the per-user mutex already held does not start a
 * second copy. It signals the running instance through named events instead: ".Show" brings up the
 * window and ".Stop" asks it to exit. The first instance creates those events, starts the Bridge
 * and runs HelperContext, which owns the setup window and tray icon and moves event signals onto
 * the UI thread. Exit codes are 0 for success, 1 for an unhandled error, 2 for a refused start and
 * 3 for an exit that could not finish.
 */
using System;
using System.Drawing;
using System.Net;
using System.Net.Sockets;
using System.Security.Principal;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;

namespace GartaLix.PrintHelper
{
    internal static class Program
    {
        [STAThread]
        internal static int Main(string[] args)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            try
            {
                // The address option is handled before any mutex is touched, so it works whether
                // or not an instance is running.
                if (args.Length == 2 && args[0] == "--configure-ip")
                {
                    PrinterEngine.Configure(LiteralIp(args[1]));
                    return 0;
                }

                bool exit = args.Length == 1 && args[0] == "--exit";
                bool background = args.Length == 1 && args[0] == "--background";
                // Any other argument combination is rejected with 2; no arguments means a normal
                // visible start.
                if (args.Length > 0 && !exit && !background) return 2;

                // The user SID and the Local\ prefix give each user in each session its own
                // instance; the mutex and both events derive their names from this prefix.
                string name = @"Local\GartaLix.PrintHelper." +
                    WindowsIdentity.GetCurrent().User.Value;
                bool created;
                // The mutex is requested as initially owned; if created is false, another instance
                // holds it and this thread does not own it.
                using (Mutex mutex = new Mutex(true, name + ".Instance", out created))
                {
                    if (!created)
                    {
                        try
                        {
                            // This throws when the running instance owns the mutex but has not yet
                            // created its events; the catch below handles that window.
                            using (EventWaitHandle signal = EventWaitHandle.OpenExisting(
                                name + (exit ? ".Stop" : ".Show")))
                            {
                                signal.Set();
                            }

                            if (!exit) return 0;

                            try
                            {
                                // An exit request waits until the running instance releases the
                                // mutex in its finally block. It gives up with 3 after 15 seconds,
                                // for example when Quit declines because an operation is busy.
                                if (!mutex.WaitOne(15000)) return 3;
                            }
                            catch (AbandonedMutexException)
                            {
                                // The instance vanished between signal and wait. The
                                // caller still owns this brief transition mutex.
                            }
                            // The mutex is owned here, either from WaitOne or from the abandoned
                            // case, so releasing it is valid.
                            mutex.ReleaseMutex();
                            return 0;
                        }
                        catch (WaitHandleCannotBeOpenedException)
                        {
                            if (exit) return 3;
                            MessageBox.Show(
                                "The helper is starting. Open it again in a moment.",
                                "GartaLix Print Helper");
                            return 2;
                        }
                    }

                    try
                    {
                        // With no running instance there is nothing to stop, so an exit request
                        // succeeds at once.
                        if (exit) return 0;

                        WindowsPrincipal principal = new WindowsPrincipal(
                            WindowsIdentity.GetCurrent());
                        if (principal.IsInRole(WindowsBuiltInRole.Administrator))
                        {
                            MessageBox.Show(
                                "Start the helper normally as the workshop operator. Use its administrator setup button only when Windows needs permission to add a printer.",
                                "GartaLix Print Helper");
                            return 2;
                        }

                        // AutoReset means each Set releases one wait callback and then resets the
                        // event itself.
                        using (EventWaitHandle show = new EventWaitHandle(false,
                            EventResetMode.AutoReset, name + ".Show"))
                        using (EventWaitHandle stop = new EventWaitHandle(false,
                            EventResetMode.AutoReset, name + ".Stop"))
                        using (Bridge bridge = new Bridge(new HelperState()))
                        using (HelperContext context = new HelperContext(
                            bridge, show, stop, background))
                        {
                            bridge.Start();
                            Application.Run(context);
                        }
                        return 0;
                    }
                    finally
                    {
                        // Releasing the mutex here is what lets a waiting exit caller's WaitOne
                        // return.
                        mutex.ReleaseMutex();
                    }
                }
            }
            catch (Exception ex)
            {
                // GetBaseException surfaces the innermost message, such as the text of an
                // ArgumentException from LiteralIp.
                MessageBox.Show(ex.GetBaseException().Message,
                    "GartaLix Print Helper", MessageBoxButtons.OK,
                    MessageBoxIcon.Hand);
                return 1;
            }
        }

        internal static string LiteralIp(string value)
        {
            value = (value ?? "").Trim();
            IPAddress address;
            if (!Regex.IsMatch(value, @"^[0-9]{1,3}(\.[0-9]{1,3}){3}$") ||
                !IPAddress.TryParse(value, out address) ||
                address.AddressFamily != AddressFamily.InterNetwork ||
                value != address.ToString() || IPAddress.IsLoopback(address))
            {
                throw new ArgumentException(
                    "Enter the printer’s IPv4 address as shown on its network screen.");
            }
            byte[] bytes = address.GetAddressBytes();
            if (bytes[0] == 0 || bytes[0] >= 224 || bytes[0] == 255)
            {
                throw new ArgumentException("Enter a unicast printer IPv4 address.");
            }
            return address.ToString();
        }
    }

    internal sealed class HelperContext : ApplicationContext
    {
        private readonly SetupWindow window;
        private readonly NotifyIcon tray;
        private readonly RegisteredWaitHandle showWait;
        private readonly RegisteredWaitHandle stopWait;
        private readonly ContextMenuStrip menu;
        private readonly Bridge bridge;
        private bool quitting;

        internal HelperContext(Bridge bridge, EventWaitHandle show,
            EventWaitHandle stop, bool background)
        {
            this.bridge = bridge;
            window = new SetupWindow(bridge.State);
            // Reading Handle creates the window handle, so BeginInvoke in Post works even when the
            // window has never been shown in background mode.
            IntPtr ignored = window.Handle;
            menu = new ContextMenuStrip();
            menu.Items.Add("Open printer setup", null, delegate { Open(); });
            menu.Items.Add("Exit print helper", null, delegate { Quit(true); });
            tray = new NotifyIcon
            {
                Icon = SystemIcons.Application,
                Text = "GartaLix Print Helper",
                ContextMenuStrip = menu,
                Visible = true
            };
            tray.DoubleClick += delegate { Open(); };
            // A user close only hides the window to the tray; once quitting is set, a real close
            // goes through.
            window.FormClosing += delegate(object sender, FormClosingEventArgs e)
            {
                if (!quitting && e.CloseReason == CloseReason.UserClosing)
                {
                    e.Cancel = true;
                    window.Hide();
                }
            };
            // Wait callbacks run on the thread pool and stay registered for every signal; Post
            // moves the work onto the UI thread.
            showWait = ThreadPool.RegisterWaitForSingleObject(show,
                delegate { Post(new Action(Open)); }, null, Timeout.Infinite, false);
            stopWait = ThreadPool.RegisterWaitForSingleObject(stop,
                delegate { Post(new Action(delegate { Quit(false); })); }, null,
                Timeout.Infinite, false);
            if (!background) Open();
        }

        private void Post(Action action)
        {
            // Signals that arrive after shutdown has begun are dropped, and a BeginInvoke that
            // races with disposal is ignored.
            if (quitting || window.IsDisposed) return;
            try { window.BeginInvoke(action); }
            catch (InvalidOperationException) { }
        }

        private void Open()
        {
            window.Show();
            if (window.WindowState == FormWindowState.Minimized)
                window.WindowState = FormWindowState.Normal;
            window.Activate();
        }

        /// <summary>
        /// Quitting is refused while the window or the bridge is busy. A menu exit explains why,
        /// while a stop signal is ignored silently, leaving the exit caller to time out.
        /// </summary>
        private void Quit(bool interactive)
        {
            if (window.Busy || !bridge.TryStopWhenIdle())
            {
                if (interactive)
                {
                    MessageBox.Show(window,
                        "A printer operation is in progress. Try again when it finishes.",
                        "GartaLix Print Helper");
                }
                return;
            }
            quitting = true;
            // ExitThread ends Application.Run, after which the using blocks in Main dispose this
            // context, the bridge and the events.
            ExitThread();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Setting quitting first makes Post ignore callbacks still in flight, and
                // unregistering the waits before disposing the window stops new ones.
                quitting = true;
                showWait.Unregister(null);
                stopWait.Unregister(null);
                tray.Visible = false;
                tray.Dispose();
                menu.Dispose();
                window.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
