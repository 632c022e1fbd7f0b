using System.Net.NetworkInformation;
using System.Net.Sockets;
using NexusPacketSniffer;
using Xunit;

public class AdapterMonitorTests
{
    [Fact]
    public void LoopbackTrafficShowsInItsRates()
    {
        var monitor = new AdapterMonitor();
        var loopback = monitor.GetAdapters().First(a => a.NetworkInterface!.NetworkInterfaceType == NetworkInterfaceType.Loopback);
        Assert.Equal(0, monitor.UpdateStatistics(loopback)!.Item1);

        using (var udp = new UdpClient())
        {
            for (int i = 0; i < 50; i++) udp.Send(new byte[1000], "127.0.0.1", 47320);
        }
        Thread.Sleep(200);

        var (total, inBps, outBps) = monitor.UpdateStatistics(loopback)!;
        Assert.True(total > 0);
        Assert.Equal(inBps + outBps, total);
    }

    [Fact]
    public void AdaptersCarryTheSystemIndexAndUnreadableCountersGiveNull()
    {
        var monitor = new AdapterMonitor();
        int systemIndex = int.Parse(File.ReadAllText("/sys/class/net/lo/ifindex"));
        Assert.Contains(monitor.GetAdapters(), a => a.Name == "lo" && a.IfIndex == systemIndex);
        // With no NetworkInterface the throw inside UpdateStatistics' try is caught, so the result
        // is null.
        Assert.Null(monitor.UpdateStatistics(new AdapterInfo { Name = "gone", IfIndex = 99999 }));
    }
}
