/*
 * Holds optional hardware identifiers and builds a request body with snake_case names, sending
 * blank values as null and trimming the rest.
 */
using System.Linq;

namespace VelreFen.Core;

public sealed record DeviceFingerprintPayload(
    string? MachineGuid = null,
    string? Baseboard = null,
    string? Disk = null,
    string? Cpu = null)
{
    /// <summary>
    /// This needs at least two non-blank values, one of them other than Cpu, so Cpu with Disk
    /// passes and Cpu alone fails.
    /// </summary>
    public bool IsUsable => new[] { MachineGuid, Baseboard, Disk }.Count(value => !string.IsNullOrWhiteSpace(value)) >= 1 &&
        new[] { MachineGuid, Baseboard, Disk, Cpu }.Count(value => !string.IsNullOrWhiteSpace(value)) >= 2;

    public object ToBody() => new
    {
        machine_guid = NullIfBlank(MachineGuid),
        baseboard = NullIfBlank(Baseboard),
        disk = NullIfBlank(Disk),
        cpu = NullIfBlank(Cpu)
    };

    private static string? NullIfBlank(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();
}
