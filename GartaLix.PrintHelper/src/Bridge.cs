/*
 * Runs a loopback-only HTTP endpoint that lets allow-listed browser pages pair with this Windows
 * helper and send batches of PNG label pages to a configured print queue. Bridge accepts
 * connections, parses each request by hand, applies origin, host, CORS and bearer-token checks,
 * then routes to health, status, pairing or printing. HelperState holds the printer configuration,
 * paired-token digests and job receipts under one lock, and writes them to a user-encrypted file
 * after each change. A print request is validated completely, reserved as a receipt by job ID and
 * body hash, handed to PrinterEngine, and then marked queued or uncertain.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace GartaLix.PrintHelper {
  /// <summary>
  /// Carries the HTTP status that Serve sends with this message as a JSON error body.
  /// </summary>
  internal sealed class RequestProblem : Exception {
    internal readonly int Status;
    internal RequestProblem(int status, string message) : base(message) { Status = status; }
  }

  /// <summary>
  /// Printer target plus the rule for which label dimension runs across the print head: "width",
  /// "height", or "auto" to decide per job.
  /// </summary>
  internal sealed class QueueConfig {
    public string Ip { get; set; }
    public string Queue { get; set; }
    public string AcrossHead { get; set; } = "auto";
    internal QueueConfig Copy() { return (QueueConfig)MemberwiseClone(); }
    /// <summary>
    /// Returns true when the page must be rotated. In auto mode the dimension closest to the loaded
    /// stock goes across the head; for example width 50, height 100 and stock 100 give |100-100| =
    /// 0 &lt; |50-100| = 50, so it swaps. Square labels never swap.
    /// </summary>
    internal bool SwapFor(decimal width, decimal height, decimal? stock) {
      if (AcrossHead == "width") return false;
      if (AcrossHead == "height") return true;
      if (width == height) return false;
      // Auto mode cannot choose between two different dimensions without a stock width, so the job
      // is refused rather than guessed.
      if (!stock.HasValue) throw new RequestProblem(422, "Choose the loaded sleeve width for this label, or select an explicit across-head dimension in Windows printer setup.");
      return Math.Abs(height - stock.Value) < Math.Abs(width - stock.Value);
    }
  }

  /// <summary>
  /// One print attempt's record: Hash is the request-body digest, State is "submitting", "queued"
  /// or "uncertain", Created is UTC ticks used for seven-day pruning.
  /// </summary>
  internal sealed class Receipt {
    public string Hash { get; set; }
    public string State { get; set; }
    public string Message { get; set; }
    public long Created { get; set; }
  }

  /// <summary>
  /// Root object that is serialised to JSON and encrypted as the settings file. Tokens maps a
  /// token's SHA-256 digest to the origin it was issued for.
  /// </summary>
  internal sealed class StoredState {
    public QueueConfig Printer { get; set; } = new QueueConfig();
    public Dictionary<string, string> Tokens { get; set; } = new Dictionary<string, string>();
    public Dictionary<string, Receipt> Jobs { get; set; } = new Dictionary<string, Receipt>();
  }

  /// <summary>
  /// All members that touch state, code, tries or expiry take gate, so pairing, configuration and
  /// job receipts change atomically with their persistence.
  /// </summary>
  internal sealed class HelperState {
    /// <summary>
    /// The pairing code is held only in memory, so restarting the helper discards any pending code.
    /// </summary>
    readonly string directory, path; StoredState state; string code; bool filePairing; int tries; DateTime expiry;
    readonly object gate = new object();
    internal HelperState() {
      directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GartaLix", "Print Helper", "state");
      path = Path.Combine(directory, "settings.dat"); Directory.CreateDirectory(directory);
      if (!File.Exists(path)) { state = new StoredState(); return; }
      // The file is DPAPI-protected for the current Windows user, so another account cannot read
      // it; a missing or null section makes startup fail instead of running with half a state.
      byte[] decrypted = ProtectedData.Unprotect(File.ReadAllBytes(path), null, DataProtectionScope.CurrentUser);
      state = new JavaScriptSerializer { MaxJsonLength = 16000000 }.Deserialize<StoredState>(Encoding.UTF8.GetString(decrypted));
      if (state == null || state.Printer == null || state.Jobs == null || state.Tokens == null)
        throw new IOException("The printer helper settings could not be read.");
    }
    /// <summary>
    /// Writes a new encrypted file beside the old one, flushes it to disk, then swaps it in, so a
    /// crash leaves either the old or the new file rather than a partial one. Callers undo their
    /// in-memory change if this throws.
    /// </summary>
    void Persist() {
      byte[] plain = Encoding.UTF8.GetBytes(new JavaScriptSerializer { MaxJsonLength = 16000000 }.Serialize(state));
      byte[] encrypted = ProtectedData.Protect(plain, null, DataProtectionScope.CurrentUser);
      string temporary = Path.Combine(directory, Guid.NewGuid().ToString("N") + ".tmp");
      try {
        using (var file = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None)) {
          file.Write(encrypted, 0, encrypted.Length); file.Flush(true);
        }
        // File.Replace needs an existing target, so the first save uses Move; the finally removes
        // the temporary file if either step failed.
        if (File.Exists(path)) File.Replace(temporary, path, null); else File.Move(temporary, path);
      } finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }
    internal QueueConfig Configuration { get { lock (gate) return state.Printer.Copy(); } }
    /// <summary>
    /// A code stays usable for three minutes and five attempts, whichever ends first.
    /// </summary>
    internal bool HasCode { get { lock (gate) return code != null && tries < 5 && DateTime.UtcNow < expiry; } }
    internal void SaveConfiguration(QueueConfig config) {
      lock (gate) {
        var old = state.Printer; state.Printer = config.Copy();
        // Restores the previous configuration so memory never claims a setting that was not saved.
        try { Persist(); } catch { state.Printer = old; throw; }
      }
    }
    /// <summary>
    /// Issues a fresh eight-character code and resets attempts; forFile records whether it is meant
    /// for a page opened from a local file (origin "null") or for a website.
    /// </summary>
    internal string NewCode(bool forFile) {
      lock (gate) {
        byte[] raw = RandomBytes(8); const string alphabet = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";
        // The alphabet has 32 characters, so each random byte modulo 32 maps evenly onto it; it
        // leaves out I, O, 0 and 1.
        code = new string(raw.Select(b => alphabet[b % alphabet.Length]).ToArray());
        expiry = DateTime.UtcNow.AddMinutes(3); tries = 0; filePairing = forFile;
        return code.Substring(0, 4) + "-" + code.Substring(4);
      }
    }
    /// <summary>
    /// Checks the code and, on success, returns a new bearer token bound to the caller's origin.
    /// Only the token's digest is stored, so the raw token exists only in this response.
    /// </summary>
    internal string Pair(string origin, string input) {
      lock (gate) {
        if (code == null || DateTime.UtcNow >= expiry || tries >= 5) throw new RequestProblem(403, "Generate a new pairing code in the Windows helper.");
        // A code made for the file option cannot pair a website origin, and the other way round.
        if ((origin == "null") != filePairing) throw new RequestProblem(403, "Select the matching website or downloaded HTML option in the Windows helper.");
        // The attempt is counted before comparison, so five wrong guesses exhaust the code. Input
        // such as "abcd efgh" or "ABCD-EFGH" normalises to "ABCDEFGH".
        tries++; string supplied = input.Replace("-", "").Replace(" ", "").ToUpperInvariant();
        if (!string.Equals(code, supplied, StringComparison.Ordinal)) throw new RequestProblem(403, "Pairing code did not match. Check the code in the Windows helper.");
        // The code is spent once it matches, even if the token limit or saving fails below.
        code = null;
        // Caps paired browsers at 128; Revoke clears them all.
        if (state.Tokens.Count >= 128) throw new RequestProblem(409, "Remove paired browsers in the Windows helper, then pair again.");
        // 32 random bytes become 44 Base64 characters with one trailing '='; trimming gives 43
        // URL-safe characters, which Authorized relies on.
        string token = Convert.ToBase64String(RandomBytes(32)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        string digest = Digest(Encoding.ASCII.GetBytes(token));
        state.Tokens.Add(digest, origin);
        try { Persist(); } catch { state.Tokens.Remove(digest); throw; }
        return token;
      }
    }
    /// <summary>
    /// Removes every paired token and any pending code, restoring the old tokens if the save fails.
    /// </summary>
    internal void Revoke() { lock (gate) { var old = state.Tokens; code = null; state.Tokens = new Dictionary<string, string>(); try { Persist(); } catch { state.Tokens = old; throw; } } }
    /// <summary>
    /// Accepts only an exact "Bearer &lt;token&gt;" header whose digest is stored for this same
    /// origin.
    /// </summary>
    internal bool Authorized(string origin, string header) {
      // "Bearer " is 7 characters plus the 43-character token, giving the required length of 50.
      if (header == null || header.Length != 50 || !header.StartsWith("Bearer ", StringComparison.Ordinal)) return false;
      string digest = Digest(Encoding.ASCII.GetBytes(header.Substring(7)));
      lock (gate) { string bound; return state.Tokens.TryGetValue(digest, out bound) && string.Equals(origin, bound, StringComparison.Ordinal); }
    }
    internal static byte[] RandomBytes(int length) { var result = new byte[length]; using (var random = RandomNumberGenerator.Create()) random.GetBytes(result); return result; }
    internal static string Digest(byte[] data) { using (var sha = SHA256.Create()) return Convert.ToBase64String(sha.ComputeHash(data)); }
    /// <summary>
    /// Returns true when the caller should submit now, false when an identical job was already
    /// queued, and throws when the ID is in use by a different body or an unfinished or failed
    /// attempt.
    /// </summary>
    internal bool Reserve(string id, string hash) {
      lock (gate) {
        long cutoff = DateTime.UtcNow.AddDays(-7).Ticks;
        // Receipts older than seven days are dropped first, so a job ID can be reused after that.
        foreach (string key in state.Jobs.Where(x => x.Value.Created < cutoff).Select(x => x.Key).ToList()) state.Jobs.Remove(key);
        Receipt existing;
        // A retry with the same ID and body after success is answered as queued again without
        // printing a second time.
        if (state.Jobs.TryGetValue(id, out existing)) {
          if (existing.Hash != hash) throw new RequestProblem(409, "This job ID already identifies a different print request.");
          if (existing.State == "queued") return false;
          throw new RequestProblem(409, existing.Message);
        }
        // Bounds the receipt store at 6000 entries within the seven-day window.
        if (state.Jobs.Count >= 6000) throw new RequestProblem(429, "The helper's seven-day receipt store is full.");
        // The receipt is saved as "submitting" before printing starts, so if the helper stops
        // mid-submission a retry is refused with this message instead of printing twice.
        state.Jobs[id] = new Receipt { Hash = hash, State = "submitting", Created = DateTime.UtcNow.Ticks,
          Message = "A submission with this ID has already started. Check the Windows print queue and printer before starting a new job." };
        try { Persist(); } catch { state.Jobs.Remove(id); throw; }
        return true;
      }
    }
    /// <summary>
    /// Records the outcome of a reserved job, keeping at most 1024 characters of the message; the
    /// ID must already exist from Reserve.
    /// </summary>
    internal void Finish(string id, bool success, string message) { lock (gate) { state.Jobs[id].State = success ? "queued" : "uncertain"; state.Jobs[id].Message = message.Length > 1024 ? message.Substring(0, 1024) : message; Persist(); } }
  }

  internal sealed class Bridge : IDisposable {
    internal const int Port = 17643; internal const int MaxJson = 32 * 1024 * 1024;
    readonly HelperState settings;
    readonly TcpListener listener = new TcpListener(IPAddress.Loopback, Port);
    /// <summary>
    /// clients caps simultaneous connections at 8; submissions allows one print submission at a
    /// time and is only ever tried without waiting.
    /// </summary>
    readonly SemaphoreSlim clients = new SemaphoreSlim(8), submissions = new SemaphoreSlim(1);
    readonly object statusGate = new object();
    string statusText, statusKey; DateTime statusTime; volatile bool closing;
    internal Bridge(HelperState settings) { this.settings = settings; }
    internal HelperState State { get { return settings; } }
    /// <summary>
    /// Stops only when no print is being submitted. On success the submission slot is kept, so any
    /// later print request gets 429 rather than starting.
    /// </summary>
    internal bool TryStopWhenIdle() {
      if (closing) return true;
      if (!submissions.Wait(0)) return false;
      closing = true; listener.Stop(); return true;
    }
    /// <summary>
    /// ExclusiveAddressUse prevents another process from binding the same port alongside this one;
    /// the accept loop runs on a background task.
    /// </summary>
    internal void Start() { listener.Server.ExclusiveAddressUse = true; listener.Start(8); Task.Run(() => Accept()); }
    public void Dispose() { closing = true; listener.Stop(); }
    /// <summary>
    /// A SocketException is ignored unless shutdown began; stopping the listener ends the loop
    /// through either exception.
    /// </summary>
    void Accept() {
      while (!closing) {
        TcpClient client;
        try { client = listener.AcceptTcpClient(); }
        catch (SocketException) { if (closing) break; continue; }
        catch (ObjectDisposedException) { break; }
        // Beyond 8 active connections a new client is closed at once instead of waiting; the slot
        // is released when its Serve task ends.
        if (!clients.Wait(0)) { client.Close(); continue; }
        Task.Run(() => { try { using (client) Serve(client); } finally { clients.Release(); } });
      }
    }
    /// <summary>
    /// Only these origins may call the helper; "null" is what browsers send for pages opened from a
    /// local file.
    /// </summary>
    static bool Allowed(string origin) { return origin == "https://site-one.example" || origin == "https://www.site-one.example" || origin == "https://site-two.example" || origin == "null"; }
    /// <summary>
    /// Reads one CRLF-terminated line of printable ASCII, charging each byte against the shared
    /// remaining budget. A bare CR, control byte, non-ASCII byte, end of stream or spent budget
    /// makes the request invalid.
    /// </summary>
    static string Line(BufferedStream stream, ref int remaining) {
      var result = new StringBuilder(); int b;
      // Stops at 1 rather than 0 so there is always budget left for the '\n' after a '\r'.
      while (remaining-- > 1) {
        b = stream.ReadByte();
        if (b == '\r') { remaining--; if (stream.ReadByte() != '\n') break; return result.ToString(); }
        if (b < 32 || b > 126) break; result.Append((char)b);
      }
      throw new RequestProblem(400, "Invalid HTTP request.");
    }
    static string Value(Dictionary<string, string> headers, string name) { string value; return headers.TryGetValue(name, out value) ? value : null; }
    static bool ValidHeaderName(string s) { return s.Length > 0 && s.All(c => c >= '0' && c <= '9' || c >= 'A' && c <= 'Z' || c >= 'a' && c <= 'z' || c == '-'); }
    static bool ValidPath(string p) { return p == "/v1/health" || p == "/v1/status" || p == "/v1/pair" || p == "/v1/print"; }
    /// <summary>
    /// Handles one request per connection and always answers with JSON, mapping RequestProblem to
    /// its status, IOException to 503 and anything else to 500.
    /// </summary>
    void Serve(TcpClient client) {
      client.ReceiveTimeout = 15000; client.SendTimeout = 5000;
      using (NetworkStream network = client.GetStream()) using (var stream = new BufferedStream(network, 8192)) {
        string origin = null; int status = 200; object content = null; bool preflight = false, lockedSubmission = false;
        try {
          // 16384 bytes cover the request line and every header together, not each line
          // separately.
          int remaining = 16384; string[] request = Line(stream, ref remaining).Split(' ');
          if (request.Length != 3 || request[2] != "HTTP/1.1") throw new RequestProblem(400, "Invalid request line.");
          string method = request[0], path = request[1]; var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase); string line;
          while ((line = Line(stream, ref remaining)) != "") {
            // Header names must be letters, digits or hyphens, and a repeated name, compared
            // without case, rejects the whole request.
            int colon = line.IndexOf(':'); if (colon < 1 || !ValidHeaderName(line.Substring(0, colon)) || headers.ContainsKey(line.Substring(0, colon))) throw new RequestProblem(400, "Invalid request headers.");
            headers.Add(line.Substring(0, colon), line.Substring(colon + 1).Trim());
          }
          // Requiring this exact Host value rejects requests that reach the port under any other
          // host name.
          if (Value(headers, "Host") != "127.0.0.1:" + Port) throw new RequestProblem(403, "Unrecognised local address.");
          if (!Allowed(Value(headers, "Origin"))) throw new RequestProblem(403, "Open the GartaLix printer to connect.");
          // origin is set only after the allow-list check, so rejected origins get no
          // Access-Control-Allow-Origin header and their page cannot read the response.
          origin = Value(headers, "Origin");
          if (!ValidPath(path)) throw new RequestProblem(404, "Unknown helper operation.");
          string allowedMethod = path == "/v1/pair" || path == "/v1/print" ? "POST" : "GET";
          // CORS preflight: it must ask for the one method the path supports and at most the
          // Content-Type and Authorization headers; it gets 204 with an empty body.
          if (method == "OPTIONS") {
            if (Value(headers, "Access-Control-Request-Method") != allowedMethod) throw new RequestProblem(405, "Unsupported request method.");
            if ((Value(headers, "Access-Control-Request-Headers") ?? "").Split(',').Select(x => x.Trim().ToLowerInvariant()).Any(x => x != "" && x != "content-type" && x != "authorization")) throw new RequestProblem(403, "Unsupported browser request headers.");
            preflight = true; status = 204;
          } else {
            if (method != allowedMethod) throw new RequestProblem(405, "Unsupported request method.");
            // Health and pairing work without a token; status and print need one bound to this
            // origin.
            if (path != "/v1/health" && path != "/v1/pair" && !settings.Authorized(origin, Value(headers, "Authorization"))) throw new RequestProblem(401, "Pair this browser with the Windows helper.");
            if (Value(headers, "Transfer-Encoding") != null) throw new RequestProblem(400, "A fixed request length is required.");
            if (path == "/v1/health") content = new { status = "connected", version = typeof(Bridge).Assembly.GetName().Version.ToString(3) };
            if (path == "/v1/status") content = Status();
            if (method == "POST") {
              string type = (Value(headers, "Content-Type") ?? "").Split(';')[0].Trim();
              if (!type.Equals("application/json", StringComparison.OrdinalIgnoreCase)) throw new RequestProblem(415, "Send a JSON request.");
              int length;
              if (!int.TryParse(Value(headers, "Content-Length"), NumberStyles.None, CultureInfo.InvariantCulture, out length) || length < 2) throw new RequestProblem(400, "Invalid request length.");
              // Pairing bodies are limited to 256 bytes, print bodies to 32 MiB.
              if (length > (path == "/v1/pair" ? 256 : MaxJson)) throw new RequestProblem(413, "This job is too large. Split it into smaller batches.");
              // The slot is taken before the body is read, so a second upload is refused early;
              // lockedSubmission makes the finally release it only when it was acquired.
              if (path == "/v1/print" && !(lockedSubmission = submissions.Wait(0))) throw new RequestProblem(429, "Another label job is being submitted. Check its status first.");
              var body = new byte[length]; int read = 0;
              // Reads exactly Content-Length bytes; a connection that ends early is a 400.
              while (read < length) { int n = stream.Read(body, read, length - read); if (n == 0) throw new RequestProblem(400, "Incomplete request."); read += n; }
              var data = ReadJson(body);
              if (path == "/v1/pair") content = new { token = settings.Pair(origin, Text(data, "code", 24)) };
              else content = Print(data, body);
            }
          }
        } catch (RequestProblem error) { status = error.Status; content = new { error = error.Message }; }
        catch (IOException) { status = 503; content = new { error = "The local connection or printer settings file is unavailable. Check the Windows helper." }; }
        catch (Exception) { status = 500; content = new { error = "The Windows helper could not complete the request. Check its setup and the print queue." }; }
        finally { if (lockedSubmission) submissions.Release(); }
        // A client that already disconnected cannot be told anything, so write failures are
        // dropped.
        try { Write(network, status, origin, content, preflight); } catch (IOException) { } catch (SocketException) { }
      }
    }
    static readonly UTF8Encoding Utf8 = new UTF8Encoding(false, true);
    /// <summary>
    /// Decodes strict UTF-8 JSON with nesting limited to 8 and requires a top-level object; bad
    /// bytes or bad JSON become a 400.
    /// </summary>
    static Dictionary<string, object> ReadJson(byte[] body) {
      try { var data = new JavaScriptSerializer { MaxJsonLength = MaxJson, RecursionLimit = 8 }.DeserializeObject(Utf8.GetString(body)) as Dictionary<string, object>; if (data != null) return data; } catch (ArgumentException) { } catch (InvalidOperationException) { }
      throw new RequestProblem(400, "Invalid JSON request.");
    }
    static string Text(Dictionary<string, object> data, string key, int max) { object value; string text = data.TryGetValue(key, out value) ? value as string : null; if (string.IsNullOrEmpty(text) || text.Length > max) throw new RequestProblem(400, "Invalid " + key + "."); return text; }
    /// <summary>
    /// Accepts only numeric JSON values, as JavaScriptSerializer gives int, long, decimal or
    /// double, and requires 1 to 2000 mm inclusive.
    /// </summary>
    static decimal Dimension(Dictionary<string, object> data, string key) { object value; if (!data.TryGetValue(key, out value) || !(value is int || value is long || value is decimal || value is double)) throw new RequestProblem(400, "Invalid label dimension."); decimal result; try { result = Convert.ToDecimal(value, CultureInfo.InvariantCulture); } catch (OverflowException) { throw new RequestProblem(400, "Invalid label dimension."); } if (result < 1 || result > 2000) throw new RequestProblem(400, "Each label dimension must be between 1 and 2000 mm."); return result; }
    static uint U32(byte[] b, int i) { return ((uint)b[i] << 24) | ((uint)b[i + 1] << 16) | ((uint)b[i + 2] << 8) | b[i + 3]; }
    /// <summary>
    /// Checks the PNG signature and header, then walks every chunk, and returns the pixel count
    /// (width times height) for the batch limit. Allowed are 8-bit RGB or RGBA without interlacing,
    /// at most 65535 per side and 16,000,000 pixels.
    /// </summary>
    internal static long CheckPng(byte[] png) {
      if (png.Length < 45 || U32(png, 0) != 0x89504E47 || U32(png, 4) != 0x0D0A1A0A || U32(png, 8) != 13 || U32(png, 12) != 0x49484452) throw new RequestProblem(400, "Each print page must be a PNG.");
      uint w = U32(png, 16), h = U32(png, 20); long total = (long)w * h;
      // Bytes 24 to 28 are the header's bit depth, colour type, compression, filter and interlace
      // fields.
      if (w < 1 || h < 1 || w > 65535 || h > 65535 || total > 16000000 || png[24] != 8 || (png[25] != 2 && png[25] != 6) || png[26] != 0 || png[27] != 0 || png[28] != 0) throw new RequestProblem(400, "Unsupported page image. Use an 8-bit RGB or RGBA PNG within the helper's size limit.");
      bool seenImage = false; int pos = 8;
      // Each chunk is a 4-byte length, 4-byte type, data and 4-byte CRC, hence the 12 extra bytes.
      // A length running past the end stops the walk and ends as incomplete.
      while (pos + 12 <= png.Length) {
        uint size = U32(png, pos), chunkType = U32(png, pos + 4);
        if (size > png.Length - pos - 12) break;
        // The header at offset 8 was already checked; any other chunk must be image data, the end
        // chunk, or one of four ancillary types at its fixed size.
        if (pos != 8 || chunkType != 0x49484452) {
          if (chunkType != 0x49444154 && chunkType != 0x49454E44 && !((chunkType == 0x73524742 && size == 1) || (chunkType == 0x67414D41 && size == 4) || (chunkType == 0x70485973 && size == 9) || (chunkType == 0x6348524D && size == 32)))
            throw new RequestProblem(400, "Unsupported embedded PNG data.");
        }
        pos += 12 + (int)size; if (chunkType == 0x49444154) seenImage = true;
        // Valid only when a zero-length end chunk follows at least one image-data chunk and
        // finishes exactly at the last byte, so trailing bytes are rejected.
        if (chunkType == 0x49454E44 && size == 0 && seenImage && pos == png.Length) return total;
      }
      throw new RequestProblem(400, "An incomplete PNG page was received.");
    }
    /// <summary>
    /// Reports the printer state, checking the printer again only if the target changed or the
    /// cached text is more than 3 seconds old, so frequent polling reuses one result.
    /// </summary>
    object Status() {
      QueueConfig config = settings.Configuration;
      if (String.IsNullOrEmpty(config.Queue)) return new { state = "setup", message = "Enter the printer IP in the Windows helper." };
      lock (statusGate) {
        string key = config.Ip + "|" + config.Queue;
        // The key covers both IP and queue, so changing either in setup forces a fresh check.
        if (key != statusKey || (DateTime.UtcNow - statusTime).TotalSeconds > 3) { statusText = PrinterEngine.CheckStatus(config.Ip, config.Queue); statusKey = key; statusTime = DateTime.UtcNow; }
        return new { state = statusText.StartsWith("Printer ready") ? "ready" : statusText.StartsWith("Printer busy") ? "busy" : statusText.StartsWith("Printer setup required") ? "setup" : statusText.StartsWith("Printer offline") ? "offline" : statusText.StartsWith("Printer needs attention") ? "attention" : "reachable", message = statusText };
      }
    }
    /// <summary>
    /// Validates the whole job before any printing: a non-empty GUID job ID, both dimensions,
    /// optional stock width, and 1 to 500 Base64 PNG pages.
    /// </summary>
    object Print(Dictionary<string, object> data, byte[] body) {
      Guid jobId;
      if (!Guid.TryParseExact(Text(data, "jobId", 36), "D", out jobId) || jobId == Guid.Empty) throw new RequestProblem(400, "Supply a unique job ID.");
      decimal width = Dimension(data, "widthMm"), height = Dimension(data, "heightMm");
      // A missing or JSON null stockMm means no stock width is known.
      object value; decimal? stock = data.TryGetValue("stockMm", out value) && value != null ? (decimal?)Dimension(data, "stockMm") : null;
      object[] encodedPages = data.TryGetValue("pages", out value) ? value as object[] : null;
      if (encodedPages == null || encodedPages.Length < 1 || encodedPages.Length > 500) throw new RequestProblem(400, "A job can contain 1 to 500 labels.");
      long total = 0; var pages = new List<byte[]>(encodedPages.Length);
      foreach (object pageValue in encodedPages) {
        string encoded = pageValue as string; if (String.IsNullOrEmpty(encoded)) throw new RequestProblem(400, "Empty print page.");
        byte[] png; try { png = Convert.FromBase64String(encoded); } catch (FormatException) { throw new RequestProblem(400, "Invalid PNG encoding."); }
        // Pixel counts add up across pages, and the batch is refused once they exceed 150,000,000.
        total += CheckPng(png);
        try { PrinterEngine.ValidatePng(png, width, height); } catch (ArgumentException problem) { throw new RequestProblem(400, problem.Message); }
        if (total > 150000000) throw new RequestProblem(413, "Split this print run into smaller batches.");
        pages.Add(png);
      }
      QueueConfig printer = settings.Configuration;
      if (String.IsNullOrEmpty(printer.Queue)) throw new RequestProblem(409, "Set up the printer from the Windows helper.");
      bool swap = printer.SwapFor(width, height, stock);
      string id = jobId.ToString("D");
      // The body digest is the job hash, so only a byte-identical retry counts as the same job.
      if (settings.Reserve(id, HelperState.Digest(body))) {
        try { PrinterEngine.Print(printer.Ip, printer.Queue, width, height, swap, pages, "GartaLix labels " + id); }
        catch (Exception problem) { string message = "Windows could not confirm submission. " + problem.Message + " Check the print queue before starting a new job."; settings.Finish(id, false, message); throw new RequestProblem(409, message); }
        settings.Finish(id, true, "Submitted to the Windows queue.");
      }
      return new { state = "queued", message = "Submitted to the Windows print queue.", jobId = id };
    }
    /// <summary>
    /// Writes the whole response with Connection: close; reasons other than 200 and 204 share one
    /// generic phrase.
    /// </summary>
    static void Write(NetworkStream stream, int status, string origin, object result, bool preflight) {
      string reason = status == 200 ? "OK" : status == 204 ? "No Content" : "Request Error";
      byte[] body = preflight ? new byte[0] : Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(result));
      var header = new StringBuilder("HTTP/1.1 ").Append(status).Append(' ').Append(reason).Append("\r\n");
      header.Append("Cache-Control: no-store\r\nConnection: close\r\nX-Content-Type-Options: nosniff\r\nVary: Origin\r\n");
      // Echoes the one allow-listed origin rather than a wildcard, which is why Vary: Origin is
      // sent.
      if (origin != null) header.Append("Access-Control-Allow-Origin: ").Append(origin).Append("\r\n");
      // Preflight replies also allow private-network access from the page and let browsers cache
      // the answer for 60 seconds.
      if (preflight) header.Append("Access-Control-Allow-Methods: GET, POST, OPTIONS\r\nAccess-Control-Allow-Headers: Content-Type, Authorization\r\nAccess-Control-Allow-Private-Network: true\r\nAccess-Control-Max-Age: 60\r\n");
      header.Append("Content-Type: application/json; charset=utf-8\r\nContent-Length: ").Append(body.Length).Append("\r\n\r\n");
      byte[] head = Encoding.ASCII.GetBytes(header.ToString()); stream.Write(head, 0, head.Length); if (body.Length > 0) stream.Write(body, 0, body.Length);
    }
  }
}
