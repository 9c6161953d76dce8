/*
 * Snapshot record of a TunnelApp's identity, path, discovery and policy fields, with FromApp
 * copying each field one for one.
 */
using VelreFen.Core;

namespace VelreFen.App;

internal sealed record LastConnectionApp(
    string Id,
    string Name,
    string Path,
    AppKind Kind,
    string? DiscoverySource,
    string? InstallDirectory,
    string? PolicyKey = null,
    string? PolicyIconData = null)
{
    public static LastConnectionApp FromApp(TunnelApp app) => new(
        app.Id,
        app.Name,
        app.Path,
        app.Kind,
        app.DiscoverySource,
        app.InstallDirectory,
        app.PolicyKey,
        app.PolicyIconData);
}
