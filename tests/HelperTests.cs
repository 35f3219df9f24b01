/*
 * Tests the print helper end to end with xUnit. MainTests runs Program.Main on STA threads and
 * reaches it over HTTP on 127.0.0.1. BridgeTests drives the helper that HelperFixture keeps
 * running, using raw requests and presses on its window's buttons. StateTests calls HelperState,
 * Program.LiteralIp and Bridge.CheckPng directly. MainTests and StateTests point XDG_DATA_HOME at
 * a fresh temporary folder for each test instance, so settings, pairings and receipts saved by one
 * test are not read by the next. The Thread.Sleep loops wait for work the helper does on its own
 * threads and give up after a fixed number of tries, so a stalled helper fails an assertion
 * instead of hanging the run.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using GartaLix.PrintHelper;
using Xunit;

namespace GartaLix.Tests {
    /// <summary>
    /// Program.Main itself: its arguments, one instance, a second start and --exit. Run as a user
    /// who is not an administrator (not root), as the helper insists.
    /// </summary>
    [Collection("main")]
    public class MainTests {
        /// <summary>
        /// Harness.Ready runs first, and xUnit builds a new instance for every test, so each Main
        /// call below starts from an empty data folder.
        /// </summary>
        public MainTests() { Harness.Ready(); Environment.SetEnvironmentVariable("XDG_DATA_HOME", Harness.TempDir()); }

        [Fact]
        public void BadArgumentsExitWithoutStarting() {
            // Exit code 2 marks arguments that Main refuses before starting anything: --tray is
            // not accepted, and --configure-ip without an address is incomplete.
            Assert.Equal(2, Program.Main(new[] { "--tray" }));
            Assert.Equal(2, Program.Main(new[] { "--configure-ip" }));
            // With an address, --configure-ip shows a dialog, so Main runs on an STA thread while
            // the test presses OK. The loopback address is refused with a prompt for a real IPv4
            // address, and Main returns 1.
            var configure = Harness.Sta(() => Program.Main(new[] { "--configure-ip", "127.0.0.1" }));
            Assert.Contains("Enter the printer’s IPv4 address", Harness.Press("OK"));
            Assert.Equal(1, configure.Result);
        }

        [Fact]
        public void StartShowsTheWindowAndBridgeUntilExit() {
            // The first instance stays in its message loop, so it runs on its own STA thread, and
            // its result is read only after --exit has stopped it.
            var first = Harness.Sta(() => Program.Main(new string[0]));
            // Polls up to 100 times, 200 ms apart (about 20 seconds), until the bridge answers a
            // health check.
            for (int i = 0; i < 100 && !Answers(); i++) Thread.Sleep(200);
            Assert.Equal(200, Harness.Send("GET", "/v1/health").Status);
            // Single also proves that only one setup window exists. Visible is read through Invoke
            // because the form belongs to the first instance's UI thread.
            SetupWindow window = Application.OpenForms.OfType<SetupWindow>().Single();
            Assert.True((bool)window.Invoke(new Func<bool>(() => window.Visible)));
            // A second start only asks the running instance to show its window.
            Assert.Equal(0, Program.Main(new string[0]));
            // --exit lets first.Result finish with 0. After that nothing listens on the port, so a
            // request fails at the socket instead of returning an HTTP status.
            Assert.Equal(0, Program.Main(new[] { "--exit" }));
            Assert.Equal(0, first.Result);
            Assert.Throws<System.Net.Sockets.SocketException>(() => Harness.Send("GET", "/v1/health"));
        }

        /// <summary>
        /// Counts a refused connection as "not answering yet", so the exception does not break the
        /// polling loop.
        /// </summary>
        static bool Answers() {
            try { return Harness.Send("GET", "/v1/health").Status == 200; } catch (System.Net.Sockets.SocketException) { return false; }
        }
    }

    /// <summary>
    /// Every test here runs against the one helper that HelperFixture shares across the "helper"
    /// collection. Pairings, saved configuration and window state therefore carry over between
    /// these tests and PrinterTests.
    /// </summary>
    [Collection("helper")]
    public class BridgeTests {
        readonly HelperFixture helper;
        public BridgeTests(HelperFixture helper) { this.helper = helper; }

        /// <summary>
        /// Prepended wherever a test writes its own headers, so the only thing that differs is the
        /// header under test.
        /// </summary>
        const string Host = "Host: 127.0.0.1:17643\r\n";

        [Fact]
        public void HealthPreflightAndErrorAnswers() {
            // A plain call from Send's default origin gets 200, a JSON body with status and
            // version, and that origin echoed back in Access-Control-Allow-Origin.
            var health = Harness.Send("GET", "/v1/health");
            Assert.Equal(200, health.Status);
            Assert.Equal("connected", health.Body["status"]);
            Assert.Equal("1.0.1", health.Body["version"]);
            Assert.Contains("Access-Control-Allow-Origin: " + Harness.Site, health.Head);
            // The literal origin "null", which browsers send for pages opened from a file, is
            // accepted too.
            Assert.Equal(200, Harness.Send("GET", "/v1/health", "null").Status);
            // A preflight for POST /v1/print that asks for content-type and authorization gets
            // 204, and the allowed headers come back in canonical case.
            var preflight = Harness.Send("OPTIONS", "/v1/print", headers: Host + "Access-Control-Request-Method: POST\r\nAccess-Control-Request-Headers: content-type, authorization\r\n");
            Assert.Equal(204, preflight.Status);
            Assert.Contains("Access-Control-Allow-Headers: Content-Type, Authorization", preflight.Head);
            // A preflight gets 405 when the route does not take the requested method. It gets 403
            // when it asks for a header outside the two allowed ones.
            Assert.Equal(405, Harness.Send("OPTIONS", "/v1/status", headers: Host + "Access-Control-Request-Method: POST\r\n").Status);
            Assert.Equal(403, Harness.Send("OPTIONS", "/v1/pair", headers: Host + "Access-Control-Request-Method: POST\r\nAccess-Control-Request-Headers: x-debug\r\n").Status);
            Assert.Equal(403, Harness.Send("GET", "/v1/health", headers: "Host: localhost:17643\r\n").Status);
            // An unknown origin gets 403 with no CORS header, so a page at that origin cannot read
            // the answer.
            var foreign = Harness.Send("GET", "/v1/health", "https://other.example");
            Assert.Equal(403, foreign.Status);
            Assert.DoesNotContain("Access-Control-Allow-Origin", foreign.Head);
            // From here on each failure maps to one status: unknown path 404, wrong method 405,
            // missing token 401 ahead of any body check, wrong content type 415, a signed
            // Content-Length 400, a JSON array instead of an object 400, and a header name
            // containing a space 400.
            Assert.Equal(404, Harness.Send("GET", "/v1/jobs").Status);
            Assert.Equal(405, Harness.Send("POST", "/v1/health", json: "{}").Status);
            Assert.Equal(401, Harness.Send("GET", "/v1/status").Status);
            Assert.Equal(401, Harness.Send("POST", "/v1/print", json: "{}").Status);
            Assert.Equal(415, Harness.Send("POST", "/v1/pair", headers: Host + "Content-Type: text/plain\r\n").Status);
            Assert.Equal(400, Harness.Send("POST", "/v1/pair", headers: Host + "Content-Type: application/json\r\nContent-Length: +9\r\n").Status);
            // A 300-letter code pushes the body past the size limit for /v1/pair, so the answer is
            // 413 rather than a pairing error.
            Assert.Equal(413, Harness.Send("POST", "/v1/pair", json: "{\"code\":\"" + new string('A', 300) + "\"}").Status);
            Assert.Equal(400, Harness.Send("POST", "/v1/pair", json: "[\"ABCD-EFGH\"]").Status);
            Assert.Equal(400, Harness.Send("GET", "/v1/health", headers: Host + "Bad Header: 1\r\n").Status);
        }

        [Fact]
        public void PairingCodeFromTheWindowGivesATokenForThatOriginOnly() {
            // Setting Show asks the helper to bring its window up, which Press needs before it can
            // find the button.
            helper.Show.Set();
            Harness.Press("Get pairing code");
            TextBox shown = Harness.Find<TextBox>(helper.Window, t => t.AccessibleName == "Pairing code");
            string code = "";
            // The code appears asynchronously. The box is read up to 50 times, and the increment
            // and the 100 ms sleep run only after each read, so a code that is already shown costs
            // no wait.
            for (int i = 0; i < 50 && code == ""; i++, Thread.Sleep(100)) code = (string)helper.Window.Invoke(new Func<string>(() => shown.Text));
            Assert.Matches("^[A-Z2-9]{4}-[A-Z2-9]{4}$", code);
            // The code is sent in lower case with a space instead of the hyphen and is still
            // accepted. It comes from the default origin, so the token is bound to that origin.
            var paired = Harness.Send("POST", "/v1/pair", json: "{\"code\":\"" + code.ToLowerInvariant().Replace('-', ' ') + "\"}");
            Assert.Equal(200, paired.Status);
            string token = (string)paired.Body["token"];
            Assert.Equal(200, Harness.Send("GET", "/v1/status", token: token).Status);
            // The same token from another origin gets 401. The used code gets 403 on a second try
            // because it has already paired.
            Assert.Equal(401, Harness.Send("GET", "/v1/status", "https://site-two.example", token).Status);
            Assert.Equal(403, Harness.Send("POST", "/v1/pair", json: "{\"code\":\"" + code + "\"}").Status);
            // Forgetting asks for confirmation, and the text Press("Yes") returns shows which
            // dialog it answered. The revocation reaches the bridge asynchronously, hence the poll
            // for 401.
            Harness.Press("Forget paired browsers");
            Assert.Contains("Disconnect every currently paired browser", Harness.Press("Yes"));
            for (int i = 0; i < 50 && Harness.Send("GET", "/v1/status", token: token).Status != 401; i++) Thread.Sleep(100);
            Assert.Equal(401, Harness.Send("GET", "/v1/status", token: token).Status);
        }

        [Fact]
        public void TheWindowOpensFromShowAndTrayAndClosingHidesIt() {
            SetupWindow window = helper.Window;
            Func<bool> visible = () => (bool)window.Invoke(new Func<bool>(() => window.Visible));
            // Closing the window only hides it: it stays undisposed and can be reopened from the
            // tray menu's first item and from the Show event.
            window.Invoke(new Action(window.Close));
            Assert.False(visible());
            Assert.False(window.IsDisposed);
            // The menu is read from the context's private "menu" field, and the assertion pins it
            // to exactly these two items in this order.
            var menu = Harness.Field<ContextMenuStrip>(helper.Context, "menu");
            Assert.Equal(new[] { "Open printer setup", "Exit print helper" }, menu.Items.Cast<ToolStripItem>().Select(i => i.Text));
            window.Invoke(new Action(menu.Items[0].PerformClick));
            Assert.True(visible());
            window.Invoke(new Action(window.Hide));
            helper.Show.Set();
            // Show is handled on another thread, so visibility is polled up to 50 times.
            for (int i = 0; i < 50 && !visible(); i++) Thread.Sleep(100);
            Assert.True(visible());
        }
    }

    /// <summary>
    /// Uses HelperState with no running helper. A second HelperState over the same folder stands
    /// for a restart.
    /// </summary>
    public class StateTests {
        readonly string data = Harness.TempDir();
        public StateTests() { Environment.SetEnvironmentVariable("XDG_DATA_HOME", data); }

        /// <summary>
        /// Returns the caught RequestProblem so the caller can check its Message or Status.
        /// </summary>
        static RequestProblem Refused(Action action) { return Assert.Throws<RequestProblem>(action); }

        [Fact]
        public void SettingsPersistEncryptedAcrossRestarts() {
            var state = new HelperState();
            state.SaveConfiguration(new QueueConfig { Ip = "198.51.100.20", Queue = "GartaLix-T3224-198.51.100.20", AcrossHead = "height" });
            // NewCode(true) makes a code for a downloaded page, which pairs only from the origin
            // "null".
            string token = state.Pair("null", state.NewCode(true)), id = Guid.NewGuid().ToString("D");
            // Reserve returns true for a new job id. After Finish, the same id with the same body
            // returns false, and the restarted state must still remember that.
            Assert.True(state.Reserve(id, "body"));
            state.Finish(id, true, "Submitted to the Windows queue.");
            var restarted = new HelperState();
            Assert.Equal("GartaLix-T3224-198.51.100.20", restarted.Configuration.Queue);
            Assert.Equal("height", restarted.Configuration.AcrossHead);
            Assert.True(restarted.Authorized("null", "Bearer " + token));
            // False here shows that the finished receipt survived the restart, so the job would
            // not be sent a second time.
            Assert.False(restarted.Reserve(id, "body"));
            string file = Path.Combine(data, "GartaLix", "Print Helper", "state", "settings.dat");
            // The queue name contains the IP in plain text, so finding no IP anywhere in
            // settings.dat shows the file is not written in readable form.
            Assert.DoesNotContain("198.51.100.20", File.ReadAllText(file, Encoding.UTF8));
        }

        [Fact]
        public void PairingCodesKeepTheirPageKindExpireAndAllowFiveTries() {
            var state = new HelperState();
            string code = state.NewCode(true);
            // A downloaded-page code refuses the site origin and points to downloaded HTML. That
            // refusal does not use the code up, since the next line pairs with it.
            Assert.Contains("downloaded HTML", Refused(() => state.Pair(Harness.Site, code)).Message);
            string token = state.Pair("null", code);
            // HasCode turns false once the code has paired, and pairing with it again gets 403.
            Assert.False(state.HasCode);
            Assert.Equal(403, Refused(() => state.Pair("null", code)).Status);
            Assert.True(state.Authorized("null", "Bearer " + token));
            Assert.False(state.Authorized(Harness.Site, "Bearer " + token));
            // Any change to the token, even one appended character, fails authorization.
            Assert.False(state.Authorized("null", "Bearer " + token + "x"));
            code = state.NewCode(false);
            // Each of five wrong codes reports a mismatch. After them the correct code is refused
            // as well, with a hint to generate a new one.
            for (int i = 0; i < 5; i++) Assert.Contains("did not match", Refused(() => state.Pair(Harness.Site, "2222-2223")).Message);
            Assert.Contains("Generate a new pairing code", Refused(() => state.Pair(Harness.Site, code)).Message);
            code = state.NewCode(false);
            // Reflection moves the private expiry field one second into the past instead of
            // waiting out the real lifetime.
            typeof(HelperState).GetField("expiry", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).SetValue(state, DateTime.UtcNow.AddSeconds(-1));
            Assert.Contains("Generate a new pairing code", Refused(() => state.Pair(Harness.Site, code)).Message);
            // Revoke also drops the token paired from the first code.
            state.Revoke();
            Assert.False(state.Authorized("null", "Bearer " + token));
        }

        [Fact]
        public void ReceiptsLetAJobIdPrintOnce() {
            var state = new HelperState();
            string id = Guid.NewGuid().ToString("D"), other = Guid.NewGuid().ToString("D");
            // While an id is reserved but not finished, reserving it again is refused as already
            // started.
            Assert.True(state.Reserve(id, "a"));
            Assert.Contains("already started", Refused(() => state.Reserve(id, "a")).Message);
            state.Finish(id, true, "Submitted to the Windows queue.");
            // A finished id with the same body returns false, meaning "already done, do not
            // print". The same id with a different body gets 409.
            Assert.False(state.Reserve(id, "a"));
            Assert.Equal(409, Refused(() => state.Reserve(id, "b")).Status);
            Assert.True(state.Reserve(other, "c"));
            // Reusing a failed job's id is refused with its stored message, which is cut from 2000
            // characters to exactly 1024.
            state.Finish(other, false, new string('x', 2000));
            Assert.Equal(1024, Refused(() => state.Reserve(other, "c")).Message.Length);
        }

        [Fact]
        public void LiteralIpTakesOnlyAUnicastIPv4Literal() {
            // Spaces around the address are trimmed. Host names, three-part addresses, parts with
            // leading zeros, IPv6, loopback and null all get the message pointing to the network
            // screen. Well-formed addresses that are not unicast (0.x, multicast and broadcast)
            // get the unicast message instead.
            Assert.Equal("198.51.100.20", Program.LiteralIp(" 198.51.100.20 "));
            foreach (string bad in new[] { "printer.local", "198.51.100", "198.051.100.20", "::1", "127.0.0.1", null })
                Assert.Contains("network screen", Assert.Throws<ArgumentException>(() => Program.LiteralIp(bad)).Message);
            foreach (string bad in new[] { "0.1.2.3", "224.0.0.1", "255.255.255.255" })
                Assert.Contains("unicast", Assert.Throws<ArgumentException>(() => Program.LiteralIp(bad)).Message);
        }

        [Fact]
        public void CheckPngTakesOnlyWholePlainRgbPngs() {
            byte[] png = Harness.Png(10, 6);
            // CheckPng returns the pixel count: 10 × 6 = 60.
            Assert.Equal(60, Bridge.CheckPng(png));
            // Each broken case changes a clone, so png stays intact for the next case.
            Func<Action<byte[]>, string> broken = change => { byte[] copy = (byte[])png.Clone(); change(copy); return Refused(() => Bridge.CheckPng(copy)).Message; };
            // Byte 1 lies inside the PNG signature. Byte 25 is the IHDR color type, and 3
            // (palette) is refused.
            Assert.Contains("must be a PNG", broken(p => p[1] = (byte)'J'));
            Assert.Contains("8-bit RGB or RGBA", broken(p => p[25] = 3));
            // Both one extra trailing byte and a file missing its last 12 bytes (the IEND chunk)
            // count as incomplete.
            Assert.Contains("incomplete", Refused(() => Bridge.CheckPng(png.Concat(new byte[] { 0 }).ToArray())).Message);
            Assert.Contains("incomplete", Refused(() => Bridge.CheckPng(png.Take(png.Length - 12).ToArray())).Message);
            // A tEXt chunk with one data byte and a zero CRC is inserted at offset 33, right after
            // IHDR (8 signature bytes + 25 IHDR bytes), and is refused with the embedded-data
            // message.
            byte[] text = { 0, 0, 0, 1, (byte)'t', (byte)'E', (byte)'X', (byte)'t', 0, 0, 0, 0, 0 };
            Assert.Contains("embedded PNG data", Refused(() => Bridge.CheckPng(png.Take(33).Concat(text).Concat(png.Skip(33)).ToArray())).Message);
        }
    }
}
