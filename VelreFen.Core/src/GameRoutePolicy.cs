/*
 * Immutable records hold game destinations as address, range and domain lists, plus a timed report
 * of route observations tied to executables.
 */
namespace VelreFen.Core;

public sealed record GameDestinationEntry(
    long Id,
    string Name,
    IReadOnlyList<string> Ips,
    IReadOnlyList<string> Cidrs,
    IReadOnlyList<string> Domains);

/// <summary>
/// Count is optional and stays null unless the caller passes one.
/// </summary>
public sealed record GameRouteObservation(
    string Executable,
    string Kind,
    string Value,
    int? Count = null);

public sealed record WindowsGameRouteReport(
    Guid ReportId,
    string GameKey,
    string GameName,
    string GameExecutable,
    DateTimeOffset StartedAt,
    DateTimeOffset EndedAt,
    GameRouteObservation[] Observations);
