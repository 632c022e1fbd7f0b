/*
 * Lists the machine's network adapters and measures their traffic. Each adapter is known by its IPv4
 * interface index, the same number the capture core takes with --ifidx and reports in its ifaces
 * map. Traffic rates come from the operating system's IPv4 byte counters, sampled on each call and
 * compared with the previous sample of the same choice.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;

namespace NexusPacketSniffer;

/// <summary>
/// One entry of the adapter list. IfIndex -1 with no NetworkInterface is MainWindow's own
/// all-adapters entry.
/// </summary>
public class AdapterInfo
{
    public string Name { get; set; } = "";
    public int IfIndex { get; set; }
    public NetworkInterface? NetworkInterface { get; set; }
}

public class AdapterMonitor
{
    /// <summary>
    /// Previous received and sent byte totals and their time for each choice, keyed by the
    /// interface Id, or by an empty string for all adapters together.
    /// </summary>
    private readonly Dictionary<string, (long Received, long Sent, DateTime Time)> _lastSamples = new();

    /// <summary>
    /// Adapters that are up and have IPv4, each named as the system names it.
    /// </summary>
    public List<AdapterInfo> GetAdapters()
    {
        var list = new List<AdapterInfo>();
        foreach (var ni in NetworkInterface.GetAllNetworkInterfaces())
        {
            if (ni.OperationalStatus != OperationalStatus.Up || !ni.Supports(NetworkInterfaceComponent.IPv4)) continue;
            var ipv4 = ni.GetIPProperties().GetIPv4Properties();
            list.Add(new AdapterInfo { Name = ni.Name, IfIndex = ipv4.Index, NetworkInterface = ni });
        }
        return list;
    }

    /// <summary>
    /// Total, in and out bits per second since the previous call for the same choice; null stands
    /// for all adapters. The first sample of a choice gives zeros, and counters that can't be read
    /// give null.
    /// </summary>
    public Tuple<double, double, double>? UpdateStatistics(AdapterInfo? adapter)
    {
        long received = 0, sent = 0;
        string key;
        try
        {
            var interfaces = adapter == null
                ? GetAdapters().Select(a => a.NetworkInterface!)
                : new[] { adapter.NetworkInterface ?? throw new InvalidOperationException("No interface") };
            key = adapter?.NetworkInterface?.Id ?? "";
            foreach (var ni in interfaces)
            {
                var stats = ni.GetIPv4Statistics();
                received += stats.BytesReceived;
                sent += stats.BytesSent;
            }
        }
        catch
        {
            return null;
        }

        DateTime now = DateTime.UtcNow;
        double inBps = 0, outBps = 0;
        if (_lastSamples.TryGetValue(key, out var last))
        {
            double seconds = (now - last.Time).TotalSeconds;
            if (seconds > 0)
            {
                inBps = Math.Max(0, received - last.Received) * 8 / seconds;
                outBps = Math.Max(0, sent - last.Sent) * 8 / seconds;
            }
        }
        _lastSamples[key] = (received, sent, now);
        return Tuple.Create(inBps + outBps, inBps, outBps);
    }
}
