/*
 * Drives PrinterEngine directly and through the bridge against CUPS, using Printer as a disposable
 * printer whose Received method returns the jobs it got. Configure makes or reuses a queue for an
 * address, and CheckStatus reports ready, offline or setup required. Print and Test send
 * PostScript whose %% comments the tests read for page count and media size. The class shares the
 * "helper" collection fixture, so the bridge, window and saved state are the running helper's and
 * carry over between tests.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using GartaLix.PrintHelper;
using Xunit;

namespace GartaLix.Tests {
    /// <summary>
    /// PrinterEngine as SetupWindow and Bridge call it, on CUPS and the printer stand-in. The
    /// stand-in listens on 127.0.0.1, which PrinterEngine takes though the window refuses it.
    /// </summary>
    [Collection("helper")]
    public class PrinterTests {
        const string Ip = "127.0.0.1";
        readonly HelperFixture helper;
        public PrinterTests(HelperFixture helper) { this.helper = helper; }

        static string Page(int width, int height) { return "\"" + Convert.ToBase64String(Harness.Png(width, height)) + "\""; }

        [Fact]
        public void ConfigureLinksOneQueueThatIsReadyUntilThePrinterStops() {
            string queue;
            using (new Printer()) {
                queue = PrinterEngine.Configure(Ip);
                // Configuring the same address twice returns the same queue name, so the queue is
                // reused rather than duplicated.
                Assert.Equal(queue, PrinterEngine.Configure(Ip));
                Assert.StartsWith("Printer ready", PrinterEngine.CheckStatus(Ip, queue));
                // Status needs both the address and the queue to match: another address or an
                // unknown queue reports that setup is required.
                Assert.StartsWith("Printer setup required", PrinterEngine.CheckStatus("127.0.0.2", queue));
                Assert.StartsWith("Printer setup required", PrinterEngine.CheckStatus(Ip, "GartaLix-no-such-queue"));
                Assert.Contains("is missing", Assert.Throws<InvalidOperationException>(() => PrinterEngine.Print(Ip, "GartaLix-no-such-queue", 50, 30, false, new List<byte[]> { Harness.Png(50, 30) }, "x")).Message);
            }
            // After the printer is disposed, the queue still exists but reports offline.
            Assert.StartsWith("Printer offline", PrinterEngine.CheckStatus(Ip, queue));
        }

        [Fact]
        public void ConfigureNamesTheMissingDriverAndRefusedRights() {
            // The T3224 driver stand-in, taken away for a moment.
            string ppd = Directory.GetFiles("/usr/share/ppd", "T3224.ppd", SearchOption.AllDirectories).Single();
            byte[] driver = File.ReadAllBytes(ppd);
            // The driver file is gone only for this one Configure call and is written back in
            // finally.
            File.Delete(ppd);
            try { Assert.Contains("Get the official TE printer driver", Assert.Throws<InvalidOperationException>(() => PrinterEngine.Configure("203.0.113.201")).Message); }
            finally { File.WriteAllBytes(ppd, driver); }
            // CUPS refuses a user who may not add printers, as Windows refuses one who is no administrator.
            Environment.SetEnvironmentVariable("CUPS_USER", "nobody");
            // CUPS_USER is cleared in finally so later Configure calls run as the test user again.
            try { Assert.Contains("Set up as administrator", Assert.Throws<UnauthorizedAccessException>(() => PrinterEngine.Configure("203.0.113.202")).Message); }
            finally { Environment.SetEnvironmentVariable("CUPS_USER", null); }
        }

        [Fact]
        public void TestLabelIsOne50By30mmPage() {
            using (var printer = new Printer()) {
                // Test sends one label, read back as a single page on 50x30mm media.
                PrinterEngine.Test(Ip, PrinterEngine.Configure(Ip), false);
                string job = printer.Received(1).Single();
                Assert.Contains("%%Pages: 1", job);
                Assert.Contains("%%DocumentMedia: 50x30mm", job);
            }
        }

        [Fact]
        public void BridgePrintsTwoPagesAsOneJobOnceAndRefusesAWrongShape() {
            using (var printer = new Printer()) {
                // Configuration is saved and pairing done through the shared state directly,
                // without the window; the bridge then reports ready.
                helper.State.SaveConfiguration(new QueueConfig { Ip = Ip, Queue = PrinterEngine.Configure(Ip), AcrossHead = "auto" });
                string token = helper.State.Pair(Harness.Site, helper.State.NewCode(false));
                Assert.Equal("ready", Harness.Send("GET", "/v1/status", token: token).Body["state"]);
                // job is an unfinished JSON prefix that carries one job id, so every request built
                // from it reuses that id.
                string job = "{\"jobId\":\"" + Guid.NewGuid() + "\",\"widthMm\":50,\"heightMm\":30,\"stockMm\":30,\"pages\":[", page = Page(500, 300);
                string twoPages = job + page + "," + page + "]}";
                var answer = Harness.Send("POST", "/v1/print", token: token, json: twoPages);
                Assert.Equal("queued", answer.Body["state"]);
                string received = printer.Received(1).Single();
                Assert.Contains("%%Pages: 2", received);
                // The 30 mm height runs across the head of a 30 mm sleeve, so the page is turned.
                Assert.Contains("%%DocumentMedia: 30x50mm", received);
                // Sending the same body again answers queued without printing again. The same id
                // with one page instead of two gets 409.
                Assert.Equal("queued", Harness.Send("POST", "/v1/print", token: token, json: twoPages).Body["state"]);
                Assert.Equal(409, Harness.Send("POST", "/v1/print", token: token, json: job + page + "]}").Status);
                // After the wait, still only one job has reached the printer.
                Thread.Sleep(2000);
                Assert.Single(printer.Received(1));
                // The 500 × 300 page fits 50 × 30 mm at 10 px per mm, but a 300 × 300 page does
                // not match that shape, so it is refused with 400 and an error about the shape.
                var square = Harness.Send("POST", "/v1/print", token: token, json: "{\"jobId\":\"" + Guid.NewGuid() + "\",\"widthMm\":50,\"heightMm\":30,\"stockMm\":30,\"pages\":[" + Page(300, 300) + "]}");
                Assert.Equal(400, square.Status);
                Assert.Contains("shape", (string)square.Body["error"]);
                Thread.Sleep(3100);
            }
            // Pairs again with a fresh code and asks for status once the printer is gone, which
            // reads offline.
            Assert.Equal("offline", Harness.Send("GET", "/v1/status", token: helper.State.Pair(Harness.Site, helper.State.NewCode(false))).Body["state"]);
        }

        [Fact]
        public void SetUpAsAdministratorLinksTheQueueThroughAnElevatedCopy() {
            helper.Show.Set();
            TextBox ip = Harness.Find<TextBox>(helper.Window, t => !t.ReadOnly);
            // The printer stand-in that the test command starts in a network namespace of its own.
            helper.Window.Invoke(new Action(() => ip.Text = "198.51.100.20"));
            // The elevated copy works in another process, so the status label is polled up to 300
            // times, 100 ms apart (about 30 seconds), until its text starts with "Printer".
            Harness.Press("Set up as administrator…");
            Label feedback = Harness.Find<Label>(helper.Window, l => l.AccessibleName == "Printer setup status");
            string said = "";
            for (int i = 0; i < 300 && !said.StartsWith("Printer"); i++, Thread.Sleep(100)) said = (string)helper.Window.Invoke(new Func<string>(() => feedback.Text));
            Assert.StartsWith("Printer ready", said);
            // The queue created by the elevated run is saved into the shared state under a name
            // that carries the address.
            Assert.Equal("GartaLix-T3224-198.51.100.20", helper.State.Configuration.Queue);
        }

        [Fact]
        public void DriverPreferencesOpenForTheQueue() {
            string cache = Harness.TempDir();
            Environment.SetEnvironmentVariable("XDG_CACHE_HOME", cache);
            // A temporary cache folder and the stub directory at the front of PATH make
            // OpenPreferences start the stub, whose log must name the queue.
            Environment.SetEnvironmentVariable("PATH", Path.Combine(Harness.Output, "stubs") + ":" + Environment.GetEnvironmentVariable("PATH"));
            PrinterEngine.OpenPreferences(PrinterEngine.Configure(Ip));
            string log = Path.Combine(cache, "gartalix-stubs", "printui.log");
            // The stub runs in its own process, so the test polls for its log.
            for (int i = 0; i < 50 && !File.Exists(log); i++) Thread.Sleep(100);
            Assert.Contains("GartaLix-T3224-127.0.0.1", File.ReadAllText(log));
        }
    }
}
