/*
 * Credits burn, spirit and poison ticks to the player who applied them. NotePending remembers the
 * attacker of the latest hit and the damage-over-time kinds it carries. CommitPending then fills
 * the ledger's owner slot only for kinds whose effect the player holds, binding each slot to that
 * exact effect instance. On a later hit with no attacker, KindToCredit maps the hit type to a kind
 * and returns it only while its bound instance is still present, pruning ended slots first. All
 * state is static; Reset clears it.
 */
using System.Collections.Generic;
using SkillSteal.Core;
using SkillSteal.Patches;

namespace SkillSteal.Combat;

// Who is currently set alight / poisoned / spirit-burned. The three damage-over-time
// kinds are tracked as per-kind owner slots on the ledger.
//
// Two jobs:
//   1. When a hit lands with no attacker, decide whether it is a DoT tick, and if so
//      credit the slot's owner.
//   2. Remember which effect instance in the player's SEMan a slot was filled with,
//      so the slot is released when that instance is no longer the one present.
internal static class DotTracker
{
    /// <summary>
    /// The fixed order PruneEnded checks the kinds in.
    /// </summary>
    private static readonly DotKind[] Kinds = { DotKind.Fire, DotKind.Spirit, DotKind.Poison };

    // The attacker from the most recent hit, with the DoT kinds that hit carries.
    // Consumed by CommitPending, so a slot is only filled for an effect the player
    // actually holds.
    private static AttackerInfo? _pendingAttacker;
    private static readonly List<DotKind> PendingKinds = new List<DotKind>(3);

    // The effect instances our slots were filled with.
    private static readonly Dictionary<DotKind, StatusEffect> BoundInstances =
        new Dictionary<DotKind, StatusEffect>();

    /// <summary>
    /// Every call first drops the previous pending state, so only the latest hit can ever be
    /// committed. A null hit or attacker leaves nothing pending.
    /// </summary>
    public static void NotePending(HitData? hit, AttackerInfo? attacker)
    {
        PendingKinds.Clear();
        _pendingAttacker = null;
        if (hit == null || attacker == null) return;

        // A kind counts when the hit carries its damage or its status effect.
        if (hit.m_damage.m_fire > 0f || hit.m_statusEffectHash == SEMan.s_statusEffectBurning)
            PendingKinds.Add(DotKind.Fire);
        // A hit can carry several kinds, e.g. fire plus poison damage adds both.
        if (hit.m_damage.m_spirit > 0f || hit.m_statusEffectHash == SEMan.s_statusEffectSpirit)
            PendingKinds.Add(DotKind.Spirit);
        if (hit.m_damage.m_poison > 0f || hit.m_statusEffectHash == SEMan.s_statusEffectPoison)
            PendingKinds.Add(DotKind.Poison);

        // The attacker is kept only when some kind matched, which is exactly what CommitPending
        // tests.
        if (PendingKinds.Count > 0) _pendingAttacker = attacker;
    }

    // Fills each pending kind's slot if the player now holds that effect.
    public static void CommitPending(Player? local)
    {
        // With nothing pending or no player, the kinds are still cleared so no stale entry reaches
        // a later commit.
        if (_pendingAttacker == null || local == null)
        {
            PendingKinds.Clear();
            return;
        }

        var sem = local.GetSEMan();
        foreach (var kind in PendingKinds)
        {
            // A kind whose effect the player does not hold is skipped, even though the hit carried
            // it.
            var effect = sem?.GetStatusEffect(HashOf(kind));
            if (effect == null) continue;

            // Binding follows SetDotOwner's answer; when the ledger refuses, the earlier binding
            // for that kind stays.
            if (ModState.Ledger.SetDotOwner(kind, _pendingAttacker))
            {
                // Keeping the instance itself lets PruneEnded notice when this effect ends or a
                // new one replaces it.
                BoundInstances[kind] = effect;
                Log.Debug($"{kind} on you now credits {_pendingAttacker.Name}");
            }
        }

        PendingKinds.Clear();
        _pendingAttacker = null;
    }

    // The DoT kind an attacker-less hit belongs to, if its slot is still live.
    // Null means handle it by hit type alone.
    public static DotKind? KindToCredit(Player? local, HitData? hit)
    {
        // Hits that carry an attacker are credited as ordinary hits and never treated as ticks.
        if (local == null || hit == null || hit.HaveAttacker()) return null;

        DotKind? kind = null;
        // A burning hit with fire damage above 0 maps to Fire, one with only spirit damage maps to
        // Spirit, and one with neither returns null.
        if (hit.m_hitType == HitData.HitType.Burning)
        {
            // Fire and spirit burn share the burning hit type; the damage type tells them apart.
            if (hit.m_damage.m_fire > 0f) kind = DotKind.Fire;
            else if (hit.m_damage.m_spirit > 0f) kind = DotKind.Spirit;
        }
        else if (hit.m_hitType == HitData.HitType.Poisoned)
        {
            kind = DotKind.Poison;
        }
        if (kind == null) return null;

        // Slots are pruned lazily here, when a tick arrives, rather than on a timer.
        PruneEnded(local);
        // With no bound instance there is no owner to credit, so the hit falls back to its hit
        // type.
        if (!BoundInstances.ContainsKey(kind.Value)) return null;

        return kind;
    }

    public static void Reset()
    {
        PendingKinds.Clear();
        _pendingAttacker = null;
        BoundInstances.Clear();
    }

    // A slot lives exactly as long as the effect instance we filled it with: a kind
    // whose recorded instance is no longer the one in the player's SEMan is over.
    private static void PruneEnded(Player local)
    {
        var sem = local.GetSEMan();
        foreach (var kind in Kinds)
        {
            // Compared by reference: no effect, or a different object under the same hash, ends
            // the slot.
            if (BoundInstances.TryGetValue(kind, out var bound) &&
                !ReferenceEquals(sem?.GetStatusEffect(HashOf(kind)), bound))
            {
                BoundInstances.Remove(kind);
                // Binding and ledger slot are always cleared together, so the two stay in step.
                ModState.Ledger.ClearDotOwner(kind);
            }
        }
    }

    private static int HashOf(DotKind kind)
    {
        switch (kind)
        {
            case DotKind.Fire: return SEMan.s_statusEffectBurning;
            case DotKind.Spirit: return SEMan.s_statusEffectSpirit;
            // Poison is the default branch, so any other kind value maps to the poison hash.
            default: return SEMan.s_statusEffectPoison;
        }
    }
}
