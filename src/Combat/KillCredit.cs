/*
 * Answers the two questions the death path asks: was the local player In Combat, and who gets the
 * kill. CombatRules.UsePvprtDebuff picks what decides the first. The killer always comes from the
 * ledger's last attacker, whichever system decides combat.
 */
using BepInEx.Bootstrap;
using SkillSteal.Compat;
using SkillSteal.Core;

namespace SkillSteal.Combat;

// Whether the local player is In Combat, and who the kill credit goes to.
//
// With PvP Respawn Timer's debuff in use, In Combat means that debuff is present;
// otherwise it is kept in ModState.Ledger.
internal static class KillCredit
{
    // True while the local player counts as being in combat, from the point of
    // view of whichever system is in charge.
    public static bool IsInCombat(Player? player)
    {
        if (player == null) return false;
        if (CombatRules.UsePvprtDebuff)
        {
            var sem = player.GetSEMan();
            // A missing SEMan counts as not In Combat.
            return sem != null && sem.HaveStatusEffect(PvPRespawnTimerCompat.InCombatHash);
        }

        // A null player never gets here; it returned false above.
        return ModState.Ledger.IsInCombat;
    }

    public static string Describe()
    {
        return CombatRules.UsePvprtDebuff
            ? "PvP Respawn Timer's In Combat debuff"
            : "Skill Steal's ledger";
    }

    // The last attacker the ledger recorded.
    public static AttackerInfo? CurrentKiller => ModState.Ledger.LastAttacker;
}
