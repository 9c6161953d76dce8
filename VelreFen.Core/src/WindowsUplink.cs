using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace VelreFen.Core;

/// <summary>
/// The physical adapter that carries the default route, read before any tunnel adapter appears,
/// so sing-box can bind its direct traffic and DNS to it.
/// </summary>
public sealed record WindowsUplink(string InterfaceName, IReadOnlyList<string> DnsServers)
{
    // Virtual adapters that a tunnel (ours or another VPN) adds; they never count as the uplink.
    private static readonly string[] VirtualAdapterTerms = ["wiresock", "wintun", "sing-box", "callero", "wireguard", "tap-windows", "hyper-v", "virtualbox", "vmware"];

    /// <summary>
    /// Throws InvalidOperationException when no adapter that is up has an IPv4 default gateway.
    /// </summary>
    public static WindowsUplink Find()
    {
        var adapter = NetworkInterface.GetAllNetworkInterfaces()
            .Where(nic => nic.OperationalStatus == OperationalStatus.Up
                          && nic.NetworkInterfaceType is not (NetworkInterfaceType.Loopback or NetworkInterfaceType.Tunnel or NetworkInterfaceType.Ppp)
                          && !VirtualAdapterTerms.Any(term => nic.Description.Contains(term, StringComparison.OrdinalIgnoreCase)
                                                              || nic.Name.Contains(term, StringComparison.OrdinalIgnoreCase)))
            .FirstOrDefault(nic => nic.GetIPProperties().GatewayAddresses.Any(gateway =>
                gateway.Address.AddressFamily == AddressFamily.InterNetwork && !gateway.Address.Equals(System.Net.IPAddress.Any)))
            ?? throw new InvalidOperationException("No physical network adapter with a default route was found.");

        var dnsServers = adapter.GetIPProperties().DnsAddresses
            .Where(address => !System.Net.IPAddress.IsLoopback(address))
            .Select(address => address.ToString())
            .ToArray();
        DiagnosticsLog.Info($"Uplink adapter: {adapter.Name} ({adapter.Description}); dns={string.Join(", ", dnsServers)}");
        return new WindowsUplink(adapter.Name, dnsServers);
    }
}
