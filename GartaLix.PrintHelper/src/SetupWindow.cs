/*
 * Builds the setup window that links a label printer queue by network address, sets how artwork is
 * oriented across the print head, and issues or revokes browser pairing codes through the shared
 * HelperState. Printer buttons go through Work, which copies the address and axis choice on the UI
 * thread, disables the printer controls and hands the action to RunWork on a pool thread. The
 * action's returned string, or the innermost exception message, is shown in the feedback label.
 * While Busy is set, further printer clicks do nothing, so only one printer action runs at a time.
 * A one-second timer clears a shown pairing code once it expires or the state reports none.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace GartaLix.PrintHelper {
    sealed class SetupWindow : Form {
        readonly HelperState settings;
        readonly TextBox ip = new TextBox();
        readonly Label queue = new Label();
        readonly ComboBox acrossHead = new ComboBox();
        readonly ComboBox pairingScope = new ComboBox();
        readonly TextBox pairingCode = new TextBox();
        readonly Label feedback = new Label();
        readonly PictureBox wordmark = new PictureBox();
        readonly FlowLayoutPanel printerActions = new FlowLayoutPanel();
        readonly Timer timer = new Timer();
        /// <summary>
        /// UTC moment three minutes after the last code was issued; the timer compares it with
        /// UtcNow.
        /// </summary>
        DateTime codeExpiry;
        /// <summary>
        /// Set in Work and cleared in RunWork's finally block, so it stays true for the whole run,
        /// including a failed one.
        /// </summary>
        internal bool Busy { get; private set; }
        /// <summary>
        /// Snapshots taken on the UI thread in Work, so Configure can read them from the worker
        /// thread without touching controls.
        /// </summary>
        string pendingIp, pendingAxis;

        internal SetupWindow(HelperState settings) {
            this.settings = settings;
            Text = "GartaLix Print Helper";
            StartPosition = FormStartPosition.CenterScreen;
            AutoScaleMode = AutoScaleMode.Dpi;
            Font = new Font("Segoe UI", 9);
            BackColor = Color.White;
            ClientSize = new Size(570, 620);
            MinimumSize = new Size(490, 450);

            var panel = new TableLayoutPanel { Dock = DockStyle.Fill, AutoScroll = true, AutoSize = false, ColumnCount = 1, Padding = new Padding(16) };
            panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            Controls.Add(panel);
            int row = 0;
            // When the resource is missing the stream is null and the window is built without the
            // picture.
            using (var brandStream = Assembly.GetExecutingAssembly().GetManifestResourceStream("wordmark.png"))
            if (brandStream != null) using (var source = Image.FromStream(brandStream)) {
                // Clone away from the encoder's image stream before the resource disposes.
                wordmark.Image = new Bitmap(source);
                wordmark.Size = new Size(127, 36);
                wordmark.SizeMode = PictureBoxSizeMode.Zoom;
                wordmark.AccessibleName = "GartaLix";
                Add(panel, ref row, wordmark);
            }
            Add(panel, ref row, Heading("T3224 printer"));
            Add(panel, ref row, Caption("Enter the network address shown on the printer."));
            var ipRow = Row();
            ipRow.Controls.Add(Caption("Printer IP"));
            ip.Width = 160;
            ipRow.Controls.Add(ip);
            Add(panel, ref row, ipRow);
            var config = settings.Configuration;
            ip.Text = config.Ip ?? "";
            var axisRow = Row();
            axisRow.Controls.Add(Caption("Across the print head"));
            acrossHead.DropDownStyle = ComboBoxStyle.DropDownList;
            acrossHead.Width = 230;
            acrossHead.Items.AddRange(new object[] { "Auto by sleeve width", "Artwork width", "Artwork height" });
            // Maps the saved axis string to a list index: "width" gives 1, "height" gives 2, and
            // anything else, null included, gives 0, the automatic choice; Work maps the index
            // back to "width", "height" or "auto".
            acrossHead.SelectedIndex = config.AcrossHead == "width" ? 1 : config.AcrossHead == "height" ? 2 : 0;
            axisRow.Controls.Add(acrossHead);
            Add(panel, ref row, axisRow);
            printerActions.Dock = DockStyle.Fill;
            printerActions.AutoSize = true;
            printerActions.WrapContents = true;
            // Each lambda is handed over as an Action; any failure of the printer work itself is
            // caught inside RunWork and shown as feedback.
            printerActions.Controls.Add(Button("Set up printer", async () => {
                await Work(() => Configure(false));
            }));
            printerActions.Controls.Add(Button("Set up as administrator…", async () => {
                await Work(() => Configure(true));
            }));
            printerActions.Controls.Add(Button("Driver preferences…", async () => {
                // CurrentQueue throws when no queue is saved, so that message reaches the feedback
                // label instead of the driver being opened.
                await Work(() => { PrinterEngine.OpenPreferences(CurrentQueue().Queue); return "Driver preferences opened."; });
            }));
            printerActions.Controls.Add(Button("Check connection", async () => {
                await Work(() => { var q = CurrentQueue(); return PrinterEngine.CheckStatus(q.Ip, q.Queue); });
            }));
            printerActions.Controls.Add(Button("Print 50 × 30 mm test", async () => {
                // The question is asked before Work, so cancelling returns without setting Busy or
                // disabling anything.
                if (MessageBox.Show(this, "Load 30 mm sleeve for a 50 × 30 mm calibration label. Print one label now?",
                        Text, MessageBoxButtons.OKCancel, MessageBoxIcon.Question) != DialogResult.OK) return;
                await Work(() => {
                    var q = CurrentQueue();
                    PrinterEngine.Test(q.Ip, q.Queue, q.SwapFor(50, 30, 30));
                    return "Calibration label submitted. Measure both axes and check which edge feeds first.";
                });
            }));
            Add(panel, ref row, printerActions);
            queue.AutoSize = true; queue.MaximumSize = new Size(510, 0); Add(panel, ref row, queue);
            ShowQueue();
            var link = new LinkLabel { AutoSize = true, Text = "Get the official TE printer driver" };
            // A failure to launch the link shows its message in the feedback label instead of
            // leaving the handler.
            link.LinkClicked += (s, e) => {
                try { Process.Start(new ProcessStartInfo("https://www.te.com/en/products/identification-labeling/printers-software-and-accessories/printing-software/wintotal.html") { UseShellExecute = true }); } catch (Exception error) { feedback.Text = error.GetBaseException().Message; }
            };
            Add(panel, ref row, link);
            Add(panel, ref row, Caption("Known T3224 setup in Driver preferences → Accessories Options: leave “Cut before print job” on under Cutter and off under Perforator. Page size is set for each job."));

            Add(panel, ref row, Heading("Pair the label printer"));
            Add(panel, ref row, Caption("Choose where you opened the printer. Enter the code only in your GartaLix label printer on this PC."));
            var pair = Row();
            pairingScope.DropDownStyle = ComboBoxStyle.DropDownList;
            pairingScope.Width = 178;
            pairingScope.Items.AddRange(new object[] { "Workshop website", "Downloaded HTML" });
            pairingScope.SelectedIndex = 0;
            pair.Controls.Add(pairingScope);
            pair.Controls.Add(Button("Get pairing code", () => {
                // Index 1 is the "Downloaded HTML" choice; its flag is passed to NewCode.
                pairingCode.Text = settings.NewCode(pairingScope.SelectedIndex == 1);
                codeExpiry = DateTime.UtcNow.AddMinutes(3); feedback.Text = "Pairing code expires in three minutes and can be used once.";
            }));
            pairingCode.ReadOnly = true; pairingCode.Width = 110;
            pairingCode.AccessibleName = "Pairing code";
            pair.Controls.Add(pairingCode);
            Add(panel, ref row, pair);
            Add(panel, ref row, Button("Forget paired browsers", () => {
                if (MessageBox.Show(this, "Disconnect every currently paired browser and downloaded printer on this PC?", Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
                // Clearing the box now gives immediate feedback; the timer would also clear it
                // once HasCode turns false.
                settings.Revoke(); pairingCode.Clear(); feedback.Text = "All browser pairings removed.";
            }));
            feedback.AutoSize = true; feedback.MaximumSize = new Size(510, 0);
            feedback.ForeColor = Color.FromArgb(97, 21, 36);
            feedback.AccessibleName = "Printer setup status";
            Add(panel, ref row, feedback);
            Add(panel, ref row, Caption("Closing this window keeps printing available from the notification area."));
            // Every second, the code box is emptied once three minutes have passed since issue or
            // HasCode is false, for example after Revoke.
            timer.Interval = 1000; timer.Tick += (s, e) => {
                if (pairingCode.TextLength > 0 && (DateTime.UtcNow >= codeExpiry || !settings.HasCode)) pairingCode.Clear();
            };
            timer.Start();
        }

        /// <summary>
        /// Called again after every Work run, so the label shows what Configure last saved; a null
        /// or empty queue name shows the placeholder.
        /// </summary>
        void ShowQueue() {
            var c = settings.Configuration;
            queue.Text = string.IsNullOrEmpty(c.Queue) ? "No printer set up yet." : "Linked queue: " + c.Queue + " (" + c.Ip + ")";
        }

        /// <summary>
        /// Guard for the buttons that need a linked queue; the thrown message is the one the user
        /// sees.
        /// </summary>
        QueueConfig CurrentQueue() {
            var c = settings.Configuration;
            if (string.IsNullOrEmpty(c.Queue)) throw new InvalidOperationException("Use Set up printer to link a T3224 first.");
            return c;
        }

        /// <summary>
        /// The snapshot and the disabling happen here, before RunWork starts the action on another
        /// thread; a second click while busy gets an already completed task and nothing runs.
        /// </summary>
        Task Work(Func<string> action) {
            if (Busy) return Task.CompletedTask;
            Busy = true; printerActions.Enabled = false; acrossHead.Enabled = false; ip.Enabled = false;
            pendingIp = ip.Text;
            pendingAxis = acrossHead.SelectedIndex == 1 ? "width" : acrossHead.SelectedIndex == 2 ? "height" : "auto";
            feedback.Text = "Contacting Windows and the printer…";
            return RunWork(action);
        }

        /// <summary>
        /// GetBaseException reports the innermost cause; the finally block re-enables the controls
        /// and refreshes the queue label whether the action succeeded or threw.
        /// </summary>
        async Task RunWork(Func<string> action) {
            try { feedback.Text = await Task.Run(action); }
            catch (Exception error) { feedback.Text = error.GetBaseException().Message; }
            finally { Busy = false; printerActions.Enabled = true; acrossHead.Enabled = true; ip.Enabled = true; ShowQueue(); }
        }

        /// <summary>
        /// Runs on a pool thread. With elevate set, the same executable is started through the
        /// "runas" verb with --configure-ip and the address, and this thread blocks until it exits;
        /// a nonzero exit code stops here before the local Configure. If the elevation prompt is
        /// refused, Process.Start throws and RunWork shows that message. The new queue name is
        /// saved with the address and axis taken in Work, and the status check's text becomes the
        /// feedback.
        /// </summary>
        string Configure(bool elevate) {
            // The address comes from the snapshot, not from the text box, because controls are not
            // touched off the UI thread.
            string addr = Program.LiteralIp(pendingIp);
            if (elevate) {
                var p = new ProcessStartInfo(Application.ExecutablePath, "--configure-ip " + addr) { UseShellExecute = true, Verb = "runas" };
                using (var child = Process.Start(p)) {
                    child.WaitForExit();
                    if (child.ExitCode != 0) throw new InvalidOperationException("Administrator setup did not finish. Check the driver and network address.");
                }
            }
            string name = PrinterEngine.Configure(addr);
            settings.SaveConfiguration(new QueueConfig { Ip = addr, Queue = name, AcrossHead = pendingAxis });
            return PrinterEngine.CheckStatus(addr, name);
        }

        /// <summary>
        /// Every control gets its own auto-sized row in the single column; the ref counter lets the
        /// constructor keep a running row index across calls.
        /// </summary>
        static void Add(TableLayoutPanel panel, ref int row, Control c) {
            c.Margin = new Padding(1, 3, 1, 4);
            panel.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            panel.Controls.Add(c, 0, row++);
        }
        static FlowLayoutPanel Row() {
            return new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill, WrapContents = true };
        }
        static Label Caption(string text) { return new Label { AutoSize = true, MaximumSize = new Size(510, 0), Text = text }; }
        static Label Heading(string text) { return new Label { AutoSize = true, Font = new Font("Segoe UI", 12, FontStyle.Bold), Text = text }; }
        /// <summary>
        /// Exceptions thrown while the action runs on the click are shown in a message box rather
        /// than escaping the event handler.
        /// </summary>
        static Button Button(string text, Action action) {
            var button = new Button { AutoSize = true, Text = text, FlatStyle = FlatStyle.System };
            button.Click += (s, e) => {
                try { action(); } catch (Exception error) { MessageBox.Show(error.GetBaseException().Message, "GartaLix Print Helper"); }
            };
            return button;
        }
        protected override void Dispose(bool disposing) {
            // The wordmark holds a bitmap copied in the constructor, so the form disposes it here
            // together with the timer.
            if (disposing) { timer.Dispose(); if (wordmark.Image != null) wordmark.Image.Dispose(); }
            base.Dispose(disposing);
        }
    }
}
