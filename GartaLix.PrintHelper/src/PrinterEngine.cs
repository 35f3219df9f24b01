/*
 * Sets up and drives a network label printer through Windows. Configure finds an installed T3224
 * driver, creates a raw TCP/IP port for the printer's address if none exists, and returns the name
 * of a queue bound to that port, reusing an existing queue where there is one. CheckStatus and
 * Print both call Unlinked first, so a queue name must be passed with the same ip that Configure
 * was given. CheckStatus then turns the queue's WMI state and a TCP probe of port 9100 into one
 * sentence for staff. Test draws a calibration bitmap and hands it to Print, which sends PNG pages
 * as one job through System.Drawing.Printing.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Printing;
using System.IO;
using System.Linq;
using System.Management;
using System.Net.Sockets;

namespace GartaLix.PrintHelper {
    /// <summary>
    /// The Windows side of the helper: the Standard TCP/IP port and the queue (WMI), the printer's
    /// state, the driver's preferences and the label jobs (System.Drawing.Printing).
    /// </summary>
    static class PrinterEngine {
        /// <summary>
        /// Kept as uint because it is stored in the port's PortNumber property; Reachable casts it
        /// to int for the TCP probe.
        /// </summary>
        const uint RawPort = 9100;
        /// <summary>
        /// Matched as a substring of driver names, not as a whole name.
        /// </summary>
        const string Driver = "T3224";
        // The calibration label's 12 dots a millimetre: 50 × 30 mm is 600 × 360 pixels.
        const int Dot = 12;

        internal static string Configure(string ip) {
            try {
                // WMI driver names are comma-separated with the driver's own name first, so only
                // that part is kept; the first one containing T3224 is used.
                string driver = Query("SELECT * FROM Win32_PrinterDriver").Select(d => ((string)d["Name"]).Split(',')[0]).FirstOrDefault(n => n.Contains(Driver));
                if (driver == null) throw new InvalidOperationException("No T3224 printer driver is installed. Install it from “Get the official TE printer driver”, then set up the printer again.");
                // The Standard TCP/IP port: raw printing to port 9100 of the printer's address.
                string port = "IP_" + ip;
                // The port is created only when no port of that name exists; an existing IP_ port
                // keeps whatever host and number it already has.
                if (Query("SELECT * FROM Win32_TCPIPPrinterPort WHERE Name = '" + port + "'").Count == 0) {
                    using (var ports = new ManagementClass(Scope(), new ManagementPath("Win32_TCPIPPrinterPort"), null))
                    using (var created = ports.CreateInstance()) {
                        // Protocol 1 selects raw rather than LPR in Win32_TCPIPPrinterPort, and
                        // SNMP status polling is turned off.
                        created["Name"] = port; created["Protocol"] = 1u; created["HostAddress"] = ip;
                        created["PortNumber"] = RawPort; created["SNMPEnabled"] = false;
                        created.Put();
                    }
                }
                // A queue that already prints to this port with the T3224 driver is kept as it is.
                var linked = Query("SELECT * FROM Win32_Printer WHERE PortName = '" + port + "'").FirstOrDefault(p => ((string)p["DriverName"] ?? "").Contains(Driver));
                // Calling Configure again for the same ip therefore returns the same queue and
                // creates nothing.
                if (linked != null) return (string)linked["Name"];
                string name = "GartaLix-T3224-" + ip;
                using (var printers = new ManagementClass(Scope(), new ManagementPath("Win32_Printer"), null))
                using (var queue = printers.CreateInstance()) {
                    // DeviceID becomes the queue's name, and DriverName is the full name found
                    // above.
                    queue["DeviceID"] = name; queue["DriverName"] = driver; queue["PortName"] = port;
                    queue.Put();
                }
                return name;
            } catch (ManagementException error) when (error.ErrorCode == ManagementStatus.AccessDenied) {
                throw new UnauthorizedAccessException("Windows needs administrator permission to add this printer. Use Set up as administrator….");
            }
        }

        /// <summary>
        /// Checks run in a fixed order and the first match wins: setup, network reachability, the
        /// Windows offline flag, error states, busy, then ready.
        /// </summary>
        internal static string CheckStatus(string ip, string queue) {
            ManagementObject printer;
            string problem = Unlinked(ip, queue, out printer);
            if (problem != null) return problem;
            // A missing property counts as 0. PrinterStatus 7 and DetectedErrorState 9 are the
            // Win32_Printer codes for offline, and PrinterStatus 4 means printing.
            int error = Convert.ToInt32(printer["DetectedErrorState"] ?? 0), status = Convert.ToInt32(printer["PrinterStatus"] ?? 0);
            // The probe comes before the queue flags, so a printer that is both unreachable and
            // set offline is reported as unreachable.
            if (!Reachable(ip)) return "Printer offline: nothing answers at " + ip + " port 9100. Check that the T3224 is on and connected to the network.";
            if (Equals(printer["WorkOffline"], true) || status == 7 || error == 9) return "Printer offline: Windows is using " + queue + " offline. Clear “Use Printer Offline” in its print queue.";
            string attention;
            // Error states that are not listed, such as 2 for no error, fall through to the busy
            // and ready checks.
            if (Attention.TryGetValue(error, out attention)) return "Printer needs attention: " + attention + ".";
            if (status == 4) return "Printer busy: " + queue + " is printing.";
            return "Printer ready: " + queue + " prints to " + ip + ".";
        }

        /// <summary>
        /// Win32_Printer DetectedErrorState values that stop the printer, and what staff should do.
        /// </summary>
        static readonly Dictionary<int, string> Attention = new Dictionary<int, string> {
            { 4, "load labels" }, { 6, "replace the ribbon" }, { 7, "close the print head or door" },
            { 8, "clear the label jam" }, { 10, "the printer asks for service" }, { 11, "empty the output tray" } };

        internal static void OpenPreferences(string queue) {
            // PrintUIEntry /e opens the driver's printing preferences for the queue; the process
            // is not waited for, only its handle is released.
            Process.Start(new ProcessStartInfo("rundll32.exe", "printui.dll,PrintUIEntry /e /n \"" + queue + "\"") { UseShellExecute = false }).Dispose();
        }

        /// <summary>
        /// Builds a 600 × 360 pixel, 50 × 30 mm label with a border, millimetre ticks and a black
        /// bar on the edge that feeds first, then prints it as a single page.
        /// </summary>
        internal static void Test(string ip, string queue, bool swap) {
            using (var label = new Bitmap(50 * Dot, 30 * Dot))
            using (var graphics = Graphics.FromImage(label))
            using (var font = new Font(FontFamily.GenericSansSerif, 28, GraphicsUnit.Pixel))
            using (var png = new MemoryStream()) {
                graphics.Clear(Color.White);
                graphics.DrawRectangle(Pens.Black, 0, 0, label.Width - 1, label.Height - 1);
                // A tick each millimetre along the bottom and the right edge, longer each 5 and 10 mm.
                for (int mm = 1; mm < 50; mm++) graphics.DrawLine(Pens.Black, mm * Dot, label.Height, mm * Dot, label.Height - Tick(mm));
                for (int mm = 1; mm < 30; mm++) graphics.DrawLine(Pens.Black, label.Width, mm * Dot, label.Width - Tick(mm), mm * Dot);
                // The positions are fixed pixels for this bitmap: "50 mm" sits near the bottom
                // middle and "30 mm" near the right middle.
                graphics.DrawString("50 mm", font, Brushes.Black, 250, 270);
                graphics.DrawString("30 mm", font, Brushes.Black, 470, 160);
                // Print turns a swapped page a quarter clockwise, so its left edge feeds first.
                graphics.FillRectangle(Brushes.Black, 0, 0, swap ? Dot : label.Width, swap ? label.Height : Dot);
                graphics.DrawString("Feeds first", font, Brushes.Black, 2 * Dot, 2 * Dot);
                // The label goes to Print as PNG bytes, the same form as any other page.
                label.Save(png, ImageFormat.Png);
                Print(ip, queue, 50, 30, swap, new List<byte[]> { png.ToArray() }, "GartaLix calibration label");
            }
        }

        /// <summary>
        /// Tick length in pixels: 60 at each 10 mm, 36 at the other multiples of 5, and 24
        /// elsewhere; for example, mm 25 gives 36.
        /// </summary>
        static int Tick(int mm) { return (mm % 10 == 0 ? 5 : mm % 5 == 0 ? 3 : 2) * Dot; }

        /// <summary>
        /// Rejects bytes that GDI+ cannot decode as a bitmap, and pictures whose proportions differ
        /// from width:height by more than 2 %; the pixel count itself is not checked.
        /// </summary>
        internal static void ValidatePng(byte[] png, decimal width, decimal height) {
            Size size;
            try {
                using (var stream = new MemoryStream(png))
                using (var image = new Bitmap(stream)) { image.GetPixel(0, 0); size = image.Size; }
            } catch (Exception) {
                throw new ArgumentException("A print page could not be read as a picture.");
            }
            // Rounding millimetres to pixels may change the shape by up to 2 %.
            decimal shape = size.Width * height / (size.Height * width);
            if (shape < 0.98m || shape > 1.02m) throw new ArgumentException("A print page does not have the shape of a " + width + " × " + height + " mm label.");
        }

        /// <summary>
        /// Re-checks the queue link, then prints the pages as one job, each stretched over the
        /// whole label. next carries the page index across PrintPage calls, so pages must not be
        /// empty.
        /// </summary>
        internal static void Print(string ip, string queue, decimal width, decimal height, bool swap, List<byte[]> pages, string documentName) {
            ManagementObject printer;
            string problem = Unlinked(ip, queue, out printer);
            if (problem != null) throw new InvalidOperationException(problem);
            // Paper sizes are in hundredths of an inch. The page's width runs across the head.
            int across = Hundredths(swap ? height : width), along = Hundredths(swap ? width : height), next = 0;
            using (var document = new PrintDocument()) {
                // StandardPrintController prints without the progress dialog that PrintDocument
                // shows by default.
                document.PrintController = new StandardPrintController();
                document.PrinterSettings.PrinterName = queue;
                document.DocumentName = documentName;
                document.DefaultPageSettings.PaperSize = new PaperSize("Label " + width + " × " + height + " mm", across, along);
                document.DefaultPageSettings.Margins = new Margins(0, 0, 0, 0);
                document.PrintPage += (s, e) => {
                    using (var stream = new MemoryStream(pages[next]))
                    using (var image = new Bitmap(stream)) {
                        if (swap) image.RotateFlip(RotateFlipType.Rotate90FlipNone);
                        // Nearest-neighbour keeps the stretched pixels hard-edged instead of
                        // blending them.
                        e.Graphics.InterpolationMode = InterpolationMode.NearestNeighbor;
                        // Printer graphics default to hundredths of an inch, so this rectangle
                        // covers exactly the paper size set above.
                        e.Graphics.DrawImage(image, new Rectangle(0, 0, across, along));
                    }
                    // Returning false after the last page ends the job.
                    e.HasMorePages = ++next < pages.Count;
                };
                document.Print();
            }
        }

        /// <summary>
        /// Millimetres to hundredths of an inch, rounded to the nearest whole number, with decimal
        /// midpoints going to even; for example, 30 mm is 118.11, which gives 118.
        /// </summary>
        static int Hundredths(decimal mm) { return (int)Math.Round(mm * 100 / 25.4m); }

        /// <summary>
        /// The setup-required sentence when the queue is missing or its port no longer points at
        /// ip; null when the queue is linked.
        /// </summary>
        static string Unlinked(string ip, string queue, out ManagementObject printer) {
            // A queue counts as unlinked if it is missing, sits on a port that is not a TCP/IP
            // port, or its port's host differs exactly from ip.
            printer = Query("SELECT * FROM Win32_Printer WHERE Name = '" + queue + "'").FirstOrDefault();
            if (printer == null) return "Printer setup required: the Windows queue " + queue + " is missing. Use Set up printer.";
            var port = Query("SELECT * FROM Win32_TCPIPPrinterPort WHERE Name = '" + printer["PortName"] + "'").FirstOrDefault();
            if (port == null || (string)port["HostAddress"] != ip) return "Printer setup required: " + queue + " no longer prints to " + ip + ". Use Set up printer.";
            return null;
        }

        static bool Reachable(string ip) {
            using (var client = new TcpClient()) {
                // Waits up to 3 s for the connection. A timeout returns false, and a refused or
                // failed connect surfaces from Wait as an AggregateException, which also gives
                // false.
                try { return client.ConnectAsync(ip, (int)RawPort).Wait(3000) && client.Connected; }
                catch (AggregateException) { return false; }
            }
        }

        static ManagementScope Scope() {
            // Adding ports and queues needs the load-driver privilege, which WMI enables on request.
            var scope = new ManagementScope(@"\\.\root\cimv2");
            scope.Options.EnablePrivileges = true;
            return scope;
        }

        /// <summary>
        /// The results are copied into a list so that callers can count and filter them after the
        /// searcher and collection are disposed.
        /// </summary>
        static List<ManagementObject> Query(string wql) {
            using (var searcher = new ManagementObjectSearcher(Scope(), new ObjectQuery(wql)))
            using (var found = searcher.Get())
                return found.Cast<ManagementObject>().ToList();
        }
    }
}
