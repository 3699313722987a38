/*
 * Records who is damaging the local player, so that a later death can be credited. PlayerHitPatch
 * credits hits from other players, and from creatures whose owner is someone else, through
 * CombatHits.Record, and notes each credited hit as the pending source of damage over time.
 * RpcDamageDotCommitPatch commits that note to DotTracker once the damage RPC has finished.
 * DotTickPatch credits effect-less damage ticks as damage over time. TameStampPatch stamps the
 * tamer on a newly tamed creature, and FinalBlowClassifier labels the killing hit for the death
 * patch. Every patch catches and logs its own exceptions, so the game's handling continues.
 */
using System;
using HarmonyLib;
using SkillSteal.Combat;
using SkillSteal.Core;
using UnityEngine;

namespace SkillSteal.Patches
{
    /// <summary>
    /// Checks run in a fixed order: a null hit, then a named attacker, then the hit type, then a
    /// recent damage-over-time or trap credit, and finally Environment as the fallback.
    /// </summary>
    internal static class FinalBlowClassifier
    {
        // How recent a damage-over-time or trap credit must be to claim a killing hit that names no attacker.
        private const double RecentCreditSeconds = 1.5;

        /// <summary>
        /// Example: a hit with no attacker, not a Fall or Self hit, with a DamageOverTime credit at
        /// Time 100.0 and now at 101.2 gives 1.2 ≤ 1.5, so Player; at now 101.6 the result is
        /// Environment.
        /// </summary>
        public static FinalBlow Classify(Player victim, HitData hit, AttackerInfo lastCredit, double now)
        {
            if (hit == null)
            {
                return FinalBlow.Environment;
            }

            Character attacker = hit.GetAttacker();
            if (attacker != null)
            {
                // The victim is itself a Player, so the Self check must come before the Player
                // check.
                if (attacker == victim)
                {
                    return FinalBlow.Self;
                }

                if (attacker is Player)
                {
                    return FinalBlow.Player;
                }

                // An owned creature counts as its owner's blow, unless that owner is the local player.
                if (CreatureOwners.TryGetOwner(attacker, out _, out string ownerName, out _)
                    && !CreatureOwners.IsLocalPlayerName(ownerName))
                {
                    return FinalBlow.Player;
                }

                // Mob also covers unowned creatures and creatures owned by the local player.
                return FinalBlow.Mob;
            }

            // No attacker: the hit type tells a fall or self-damage apart.
            switch (hit.m_hitType)
            {
                case HitData.HitType.Fall:
                    return FinalBlow.Fall;
                case HitData.HitType.Self:
                    return FinalBlow.Self;
            }

            // The window is inclusive, so a credit exactly 1.5 seconds old still counts.
            if (lastCredit != null && now - lastCredit.Time <= RecentCreditSeconds)
            {
                // A recent damage-over-time or trap credit finishes that player's attack.
                if (lastCredit.Source == AttackSource.DamageOverTime || lastCredit.Source == AttackSource.Trap)
                {
                    return FinalBlow.Player;
                }
            }

            return FinalBlow.Environment;
        }
    }

    /// <summary>
    /// After the local player's damage RPC has run, the hit PlayerHitPatch noted as pending is committed to the
    /// DoT tracker.
    /// </summary>
    [HarmonyPatch(typeof(Character), "RPC_Damage")]
    internal static class RpcDamageDotCommitPatch
    {
        /// <summary>
        /// Postfix, so the commit happens only after the whole damage RPC, including anything noted
        /// during it, has run.
        /// </summary>
        private static void Postfix(Character __instance)
        {
            try
            {
                Player local = Player.m_localPlayer;
                if (local != null && __instance == local)
                {
                    DotTracker.CommitPending(local);
                }
            }
            catch (Exception ex)
            {
                Log.Error("RpcDamageDotCommitPatch failed: " + ex);
            }
        }
    }

    /// <summary>
    /// Damage applied to the living local player without effects (a status effect's tick) is credited as damage
    /// over time whenever the tracker names a kind for it.
    /// </summary>
    [HarmonyPatch(typeof(Character), "ApplyDamage")]
    internal static class DotTickPatch
    {
        /// <summary>
        /// A hit with triggerEffects true is treated as an ordinary hit and ignored here, and a
        /// dead player gets no new tick credit.
        /// </summary>
        private static void Prefix(Character __instance, HitData hit, bool triggerEffects)
        {
            try
            {
                if (triggerEffects)
                {
                    return;
                }

                Player local = Player.m_localPlayer;
                if (local == null || __instance != local || local.IsDead())
                {
                    return;
                }

                // A null kind means the tracker credits nothing for this tick.
                DotKind? kind = DotTracker.KindToCredit(local, hit);
                if (kind.HasValue)
                {
                    CombatHits.Record(local, AttackFacts.FromDotTick(kind.Value));
                }
            }
            catch (Exception ex)
            {
                Log.Error("DotTickPatch failed: " + ex);
            }
        }
    }

    [HarmonyPatch(typeof(Tameable), "Tame")]
    internal static class TameStampPatch
    {
        /// <summary>
        /// Postfix, so the taming has already happened and a failure in stamping cannot undo it.
        /// </summary>
        private static void Postfix(Tameable __instance)
        {
            try
            {
                CreatureOwners.StampTamer(__instance);
            }
            catch (Exception ex)
            {
                Log.Error("TameStampPatch failed: " + ex);
            }
        }
    }

    /// <summary>
    /// A hit on the local player by another player, or by a creature owned by someone else, is recorded as a
    /// combat hit and noted as the pending DoT source.
    /// </summary>
    [HarmonyPatch(typeof(SEMan), "OnDamaged")]
    internal static class PlayerHitPatch
    {
        /// <summary>
        /// ___m_character is the character this SEMan belongs to, so only hits on the local player
        /// by someone other than the local player get past the first check.
        /// </summary>
        private static void Prefix(Character ___m_character, HitData hit, Character attacker)
        {
            try
            {
                Player local = Player.m_localPlayer;
                if (local == null || ___m_character != local || attacker == null || attacker == local)
                {
                    return;
                }

                AttackFacts facts;
                if (attacker is Player player)
                {
                    facts = AttackFacts.FromPlayer(player.GetPlayerID(), player.GetPlayerName());
                }
                else if (CreatureOwners.TryGetOwner(attacker, out long ownerId, out string ownerName, out bool isSummon)
                    && !CreatureOwners.IsLocalPlayerName(ownerName))
                {
                    facts = AttackFacts.FromCreatureOwner(ownerId, ownerName, isSummon);
                }
                else
                {
                    // Unowned creatures and creatures owned by the local player get no credit.
                    return;
                }

                AttackerInfo credited = CombatHits.Record(local, facts);
                if (credited != null)
                {
                    // Only a hit that was credited becomes the pending damage-over-time source.
                    DotTracker.NotePending(hit, credited);
                }
            }
            catch (Exception ex)
            {
                Log.Error("PlayerHitPatch failed: " + ex);
            }
        }
    }

    internal static class CombatHits
    {
        /// <summary>
        /// Returns null when Attribution.Resolve finds no attacker or the ledger refuses the hit;
        /// callers take null to mean no credit.
        /// </summary>
        public static AttackerInfo Record(Player local, AttackFacts facts)
        {
            // Resolve is handed Ledger.SelfPlayerId, so the id is refreshed first.
            ModState.RefreshSelfId();
            AttackerInfo attacker = Attribution.Resolve(facts, ModState.Ledger.SelfPlayerId, CombatRules.Current.ToAttribution(), ModState.Ledger, ModState.Clock.Now);
            if (attacker == null || !ModState.Ledger.RecordHit(attacker))
            {
                return null;
            }

            Log.Debug($"In Combat: hit credited to {attacker}");
            return attacker;
        }
    }
}
