/*
 * Immutable records holding an application entry's executable names, pattern and path lists,
 * package prefixes, registry hints, kind and flags, with each registry hint giving a root, subkey
 * and optional value name.
 */
using Microsoft.Win32;

namespace VelreFen.Core;

/// <summary>
/// Record equality compares the list members by reference, so entries with equal list contents but
/// separate list instances are unequal.
/// </summary>
public sealed record AppPolicyEntry(
    string Key,
    string DisplayName,
    IReadOnlyList<string> ExecutableNames,
    IReadOnlyList<string> PrimaryPatterns,
    IReadOnlyList<string> CompanionPatterns,
    IReadOnlyList<string> RelativePrimaryPaths,
    IReadOnlyList<string> RelativeCompanionPaths,
    IReadOnlyList<AppPolicyRegistryHint> RegistryHints,
    IReadOnlyList<string> PackagePrefixes,
    IReadOnlyList<string> PathFragments,
    AppKind Kind,
    IReadOnlyList<string> UninstallDisplayNames,
    bool Enabled,
    string IconData,
    long? GameId);

/// <summary>
/// ValueName may be null, so readers must handle a hint without one.
/// </summary>
public sealed record AppPolicyRegistryHint(
    AppPolicyRegistryRoot Root,
    string SubKey,
    string? ValueName);
