/*
 * Detects the optional PvP Respawn Timer plugin in BepInEx's loaded-plugin table. It also exposes
 * the stable hash of that plugin's In Combat status effect, which other code checks on a player's
 * SEMan.
 */
using System;
using BepInEx;
using BepInEx.Bootstrap;

namespace SkillSteal.Compat;

// PvP Respawn Timer, found through BepInEx's list of loaded plugins.
internal static class PvPRespawnTimerCompat
{
    public const string Guid = "ValvoVex.PvPRespawnTimer";

    // Its In Combat status-effect name; "effect present" means "in combat".
    public const string InCombatEffectName = "SE_PvPRT_InCombat";

    private static int _inCombatHash;
    /// <summary>
    /// Hashed on first read and cached after that; zero stands for "not yet computed".
    /// </summary>
    public static int InCombatHash =>
        _inCombatHash != 0 ? _inCombatHash : (_inCombatHash = InCombatEffectName.GetStableHashCode());

    public static bool TryGet(out PluginInfo info)
    {
        // A plugin counts only when it is listed and its instance exists, so a listed entry with
        // no instance reads as not installed.
        return Chainloader.PluginInfos.TryGetValue(Guid, out info) && info?.Instance != null;
    }

    public static bool IsLoaded => TryGet(out _);

    public static string Describe()
    {
        return TryGet(out var info)
            ? $"PvP Respawn Timer {info.Metadata.Version} detected"
            : "PvP Respawn Timer not installed";
    }
}
