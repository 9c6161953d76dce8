/*
 * Holds one immutable policy entry with path fragments, executable patterns and an on/off switch.
 */
namespace VelreFen.Core;

/// <summary>
/// Record equality compares the two list fields with their own Equals, not element by element.
/// </summary>
public sealed record AppPolicyAntiCheat(
    string Id,
    string DisplayName,
    IReadOnlyList<string> GuardedPathFragments,
    IReadOnlyList<string> ExecutablePatterns,
    bool Enabled);
