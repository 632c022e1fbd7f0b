/*
 * Capture starts a run on the loopback index with the test's options and a temporary pcap path,
 * waits for started, then runs the test's action. It then waits for the first stopped or error
 * message and returns the event names in order, that message and the file. Events are queued
 * concurrently because CaptureMonitor raises them from its output-reading task, not the test's
 * thread.
 */
using System.Collections.Concurrent;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using NexusPacketSniffer;
using Xunit;

// Runs CaptureMonitor against the capture core stand-in on the loopback adapter (needs root and libpcap).
public class CaptureMonitorTests
{
    /// <summary>
    /// Named without an extension and taken from the test output folder, unlike App.CorePath.
    /// </summary>
    static readonly string CorePath = Path.Combine(AppContext.BaseDirectory, "NexusCaptureCore");
    /// <summary>
    /// The IPv4 interface index from AdapterMonitor, which is the number the core matches against
    /// for --ifidx.
    /// </summary>
    static readonly int Loopback = new AdapterMonitor().GetAdapters()
        .First(a => a.NetworkInterface!.NetworkInterfaceType == NetworkInterfaceType.Loopback).IfIndex;

    /// <summary>Runs a capture and returns the events in order, the final message and the pcap bytes.</summary>
    static async Task<(List<string> Events, CoreStatusMessage Last, byte[] Pcap)> Capture(
        string filter, Action<CaptureMonitor> whileRunning)
    {
        string pcap = Path.GetTempFileName();
        var monitor = new CaptureMonitor();
        var events = new ConcurrentQueue<string>();
        var started = new TaskCompletionSource();
        // TrySetResult keeps the first final message, so any later stopped or error event is
        // ignored.
        var last = new TaskCompletionSource<CoreStatusMessage>();
        monitor.Started += m => { events.Enqueue("started"); started.TrySetResult(); };
        monitor.Running += m => events.Enqueue("running");
        monitor.Stopped += m => { events.Enqueue("stopped"); last.TrySetResult(m); };
        monitor.Error += m => { events.Enqueue("error"); last.TrySetResult(m); };

        // The path is quoted so that a temporary path with spaces reaches the core as the one
        // value after --output.
        monitor.Start(CorePath, $"--ifidx {Loopback} {filter} --output \"{pcap}\"");
        await started.Task.WaitAsync(TimeSpan.FromSeconds(20));
        whileRunning(monitor);
        var message = await last.Task.WaitAsync(TimeSpan.FromSeconds(20));
        // CaptureMonitor clears IsRunning before it raises Stopped or Error, so it is already
        // false here.
        Assert.False(monitor.IsRunning);
        return (events.ToList(), message, File.ReadAllBytes(pcap));
    }

    static void Send(int port, string payload, int count)
    {
        using var udp = new UdpClient();
        for (int i = 0; i < count; i++)
        {
            udp.Send(Encoding.ASCII.GetBytes(payload), "127.0.0.1", port);
            Thread.Sleep(5); // paced, so that the kernel's capture buffer drops nothing
        }
    }

    [Fact]
    public async Task CaptureWritesOnlyMatchingPacketsAndStopsOnRequest()
    {
        // The filter becomes "udp and (dst port 47311)", so only the five datagrams sent to 47311
        // should be written. The 2.5-second pause lets at least one running line arrive.
        var (events, last, pcap) = await Capture("--protocol udp --destination-port 47311 --max-size-mb 10", monitor =>
        {
            Send(47311, "match!", 5);
            Send(47312, "other!", 3);
            Thread.Sleep(2500);
            monitor.Stop().Wait();
            // The second Stop finds the run already done and returns at once.
            monitor.Stop().Wait();
        });

        Assert.Equal("started", events[0]);
        Assert.Contains("running", events);
        Assert.Equal("stopped", events[^1]);
        Assert.Equal("stop requested", last.reason);
        Assert.Equal(5, last.packets);
        // The core counts 24 bytes for the file header plus 16 plus the data length for each
        // record, so its fileSize must equal the bytes on disk.
        Assert.Equal(pcap.Length, last.fileSize);
        // pcap: a 24-byte file header, then per packet a 16-byte record header whose third field is the length.
        int records = 0;
        for (int at = 24; at < pcap.Length; records++)
        {
            int length = BitConverter.ToInt32(pcap, at + 8);
            // The 6-byte payload ends each record's data, so it starts 6 bytes before the record's
            // end.
            Assert.Equal("match!", Encoding.ASCII.GetString(pcap, at + 16 + length - 6, 6));
            at += 16 + length;
        }
        Assert.Equal(5, records);
    }

    [Fact]
    public async Task CaptureStopsWhenTheDurationOrTheMaxSizeIsReached()
    {
        // Without traffic the run still ends, because the core's wait is clamped to the time left
        // and then it stops with duration reached.
        var (_, last, _) = await Capture("--protocol tcp --duration 1", _ => { });
        Assert.Equal("duration reached", last.reason);

        (_, last, var pcap) = await Capture("--protocol udp --destination-port 47313 --duration 60 --max-size-mb 1",
            _ => Send(47313, new string('x', 30000), 40));
        // The record that crosses 1 MiB is written before the stop is requested. With about 30 KB
        // per record, the file may exceed the limit by up to one record, hence the upper bound.
        // The 60-second duration only bounds a hang.
        Assert.Equal("max file size reached", last.reason);
        Assert.InRange(pcap.Length, 1024 * 1024, 1024 * 1024 + 30100);
    }

    [Fact]
    public async Task ValidateFilterAcceptsGoodArgumentsAndReportsWhyNot()
    {
        // Quoting keeps "80, 443" as one argument. " 443" still parses, since long.TryParse allows
        // surrounding spaces. 127.0.* becomes src net 127.0.
        var good = await CaptureMonitor.ValidateFilter(CorePath, $"--ifidx {Loopback} --source-ip 127.0.* --protocol tcpudp --ports \"80, 443\"");
        // Item2 is the assertion message, so a rejection shows the core's own reason.
        Assert.True(good.Item1, good.Item2);

        var noAdapter = await CaptureMonitor.ValidateFilter(CorePath, "--ifidx 99999 --protocol allip");
        Assert.False(noAdapter.Item1);
        // The ADAPTER_NOT_FOUND message names the wanted index.
        Assert.Contains("99999", noAdapter.Item2);

        // Process.Start throws for a missing file; ValidateFilter catches it and returns the
        // exception's message.
        var noCore = await CaptureMonitor.ValidateFilter(Path.Combine(AppContext.BaseDirectory, "missing-core"), "--adapter all");
        Assert.False(noCore.Item1);
        Assert.NotEmpty(noCore.Item2);
    }

    [Fact]
    public async Task CoreErrorsReachErrorAndEndTheRun()
    {
        // The first case gets the core's own error line. /bin/false prints nothing and exits with
        // 1, so ReadOutput raises its own error with the exit code as the code.
        foreach (var (core, args, code) in new[]
        {
            (CorePath, "--ifidx 99999 --output x.pcap", "ADAPTER_NOT_FOUND"),
            ("/bin/false", "", "1"), // exits without a final status
        })
        {
            var monitor = new CaptureMonitor();
            var error = new TaskCompletionSource<CoreStatusMessage>();
            monitor.Error += m => error.TrySetResult(m);
            monitor.Start(core, args);
            Assert.Equal(code, (await error.Task.WaitAsync(TimeSpan.FromSeconds(20))).code);
            Assert.False(monitor.IsRunning);
        }
    }

    [Fact]
    public async Task StopKillsACoreThatIgnoresTheRequest()
    {
        var monitor = new CaptureMonitor();
        // /bin/sleep never reads the stop line, so Stop must wait out its five seconds and then
        // kill the process.
        monitor.Start("/bin/sleep", "60");
        var clock = System.Diagnostics.Stopwatch.StartNew();
        await monitor.Stop().WaitAsync(TimeSpan.FromSeconds(20));
        // The range allows for timer slack around the five-second wait before the kill.
        Assert.InRange(clock.Elapsed.TotalSeconds, 4, 15);
        Assert.False(monitor.IsRunning);
    }
}
