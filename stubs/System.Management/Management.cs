// Stand-in for Windows' WMI (System.Management) under Mono on Linux, with only the members that
// PrinterEngine calls. Win32_Printer and Win32_PrinterDriver are answered from CUPS (lpstat,
// lpoptions, lpinfo, lpadmin); Win32_TCPIPPrinterPort is kept in a file of its own, since CUPS has
// no ports apart from its queues. Where CUPS refuses the user, Put throws AccessDenied.
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace System.Management {
    public enum ManagementStatus { Failed = unchecked((int)0x80041001), NotFound = unchecked((int)0x80041002), AccessDenied = unchecked((int)0x80041003), InvalidQuery = unchecked((int)0x80041017) }

    public class ManagementException : SystemException {
        internal ManagementException(ManagementStatus status, string message) : base(message) { ErrorCode = status; }
        public ManagementStatus ErrorCode { get; }
    }

    public class ConnectionOptions { public bool EnablePrivileges { get; set; } }
    public class ManagementScope {
        /// <summary>
        /// The path is ignored here, and every scope stands for the local CUPS, whereas
        /// System.Management connects to the namespace the path names.
        /// </summary>
        public ManagementScope(string path) { }
        public ConnectionOptions Options { get; } = new ConnectionOptions();
    }
    public class ObjectQuery {
        public ObjectQuery(string query) { QueryString = query; }
        public string QueryString { get; set; }
    }
    public class ManagementPath {
        public ManagementPath(string path) { ClassName = path; }
        public string ClassName { get; set; }
    }
    public class ObjectGetOptions { }

    public class ManagementBaseObject : IDisposable {
        internal readonly string ClassName;
        readonly Dictionary<string, object> properties = new Dictionary<string, object>();
        internal ManagementBaseObject(string className) { ClassName = className; }
        public object this[string propertyName] {
            // A property never set gives null here, whereas System.Management throws a
            // ManagementException for a property name the class does not define.
            get { object value; return properties.TryGetValue(propertyName, out value) ? value : null; }
            set { properties[propertyName] = value; }
        }
        public void Dispose() { }
    }

    public class ManagementObject : ManagementBaseObject {
        internal ManagementObject(string className) : base(className) { }
        /// <summary>
        /// Returns a path holding only the class name, whereas System.Management's Put returns the
        /// path of the written instance, including its key.
        /// </summary>
        public ManagementPath Put() { Cups.Put(this); return new ManagementPath(ClassName); }
    }

    public class ManagementClass : ManagementObject {
        public ManagementClass(ManagementScope scope, ManagementPath path, ObjectGetOptions options) : base(path.ClassName) { }
        public ManagementObject CreateInstance() { return new ManagementObject(ClassName); }
    }

    public class ManagementObjectCollection : IEnumerable, IDisposable {
        readonly List<ManagementObject> items;
        internal ManagementObjectCollection(List<ManagementObject> items) { this.items = items; }
        public IEnumerator GetEnumerator() { return items.GetEnumerator(); }
        public void Dispose() { }
    }

    public class ManagementObjectSearcher : IDisposable {
        readonly ObjectQuery query;
        public ManagementObjectSearcher(ManagementScope scope, ObjectQuery query) { this.query = query; }
        /// <summary>
        /// Understands the one shape of query PrinterEngine sends: SELECT * FROM class, with an
        /// optional WHERE property = 'value'.
        /// </summary>
        public ManagementObjectCollection Get() {
            Match m = Regex.Match(query.QueryString, @"^SELECT \* FROM (\w+)(?: WHERE (\w+) = '([^']*)')?$", RegexOptions.IgnoreCase);
            // WQL that Windows accepts in other shapes, such as a column list or a WHERE with AND,
            // throws InvalidQuery here.
            if (!m.Success) throw new ManagementException(ManagementStatus.InvalidQuery, "Invalid query");
            IEnumerable<ManagementObject> found = Cups.Instances(m.Groups[1].Value);
            if (m.Groups[2].Success) found = found.Where(o => string.Equals(o[m.Groups[2].Value] as string, m.Groups[3].Value, StringComparison.OrdinalIgnoreCase));
            return new ManagementObjectCollection(found.ToList());
        }
        public void Dispose() { }
    }

    static class Cups {
        static string PortsFile { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "GartaLix-WMI", "tcpip-ports.tsv"); } }
        // printer-state-reasons keywords and the Win32_Printer DetectedErrorState each stands for.
        static readonly Dictionary<string, ushort> Errors = new Dictionary<string, ushort> {
            { "media-empty", 4 }, { "marker-supply-empty", 6 }, { "door-open", 7 }, { "cover-open", 7 }, { "media-jam", 8 }, { "offline", 9 }, { "output-area-full", 11 } };

        internal static List<ManagementObject> Instances(string className) {
            switch (className) {
                case "Win32_TCPIPPrinterPort": return Ports();
                case "Win32_PrinterDriver":
                    // lpinfo -m: one "ppd-name make-and-model" line for each driver CUPS has.
                    return Run("lpinfo", "-m").Select(l => l.Split(new[] { ' ' }, 2)).Where(p => p.Length == 2).Select(p => Instance(className,
                        "Name", p[1] + ",3,Windows x64", "DriverPath", p[0])).ToList();
                case "Win32_Printer":
                    List<ManagementObject> ports = Ports();
                    return Run("lpstat", "-e").Select(name => Printer(name, ports)).ToList();
            }
            throw new ManagementException(ManagementStatus.NotFound, "Not found");
        }

        static ManagementObject Instance(string className, params object[] pairs) {
            var o = new ManagementObject(className);
            for (int i = 0; i < pairs.Length; i += 2) o[(string)pairs[i]] = pairs[i + 1];
            return o;
        }

        static List<ManagementObject> Ports() {
            if (!File.Exists(PortsFile)) return new List<ManagementObject>();
            return File.ReadAllLines(PortsFile).Select(l => l.Split('\t')).Where(p => p.Length == 3).Select(p => Instance("Win32_TCPIPPrinterPort",
                "Name", p[0], "HostAddress", p[1], "PortNumber", uint.Parse(p[2]), "Protocol", 1u)).ToList();
        }

        static string Uri(ManagementBaseObject port) { return "socket://" + port["HostAddress"] + ":" + port["PortNumber"]; }

        static ManagementObject Printer(string name, List<ManagementObject> ports) {
            // lpoptions -p lists the queue's attributes as name=value, quoted where they hold spaces.
            var attributes = new Dictionary<string, string>();
            foreach (Match a in Regex.Matches(string.Join(" ", Run("lpoptions", "-p", name)), @"([\w-]+)=('(?:[^'\\]|\\.)*'|\S*)"))
                attributes[a.Groups[1].Value] = a.Groups[2].Value.Trim('\'');
            Func<string, string> get = key => { string value; return attributes.TryGetValue(key, out value) ? value : ""; };
            string uri = get("device-uri");
            var port = ports.FirstOrDefault(p => Uri(p) == uri);
            string[] reasons = get("printer-state-reasons").Split(',');
            ushort error = reasons.Select(r => Regex.Replace(r, "-(error|warning|report)$", "")).Where(Errors.ContainsKey).Select(r => Errors[r]).FirstOrDefault();
            return Instance("Win32_Printer", "Name", name, "DeviceID", name, "DriverName", get("printer-make-and-model"),
                "PortName", port != null ? port["Name"] : uri,
                // A stopped (disabled) CUPS queue stands for Windows' "Use Printer Offline".
                "WorkOffline", get("printer-state") == "5",
                "PrinterStatus", (ushort)(get("printer-state") == "4" ? 4 : 3),
                "DetectedErrorState", error == 0 ? (ushort)2 : error);
        }

        internal static void Put(ManagementObject o) {
            if (o.ClassName == "Win32_TCPIPPrinterPort") {
                Directory.CreateDirectory(Path.GetDirectoryName(PortsFile));
                var ports = Ports().Where(p => (string)p["Name"] != (string)o["Name"]).Concat(new[] { o });
                File.WriteAllLines(PortsFile, ports.Select(p => p["Name"] + "\t" + p["HostAddress"] + "\t" + Convert.ToUInt32(p["PortNumber"])));
                return;
            }
            if (o.ClassName != "Win32_Printer") throw new ManagementException(ManagementStatus.Failed, "Not supported");
            var driver = Instances("Win32_PrinterDriver").FirstOrDefault(d => ((string)d["Name"]).Split(',')[0] == (string)o["DriverName"]);
            var port = Ports().FirstOrDefault(p => (string)p["Name"] == (string)o["PortName"]);
            if (driver == null || port == null) throw new ManagementException(ManagementStatus.NotFound, "Not found");
            Run("lpadmin", "-p", (string)o["DeviceID"], "-E", "-v", Uri(port), "-m", (string)driver["DriverPath"]);
        }

        static List<string> Run(string command, params string[] args) {
            var start = new ProcessStartInfo(command, string.Join(" ", args.Select(a => "\"" + a + "\""))) {
                UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, RedirectStandardInput = true };
            using (var process = Process.Start(start)) {
                process.StandardInput.Close();
                var error = process.StandardError.ReadToEndAsync();
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                if (process.ExitCode == 0) return output.Split('\n').Where(l => l.Length > 0).ToList();
                bool refused = Regex.IsMatch(error.Result, "Forbidden|Unauthorized|not authorized", RegexOptions.IgnoreCase);
                throw new ManagementException(refused ? ManagementStatus.AccessDenied : ManagementStatus.Failed, refused ? "Access denied" : "Generic failure");
            }
        }
    }
}
