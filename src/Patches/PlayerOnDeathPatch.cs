/*
 * Harmony prefix on Player.OnDeath that runs on the dying player's own client before the vanilla
 * handler, so before vanilla's death penalty. The death is credited only when KillCredit reports
 * the player In Combat and a current killer exists. A credited death classifies the final blow,
 * makes a death id, stores a PendingDeath with the killer and the current clock time, and sends
 * the kill through StealRpc. Every local death, credited or not, ends with the combat state reset.
 */
using HarmonyLib;
using SkillSteal.Combat;
using SkillSteal.Core;
using SkillSteal.Network;
using UnityEngine;

namespace SkillSteal.Patches
{
    /// <summary>
    /// Runs before vanilla's Player.OnDeath: when the local player dies In Combat with a recorded attacker,
    /// the final blow is classified, a pending death is kept and the kill is sent.
    /// </summary>
    [HarmonyPatch(typeof(Player), "OnDeath")]
    internal static class PlayerOnDeathPatch
    {
        /// <summary>
        /// ___m_lastHit is the private last-hit field, injected by Harmony, and it is passed to the
        /// classifier.
        /// </summary>
        private static void Prefix(Player __instance, HitData ___m_lastHit)
        {
            Player dying = Player.m_localPlayer;
            // OnDeath also runs on this client for other players; only the local player's own
            // death is handled here.
            if (dying == null || __instance != dying)
            {
                return;
            }

            try
            {
                ModState.RefreshSelfId();
                bool inCombat = KillCredit.IsInCombat(dying);
                AttackerInfo killer = KillCredit.CurrentKiller;
                if (!inCombat)
                {
                    Log.Debug($"Died, not In Combat ({KillCredit.Describe()})");
                    return;
                }

                if (killer == null)
                {
                    Log.Warning($"Died while In Combat ({KillCredit.Describe()}) but no attacker is recorded; no credit");
                    return;
                }

                // The classification goes only into the log and the kill message; credit is given
                // whatever the final blow is.
                FinalBlow finalBlow = FinalBlowClassifier.Classify(dying, ___m_lastHit, killer, ModState.Clock.Now);
                long deathId = DeathIds.New(null);
                // The pending death keeps the same id that goes out in the kill message.
                ModState.PendingDeath = new PendingDeath(deathId, killer, ModState.Clock.Now);
                Log.Info($"PvP death: credit {killer.Name} ({killer.PlayerId}, {killer.Source}), final blow {finalBlow} [{KillCredit.Describe()}], death {DeathIds.Format(deathId)}");
                Log.Debug($"[victim] Levels before vanilla's death penalty (death {DeathIds.Format(deathId)}): {SkillData.SkillAccess.Describe(dying)}");
                StealRpc.SendKill(dying, deathId, killer, finalBlow);
            }
            catch (System.Exception ex)
            {
                // Exceptions are logged and swallowed, so vanilla OnDeath still runs afterwards.
                Log.Error("PlayerOnDeathPatch failed: " + ex);
            }
            finally
            {
                // Runs for every local death, credited or not: the combat state never carries over.
                ModState.ResetCombat();
            }
        }
    }
}
