namespace VelreFen.Core;

/// <summary>
/// One process of a snapshot. ExecutableName is the file name without ".exe"; CreatedAt is the
/// creation time as a UTC file time, 0 when unknown.
/// </summary>
public sealed record RunningProcess(
    int ProcessId,
    int ParentProcessId,
    string? ExecutablePath,
    string ExecutableName,
    long CreatedAt);

public sealed class RelatedProcessesChangedEventArgs : EventArgs
{
    public required IReadOnlyList<TunnelApp> RelatedApps { get; init; }
    public required bool AnyWatchedGameRunning { get; init; }
    // The watcher generation that produced this change; older ones are ignored by the App.
    public required int Generation { get; init; }
}
