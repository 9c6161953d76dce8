/*
 * Defines five application categories: game, browser, voice, launcher and utility.
 */
namespace VelreFen.Core;

public enum AppKind
{
    Game,
    Browser,
    Voice,
    Launcher,
    Utility
}
