/*
 * Immutable game entry of display strings and optional executable path.
 */
namespace VelreFen.Core;

public sealed record GameProfile(
    string Id,
    string Name,
    string Publisher,
    string Region,
    string Accent,
    string BasePing,
    string OptimizedPing,
    string PacketLoss,
    string? ExecutablePath);
