namespace VelreFen.Core;

/// <summary>A grouped, editable destination preset.</summary>
public sealed record DestinationEntry(
    string Kind,
    string Key,
    IReadOnlyList<string> Ips,
    IReadOnlyList<string> Cidrs,
    IReadOnlyList<string> Domains);
