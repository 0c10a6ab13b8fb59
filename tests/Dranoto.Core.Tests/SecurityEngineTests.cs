/*
 * Checks that ThreatVault.IsPublic separates public addresses from private and special ones, and
 * that NetworkMonitor raises NewExternalConnection once for each new external endpoint.
 */
using System.Net;
using Dranoto.Core.Security;

namespace Dranoto.Core.Tests;

public class SecurityEngineTests
{
    [Theory]
    [InlineData("8.8.8.8", true)]
    [InlineData("2001:4860:4860::8888", true)]
    [InlineData("10.1.2.3", false)]
    [InlineData("172.20.0.1", false)]
    [InlineData("172.32.0.1", true)]
    [InlineData("192.168.0.10", false)]
    [InlineData("169.254.9.9", false)]
    [InlineData("100.64.0.1", false)]
    [InlineData("127.0.0.1", false)]
    [InlineData("224.0.0.251", false)]
    [InlineData("fe80::1", false)]
    [InlineData("fd00::1", false)]
    [InlineData("::ffff:192.168.1.1", false)]
    public void IsPublic_LeavesOutPrivateAndSpecialAddresses(string ip, bool expected) =>
        Assert.Equal(expected, ThreatVault.IsPublic(IPAddress.Parse(ip)));

    static Connection Conn(string remote, int port, string state = "Established", string process = "app") =>
        new() { ProcessName = process, Pid = 42, RemoteAddress = remote, RemotePort = port, State = state };

    [Fact]
    public void NewExternalConnection_OncePerEndpoint_AfterTheFirstSnapshot()
    {
        var mon = new NetworkMonitor();
        var raised = new List<string>();
        mon.NewExternalConnection += c => raised.Add($"{c.RemoteAddress}:{c.RemotePort}");

        mon.Track([Conn("93.184.216.34", 443)]);                       // first snapshot only learns
        // The second snapshot adds a known endpoint, a private address, a TimeWait entry and a
        // Listen entry, and none of these should raise the event.
        mon.Track([Conn("93.184.216.34", 443), Conn("1.1.1.1", 443), Conn("192.168.1.5", 445),
                   Conn("8.8.8.8", 53, "TimeWait"), Conn("0.0.0.0", 0, "Listen")]);
        // A repeated endpoint is not raised again.
        mon.Track([Conn("1.1.1.1", 443)]);

        Assert.Equal(["1.1.1.1:443"], raised);
    }
}
