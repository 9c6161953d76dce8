/*
 * Generates the JSON configuration for a sing-box client that splits traffic between a tunnel
 * outbound and a direct outbound, and optionally writes it to disk. The public
 * BuildEffectiveConfig parses the supplied outbound JSON and passes it to the internal overload.
 * That overload collects the allowed app paths, builds a TUN inbound and a loopback probe inbound,
 * and gets DNS from BuildDns and routing rules from BuildRules. When destinations are given, DNS
 * resolves on the local network, and if no apps are selected the TUN captures only the listed
 * addresses and fake-IP pools; otherwise selected processes are routed by path and DNS goes
 * through the tunnel. ApplyUplink can pin the direct outbound and DNS to one interface, either
 * during the build or later on the written file through BindDestinationUplink.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace VelreFen.Core;

public static class SingBoxConfig {
    public const string FileName = "singbox-client.json";
    public const string OutboundTag = "callero-out";
    public const string DirectTag = "direct";
    public const string TunTag = "callero-tun";
    public const string ProbeTag = "callero-probe";
    public const string TunnelledDnsTag = "callero-dns";
    public const string BootstrapDnsTag = "bootstrap-dns";
    private const string DestinationDnsTag = "destination-fakeip";
    internal const string DestinationDnsAddress = "172.19.0.2";
    private const string NetworkDnsTag = "network-dns";
    private const string FakeIpv4Range = "198.18.0.0/15";
    private const string FakeIpv6Range = "fc00::/18";
    private static readonly System.Text.Encoding Utf8NoBom = new System.Text.UTF8Encoding(false);
    private static readonly JsonSerializerOptions WriteOptions = new() {
        WriteIndented = true, TypeInfoResolver = new System.Text.Json.Serialization.Metadata.DefaultJsonTypeInfoResolver()
    };

    /// <summary>
    /// Binds a loopback listener to port 0 so the OS assigns an ephemeral port, reads that port,
    /// and stops the listener before returning, so the port comes back unbound for the caller, for
    /// example as probePort.
    /// </summary>
    public static int PickFreePort() {
        using var probe = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        probe.Start();
        var port = ((System.Net.IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    /// <summary>
    /// Overwrites FileName in the target folder and returns its full path. The default folder is
    /// LocalApplicationData\Callero\Profiles, created if absent. The file is written as UTF-8
    /// without a byte-order mark.
    /// </summary>
    public static string WriteEffectiveConfig(IEnumerable<TunnelApp> allowedApps, LocationConfigResult configResult, int probePort, string? directory = null, DestinationRoutes? destinations = null) {
        var runtimeDirectory = directory ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Callero", "Profiles");
        Directory.CreateDirectory(runtimeDirectory);
        var path = Path.Combine(runtimeDirectory, FileName);
        // BuildEffectiveConfig is evaluated before the file is opened, so a validation exception
        // leaves any existing file untouched.
        File.WriteAllText(path, BuildEffectiveConfig(allowedApps, configResult, probePort, destinations), Utf8NoBom);
        return path;
    }

    public static string BuildEffectiveConfig(IEnumerable<TunnelApp> allowedApps, LocationConfigResult configResult, int probePort, DestinationRoutes? destinations = null) {
        if (string.IsNullOrWhiteSpace(configResult.Outbound))
            throw new InvalidOperationException("The sing-box route did not include an outbound.");
        // Arrays or primitives fail the cast and throw InvalidOperationException; malformed text
        // throws from JsonNode.Parse instead.
        var outbound = (JsonNode.Parse(configResult.Outbound)) as JsonObject ?? throw new InvalidOperationException("The sing-box outbound is not a JSON object.");
        return BuildEffectiveConfig(allowedApps, outbound, probePort, destinations);
    }

    internal static string BuildEffectiveConfig(IEnumerable<TunnelApp> allowedApps, JsonObject outbound, int probePort, DestinationRoutes? destinations, WindowsUplink? uplink = null, IReadOnlyList<string>? excludedPeers = null) {
        // The caller's object is modified in place: its tag is overwritten so the probe rule,
        // outbound rules and the tunnelled DNS detour can all refer to it as OutboundTag.
        outbound["tag"] = OutboundTag;
        // Only allowed apps with a non-blank path count, paths accepted by
        // StaticWireGuardConfig.IsCalleroExecutable are dropped, and paths differing only in case
        // collapse, so "C:\A.exe" and "c:\a.exe" give one entry.
        var allowedPaths = allowedApps
            .Where(app => app.IsAllowed && !string.IsNullOrWhiteSpace(app.Path))
            .Select(app => app.Path)
            .Where(path => !StaticWireGuardConfig.IsCalleroExecutable(path))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        var domainRouting = destinations is not null && !destinations.IsEmpty;
        if (allowedPaths.Length == 0 && !domainRouting)
            throw new InvalidOperationException("Split routing needs at least one selected app or destination.");

        // The TUN gets an IPv6 address only in destination mode, matching the IPv6 fake-IP pool
        // and the IPv6 drop range in BuildRules.
        var tunOptions = new JsonObject {
            ["type"] = "tun",
            ["tag"] = TunTag,
            ["address"] = domainRouting ? new JsonArray("172.19.0.1/30", "fdfe:dcba:9876::1/126") : new JsonArray("172.19.0.1/30"),
            ["mtu"] = 9000,
            ["auto_route"] = true,
            // Domain-only mode is intentionally partial: unrelated apps remain
            // outside the tunnel.
            ["strict_route"] = !domainRouting
        };
        if (domainRouting) tunOptions["dns_mode"] = "disabled";
        // ApplyUplink later merges uplink DNS server addresses into this same list instead of
        // replacing it.
        if (excludedPeers is { Count: > 0 }) {
            tunOptions["route_exclude_address"] = DestinationRoutes.AsJsonArray(excludedPeers);
        }
        if (allowedPaths.Length == 0 && destinations is { IsEmpty: false }) {
            var routedAddresses = new HashSet<string>(destinations.IpCidrs, StringComparer.Ordinal) { "172.19.0.2/32", "fdfe:dcba:9876::2/128" };
            if (destinations.HasDomains) {
                // Route the whole fake IPv4/IPv6 pool so any FakeIP answer
                // stays inside the tunnel.
                routedAddresses.Add(FakeIpv4Range);
                routedAddresses.Add(FakeIpv6Range);
            }
            tunOptions["route_address"] = DestinationRoutes.AsJsonArray(routedAddresses);
        }
        // The direct outbound's tag equals its type; ApplyUplink locates it by this tag.
        var direct = new JsonObject { ["type"] = DirectTag, ["tag"] = DirectTag };

        // The route's final outbound is direct, so anything no rule sends to the tunnel bypasses
        // it.
        var root = new JsonObject {
            ["log"] = new JsonObject { ["level"] = "warn", ["timestamp"] = true },
            ["dns"] = BuildDns(destinations),
            ["inbounds"] = new JsonArray {
                tunOptions,
                new JsonObject {
                    ["type"] = "mixed", ["tag"] = ProbeTag,
                    ["listen"] = System.Net.IPAddress.Loopback.ToString(),
                    ["listen_port"] = probePort
                }
            },
            ["outbounds"] = new JsonArray { outbound, direct },
            ["route"] = new JsonObject {
                ["rules"] = BuildRules(allowedPaths, destinations),
                ["final"] = DirectTag,
                ["auto_detect_interface"] = true,
                ["default_domain_resolver"] = new JsonObject { ["server"] = BootstrapDnsTag }
            }
        };
        // Applied last because ApplyUplink edits the DNS, outbound and inbound nodes built above.
        if (uplink is not null) ApplyUplink(root, uplink);

        return root.ToJsonString(WriteOptions);
    }

    // Binds an already written configuration to the given uplink in one write.
    internal static void BindDestinationUplink(string path, WindowsUplink uplink) {
        // The file must contain the tags this class writes; the Single lookups in ApplyUplink
        // throw if a tag is missing or duplicated.
        var root = JsonNode.Parse(File.ReadAllText(path))!.AsObject();
        ApplyUplink(root, uplink);
        File.WriteAllText(path, root.ToJsonString(WriteOptions), Utf8NoBom);
    }

    private static void ApplyUplink(JsonObject root, WindowsUplink uplink) {
        // Single throws unless exactly one outbound carries the direct tag.
        var directOutbound = root["outbounds"]!.AsArray().Single(node => node!["tag"]!.GetValue<string>() == DirectTag)!.AsObject();
        directOutbound["bind_interface"] = uplink.InterfaceName;

        // Pin DNS itself to the selected uplink, otherwise the endpoint
        // resolves back through the tunnel.
        var dns = root["dns"]!.AsObject();
        var servers = dns["servers"]!.AsArray();
        servers.Single(node => node!["tag"]!.GetValue<string>() == BootstrapDnsTag)!["bind_interface"] = uplink.InterfaceName;
        // Removing any earlier network DNS server and resetting final and domain_resolver to the
        // bootstrap server means a second call replaces the previous uplink instead of adding
        // another server; with no uplink DNS servers the bootstrap server stays final.
        var networkDns = servers.FirstOrDefault(node => node!["tag"]!.GetValue<string>() == NetworkDnsTag);
        if (networkDns is not null) servers.Remove(networkDns);
        dns["final"] = BootstrapDnsTag;
        directOutbound.Remove("domain_resolver");

        // Explicit /32 (/128 for IPv6) exclusions keep the network's own
        // resolver packets from re-entering the tunnel.
        var dnsServer = uplink.DnsServers.FirstOrDefault();
        // Only the first uplink DNS server resolves names, but every listed server is excluded
        // from the TUN below.
        if (dnsServer is not null) {
            servers.Add(new JsonObject {
                ["type"] = "udp", ["tag"] = NetworkDnsTag,
                ["server"] = dnsServer, ["bind_interface"] = uplink.InterfaceName
            });
            dns["final"] = NetworkDnsTag;
            directOutbound["domain_resolver"] = NetworkDnsTag;
            var tunInbound = root["inbounds"]!.AsArray().Single(node => node!["tag"]!.GetValue<string>() == TunTag)!.AsObject();
            var excludedAddresses = (tunInbound["route_exclude_address"]?.AsArray().Select(node => node!.GetValue<string>()) ?? [])
                .Concat(uplink.DnsServers.Select(server => { var address = System.Net.IPAddress.Parse(server.Split('%')[0]); return new System.Net.IPNetwork(address, address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork ? 32 : 128).ToString(); }))
                .Distinct(StringComparer.Ordinal);
            tunInbound["route_exclude_address"] = DestinationRoutes.AsJsonArray(excludedAddresses);
        }
    }

    /// <summary>
    /// The bootstrap server is always present; the tunnelled server, detoured through the tunnel
    /// outbound, is added only without destinations, and final follows the same choice. With
    /// domains, A/AAAA queries get fake addresses with a TTL of 1 and HTTPS/SVCB queries get an
    /// empty NOERROR answer.
    /// </summary>
    private static JsonObject BuildDns(DestinationRoutes? destinations) {
        var bootstrap = BuildDohServer(BootstrapDnsTag, "1.0.0.1");
        var servers = new JsonArray { bootstrap };
        if (destinations is not { IsEmpty: false }) {
            // Outside destination mode names resolve through the tunnel.
            servers.Add(BuildDohServer(TunnelledDnsTag, "1.1.1.1", OutboundTag));
        }
        // Destination routes resolve on the user's own network.
        var dns = new JsonObject {
            ["servers"] = servers,
            ["final"] = destinations is { IsEmpty: false } ? BootstrapDnsTag : TunnelledDnsTag,
            ["strategy"] = "prefer_ipv4"
        };
        if (destinations is { HasDomains: true }) {
            servers.Add(new JsonObject {
                ["type"] = "fakeip", ["tag"] = DestinationDnsTag,
                ["inet4_range"] = FakeIpv4Range, ["inet6_range"] = FakeIpv6Range
            });
            var fakeIp = new JsonObject {
                ["query_type"] = new JsonArray("A", "AAAA"),
                ["action"] = "route",
                ["server"] = DestinationDnsTag,
                ["rewrite_ttl"] = 1
            };
            destinations.MatchDomains(fakeIp);
            var blockedOutcome = new JsonObject {
                ["query_type"] = new JsonArray("HTTPS", "SVCB"),
                ["action"] = "predefined",
                ["rcode"] = "NOERROR"
            };
            destinations.MatchDomains(blockedOutcome);
            dns["rules"] = new JsonArray { fakeIp, blockedOutcome };
        }
        return dns;
    }

    // sing-box's modern DNS schema: a typed server with an explicit egress.
    internal static JsonObject BuildDohServer(string tag, string server, string? detour = null) {
        var node = new JsonObject {
            ["type"] = "https",
            ["tag"] = tag,
            ["server"] = server,
            ["tls"] = new JsonObject { ["enabled"] = true, ["server_name"] = "cloudflare-dns.com" }
        };
        // The bootstrap server has no detour and so is sent without going through the tunnel
        // outbound.
        if (!string.IsNullOrWhiteSpace(detour)) node["detour"] = detour;
        return node;
    }

    /// <summary>
    /// Order matters: probe traffic always goes to the tunnel first, port 53 is hijacked for DNS,
    /// and traffic to the TUN subnet itself is dropped before any destination or process rule.
    /// </summary>
    private static JsonArray BuildRules(IReadOnlyCollection<string> allowedPaths, DestinationRoutes? destinations) {
        var rules = new JsonArray {
            new JsonObject {
                ["inbound"] = new JsonArray(ProbeTag),
                ["action"] = "route",
                ["outbound"] = OutboundTag
            },
            new JsonObject { ["port"] = 53, ["action"] = "hijack-dns" },
            new JsonObject {
                ["ip_cidr"] = destinations is { IsEmpty: false } ? new JsonArray("172.19.0.0/30", "fdfe:dcba:9876::/126") : new JsonArray("172.19.0.0/30"),
                ["action"] = "reject",
                ["method"] = "drop"
            }
        };
        // Index 1 is the hijack-dns rule built above; in destination mode it is narrowed to the
        // DNS address, and reordering the initial array would put this filter on the wrong rule.
        if (destinations is { IsEmpty: false }) rules[1]!["ip_cidr"] = new JsonArray("172.19.0.2/32");

        if (destinations is { IsEmpty: false }) {
            if (destinations.IpCidrs.Count > 0) {
                var rule = OutboundRule();
                rule["ip_cidr"] = DestinationRoutes.AsJsonArray(destinations.IpCidrs);
                rules.Add(rule);
            }
            // The domain rule appears before sniffing and again after it, so connections are
            // matched both on a domain already known and on a hostname found by the http, tls or
            // quic sniffers.
            if (destinations.HasDomains) {
                var domainRule = OutboundRule();
                destinations.MatchDomains(domainRule);
                rules.Add(domainRule);
                rules.Add(new JsonObject {
                    ["action"] = "sniff",
                    ["sniffer"] = new JsonArray("http", "tls", "quic")
                });
                // Use an independent object. Reusing one JsonNode under two
                // parents is rejected by System.Text.Json.
                rules.Add(domainRule.DeepClone());
            }
        }

        // Private ranges stay direct.
        rules.Add(new JsonObject { ["ip_is_private"] = true, ["action"] = "route", ["outbound"] = DirectTag });
        // The process rule comes after the private-range rule, so private addresses stay direct
        // even for selected apps.
        if (allowedPaths.Count > 0) {
            var processRule = OutboundRule();
            processRule["process_path"] = DestinationRoutes.AsJsonArray(allowedPaths);
            rules.Add(processRule);
        }

        return rules;
    }

    /// <summary>
    /// Returns a new object on each call, since one JsonNode cannot sit under two parents.
    /// </summary>
    private static JsonObject OutboundRule() => new() { ["action"] = "route", ["outbound"] = OutboundTag };
}
