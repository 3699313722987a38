/*
 * Links traps and turret bolts to the player who built them. SetCreator stamps the creator's name
 * on a piece. An ownerless AOE that hits a player delivers its trap source to that player. A
 * turret remembers the source of each projectile it fires, and a bolt that hits a player takes
 * that remembered source and delivers it. Delivery happens only when TrapSources can find a
 * source.
 */
using HarmonyLib;
using SkillSteal.Combat;
using UnityEngine;

namespace SkillSteal.Patches
{
    /// <summary>
    /// Stamps the creator's name on a piece once it has a creator, so a trap can later be credited to them.
    /// </summary>
    [HarmonyPatch(typeof(Piece), nameof(Piece.SetCreator))]
    internal static class PieceSetCreatorPatch
    {
        private static void Postfix(Piece __instance, long uid)
        {
            try
            {
                TrapSources.StampCreatorName(__instance, uid);
            }
            catch (System.Exception ex)
            {
                Log.Error("PieceSetCreatorPatch failed: " + ex);
            }
        }
    }

    /// <summary>
    /// An ownerless AOE that hit a player, and is not part of a fireplace, delivers its trap source to that player.
    /// </summary>
    [HarmonyPatch(typeof(Aoe), "OnHit")]
    internal static class AoeTrapHitPatch
    {
        /// <summary>
        /// A false __result means the AOE did not register the hit, and an AOE with an owner is
        /// left to the other credit paths.
        /// </summary>
        private static void Postfix(Aoe __instance, Character ___m_owner, Collider collider, bool __result)
        {
            try
            {
                if (!__result || ___m_owner != null || collider == null)
                {
                    return;
                }

                // FindHitObject maps the collider to its object; any object without a Player
                // component is ignored.
                Player player = Projectile.FindHitObject(collider)?.GetComponent<Player>();
                if (player == null || __instance.GetComponentInParent<Fireplace>() != null)
                {
                    return;
                }

                if (TrapSources.TryGetSource(__instance, out TrapSource source))
                {
                    TrapSources.Deliver(player, source);
                }
            }
            catch (System.Exception ex)
            {
                Log.Error("AoeTrapHitPatch failed: " + ex);
            }
        }
    }

    /// <summary>
    /// Remembers the trap source of the projectile a turret has just fired.
    /// </summary>
    [HarmonyPatch(typeof(Turret), "ShootProjectile")]
    internal static class TurretShootPatch
    {
        /// <summary>
        /// Read in a postfix, so m_lastProjectile is the projectile this call just fired.
        /// </summary>
        private static void Postfix(Turret __instance, GameObject ___m_lastProjectile)
        {
            try
            {
                if (___m_lastProjectile != null
                    && TrapSources.TryGetSource(__instance, out TrapSource source))
                {
                    TrapSources.RememberProjectile(___m_lastProjectile, source);
                }
            }
            catch (System.Exception ex)
            {
                Log.Error("TurretShootPatch failed: " + ex);
            }
        }
    }

    [HarmonyPatch(typeof(Projectile), "OnHit")]
    internal static class TurretBoltHitPatch
    {
        /// <summary>
        /// A prefix, so the lookup happens before vanilla OnHit runs.
        /// </summary>
        private static void Prefix(Projectile __instance, Collider collider)
        {
            try
            {
                if (collider == null)
                {
                    return;
                }

                Player player = Projectile.FindHitObject(collider)?.GetComponent<Player>();
                if (player == null)
                {
                    return;
                }

                // Only projectiles remembered by TurretShootPatch have a source; any other
                // projectile delivers nothing.
                if (TrapSources.TryTakeProjectile(__instance.gameObject, out TrapSource source))
                {
                    TrapSources.Deliver(player, source);
                }
            }
            catch (System.Exception ex)
            {
                Log.Error("TurretBoltHitPatch failed: " + ex);
            }
        }
    }
}
