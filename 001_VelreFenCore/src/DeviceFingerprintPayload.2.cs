using System.Net.NetworkInformation;
using System.Security.Cryptography;

namespace VelreFen.Core;

public sealed record DeviceFingerprintPayload(
    string? MachineGuid = null,
    string? Baseboard = null,
    string? Disk = null,
    string? Cpu = null)
{
    /// <summary>
    /// Needs at least one of MachineGuid, Baseboard or Disk and two values overall, so a CPU value
    /// alone never counts; for example, Disk plus Cpu passes.
    /// </summary>
    public bool IsUsable =>
        new[] { MachineGuid, Baseboard, Disk }.Count(value => !string.IsNullOrWhiteSpace(value)) >= 1 &&
        new[] { MachineGuid, Baseboard, Disk, Cpu }.Count(value => !string.IsNullOrWhiteSpace(value)) >= 2;

    public object ToBody() => new
    {
        machineGuid = Empty(MachineGuid),
        baseboard = Empty(Baseboard),
        disk = Empty(Disk),
        cpu = Empty(Cpu)
    };

    /// <summary>
    /// Blank values become null and others are trimmed, so whitespace never reaches the request
    /// body.
    /// </summary>
    private static string? Empty(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();
}
