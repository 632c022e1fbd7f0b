/*
 * Stand-in for the Windows capture core and its driver, which are outside code. It captures for
 * real through SharpPcap over libpcap (Npcap on Windows), writes the matching packets to a pcap
 * file and speaks the line protocol that CaptureMonitor reads: one JSON object a line on standard
 * output (started, running once a second, stopped, error), and "stop" on standard input.
 *
 *   NexusCaptureCore (--ifidx N | --adapter all) [filter options] [--duration S] [--max-size-mb N] --output PATH
 *   NexusCaptureCore --validate ...   checks the options, the adapter and the filter, prints valid or error
 *   NexusCaptureCore --cleanup        there is no driver to unload here
 */
using System.Diagnostics;
using System.Net;
using System.Net.NetworkInformation;
using System.Text.Json;
using SharpPcap;
using SharpPcap.LibPcap;

class CoreException(string code, string message) : Exception(message)
{
    public string Code { get; } = code;
}

static class Program
{
    static readonly HashSet<string> Flags = ["--local-only", "--destination-local", "--exclude-broadcast", "--validate"];
    static readonly HashSet<string> Valued = ["--ifidx", "--adapter", "--source-ip", "--destination-ip", "--protocol",
        "--ports", "--source-port", "--destination-port", "--duration", "--max-size-mb", "--output"];

    static int Main(string[] args)
    {
        if (args.Contains("--cleanup")) return 0;
        try
        {
            var options = ParseOptions(args);
            var devices = FindDevices(options);
            string filter = BuildFilter(options);
            long duration = options.TryGetValue("--duration", out var d) ? Number(d, "--duration") : 0;
            long maxBytes = options.TryGetValue("--max-size-mb", out var m) ? Number(m, "--max-size-mb") * 1024 * 1024 : 0;
            if (options.ContainsKey("--validate"))
            {
                foreach (var (_, device) in devices)
                {
                    Open(device, filter);
                    device.Close();
                }
                Report(new { type = "valid", message = "Filter: " + filter });
                return 0;
            }
            return Capture(devices, filter, duration, maxBytes, options["--output"]);
        }
        catch (CoreException ex)
        {
            Report(new { type = "error", code = ex.Code, message = ex.Message });
            return 1;
        }
    }

    static void Report(object message) => Console.WriteLine(JsonSerializer.Serialize(message));

    /// <summary>
    /// A valued option takes the one argument after it, so a list with spaces comes quoted:
    /// --ports "80, 443" gives "80, 443", while --ports 80, 443 leaves 443 unexpected.
    /// </summary>
    static Dictionary<string, string> ParseOptions(string[] args)
    {
        var options = new Dictionary<string, string>();
        string? current = null;
        foreach (var arg in args)
        {
            if (arg.StartsWith("--"))
            {
                if (!Flags.Contains(arg) && !Valued.Contains(arg)) throw new CoreException("BAD_OPTION", "Unknown option " + arg);
                current = Valued.Contains(arg) ? arg : null;
                options[arg] = "";
            }
            else if (current != null)
            {
                options[current] = arg;
                current = null;
            }
            else
            {
                throw new CoreException("BAD_OPTION", "Unexpected value " + arg);
            }
        }
        foreach (var key in Valued)
        {
            if (options.TryGetValue(key, out var value) && value.Length == 0) throw new CoreException("BAD_OPTION", key + " needs a value");
        }
        if (options.ContainsKey("--ifidx") == options.ContainsKey("--adapter") || options.GetValueOrDefault("--adapter", "all") != "all")
            throw new CoreException("BAD_OPTION", "Give either --ifidx N or --adapter all");
        if (!options.ContainsKey("--validate") && !options.ContainsKey("--output"))
            throw new CoreException("BAD_OPTION", "--output is required");
        return options;
    }

    /// <summary>
    /// The capture devices with their IPv4 interface index: the one asked for with --ifidx, or
    /// every adapter that is up and has a capture device for --adapter all.
    /// </summary>
    static List<(int Index, LibPcapLiveDevice Device)> FindDevices(Dictionary<string, string> options)
    {
        var found = new List<(int, LibPcapLiveDevice)>();
        int? wanted = options.TryGetValue("--ifidx", out var text) ? (int)Number(text, "--ifidx") : null;
        foreach (var ni in NetworkInterface.GetAllNetworkInterfaces())
        {
            if (!ni.Supports(NetworkInterfaceComponent.IPv4)) continue;
            var ipv4 = ni.GetIPProperties().GetIPv4Properties();
            if (wanted == null ? ni.OperationalStatus != OperationalStatus.Up : ipv4.Index != wanted) continue;
            var device = LibPcapLiveDeviceList.Instance.FirstOrDefault(d => d.Name.EndsWith(ni.Id, StringComparison.OrdinalIgnoreCase));
            if (device != null) found.Add((ipv4.Index, device));
        }
        if (found.Count == 0)
            throw new CoreException("ADAPTER_NOT_FOUND", wanted == null ? "No capture adapter found" : $"No capture adapter with interface index {wanted}");
        return found;
    }

    static long Number(string text, string option) =>
        long.TryParse(text, out long value) && value >= 0 ? value : throw new CoreException("BAD_OPTION", $"{option} takes a number, not {text}");

    /// <summary>
    /// Turns the options into one libpcap filter expression; every part must hold.
    /// </summary>
    static string BuildFilter(Dictionary<string, string> options)
    {
        var parts = new List<string>();
        var locals = NetworkInterface.GetAllNetworkInterfaces()
            .SelectMany(ni => ni.GetIPProperties().UnicastAddresses)
            .Select(a => new IPAddress(a.Address.GetAddressBytes()).ToString()).ToList();
        string AnyOf(string direction) => "(" + string.Join(" or ", locals.Select(a => $"{direction} host {a}")) + ")";

        if (options.ContainsKey("--local-only")) parts.Add(AnyOf("src") + " and " + AnyOf("dst"));
        if (options.ContainsKey("--destination-local")) parts.Add(AnyOf("dst"));
        if (options.ContainsKey("--exclude-broadcast")) parts.Add("not dst host 255.255.255.255");
        // libpcap reads "net 10" as 10/8 and "net 192.168.1" as 192.168.1/24, so the trailing
        // wildcards of the shorthand are simply dropped.
        if (options.TryGetValue("--source-ip", out var source)) parts.Add("src net " + source.Replace(".*", ""));
        if (options.TryGetValue("--destination-ip", out var destination)) parts.Add("dst net " + destination.Replace(".*", ""));
        parts.Add(options.GetValueOrDefault("--protocol", "allip") switch
        {
            "allip" => "(ip or ip6)",
            "tcpudp" => "(tcp or udp)",
            "tcp" => "tcp",
            "udp" => "udp",
            var other => throw new CoreException("BAD_OPTION", "Unknown protocol " + other)
        });
        AddPorts(parts, options, "--ports", "");
        AddPorts(parts, options, "--source-port", "src ");
        AddPorts(parts, options, "--destination-port", "dst ");
        return string.Join(" and ", parts);
    }

    static void AddPorts(List<string> parts, Dictionary<string, string> options, string option, string direction)
    {
        if (!options.TryGetValue(option, out var list)) return;
        var ports = list.Split(',').Select(p => Number(p, option)).ToList();
        if (ports.Any(p => p < 1 || p > 65535)) throw new CoreException("BAD_OPTION", $"{option} takes ports from 1 to 65535");
        parts.Add("(" + string.Join(" or ", ports.Select(p => $"{direction}port {p}")) + ")");
    }

    /// <summary>
    /// Opens a device and has libpcap compile the filter for it.
    /// </summary>
    static void Open(LibPcapLiveDevice device, string filter)
    {
        try
        {
            device.Open(new DeviceConfiguration { ReadTimeout = 100, Immediate = true });
        }
        catch (PcapException ex)
        {
            throw new CoreException("OPEN_FAILED", $"Capture can't open on {device.Name}: {ex.Message}");
        }
        try
        {
            device.Filter = filter;
        }
        catch (PcapException ex)
        {
            throw new CoreException("BAD_FILTER", $"Filter \"{filter}\" rejected: {ex.Message}");
        }
    }

    static int Capture(List<(int Index, LibPcapLiveDevice Device)> devices, string filter, long duration, long maxBytes, string output)
    {
        var gate = new object();
        var stop = new ManualResetEventSlim();
        string? reason = null;
        long packets = 0, bytes = 0, fileSize = 24; // a pcap file header is 24 bytes, each record header 16
        var ifaces = devices.ToDictionary(x => x.Index.ToString(), _ => 0L);
        void RequestStop(string why)
        {
            lock (gate) reason ??= why;
            stop.Set();
        }

        var writer = new CaptureFileWriterDevice(output, FileMode.Create);
        try
        {
            foreach (var (index, device) in devices)
            {
                string iface = index.ToString();
                Open(device, filter);
                device.OnPacketArrival += (_, e) =>
                {
                    var raw = e.GetPacket();
                    lock (gate)
                    {
                        if (reason != null) return;
                        writer.Write(raw);
                        packets++;
                        bytes += raw.Data.Length;
                        fileSize += 16 + raw.Data.Length;
                        ifaces[iface] += raw.Data.Length;
                        if (maxBytes > 0 && fileSize >= maxBytes) RequestStop("max file size reached");
                    }
                };
            }
            writer.Open(devices[0].Device);
        }
        catch (PcapException ex)
        {
            throw new CoreException("OUTPUT_FAILED", $"Can't write {output}: {ex.Message}");
        }

        foreach (var (_, device) in devices) device.StartCapture();
        var clock = Stopwatch.StartNew();
        Report(new { type = "started", file = output });
        new Thread(() =>
        {
            string? line;
            while ((line = Console.ReadLine()) != null)
            {
                if (line.Trim() == "stop") RequestStop("stop requested");
            }
        }) { IsBackground = true }.Start();

        object Status(string type)
        {
            lock (gate)
            {
                return new { type, file = output, elapsed = (long)clock.Elapsed.TotalSeconds, packets, bytes, fileSize,
                    ifaces = new Dictionary<string, long>(ifaces), reason };
            }
        }

        while (true)
        {
            long wait = 1000;
            if (duration > 0) wait = Math.Clamp(duration * 1000 - clock.ElapsedMilliseconds, 0, 1000);
            if (stop.Wait((int)wait)) break;
            if (duration > 0 && clock.ElapsedMilliseconds >= duration * 1000)
            {
                RequestStop("duration reached");
                break;
            }
            Report(Status("running"));
        }

        foreach (var (_, device) in devices)
        {
            device.StopCapture();
            device.Close();
        }
        lock (gate) writer.Close();
        Report(Status("stopped"));
        return 0;
    }
}
