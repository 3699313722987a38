/*
 * On player spawn, steal results queued earlier are applied and held banners are released, in that
 * order. When the Game object is destroyed, all mod state is reset so that nothing carries into
 * the next session.
 */
using System;
using HarmonyLib;
using SkillSteal.Core;
using SkillSteal.Network;
using SkillSteal.UI;

namespace SkillSteal.Patches
{
    [HarmonyPatch(typeof(Game), "SpawnPlayer")]
    internal static class GameSpawnPlayerPatch
    {
        private static void Postfix()
        {
            try
            {
                StealRpc.ApplyQueued();
                StealBanners.ReleaseHeld();
            }
            catch (Exception ex)
            {
                Log.Error("GameSpawnPlayerPatch failed: " + ex);
            }
        }
    }

    [HarmonyPatch(typeof(Game), "OnDestroy")]
    internal static class GameOnDestroyPatch
    {
        private static void Postfix()
        {
            try
            {
                // Exceptions are logged so that game teardown continues.
                ModState.ResetAll();
            }
            catch (Exception ex)
            {
                Log.Error("GameOnDestroyPatch failed: " + ex);
            }
        }
    }
}
