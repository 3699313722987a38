/*
 * Tracks who gets credit for this character's death. RecordHit stores the attacker and opens a
 * crediting window whose length is read from the duration delegate at each hit, and IsInCombat and
 * Remaining measure that window on the clock. A separate per-kind table remembers the owner of
 * each damage over time effect. Both paths ignore the local player once SelfPlayerId is set, and
 * Reset wipes all of it.
 */
using System;
using System.Collections.Generic;

namespace SkillSteal.Core
{
    /// <summary>
    /// Pure combat state.  Credits the last counted hit inside a time window and remembers
    /// who applied each damage over time effect.
    /// </summary>
    public sealed class CombatLedger
    {
        private readonly IClock _clock;
        /// <summary>
        /// Read on every counted hit, so a changed setting applies from the next hit on.
        /// </summary>
        private readonly Func<double> _combatDuration;
        /// <summary>
        /// Kept apart from LastAttacker, so a plain hit never changes who owns an effect.
        /// </summary>
        private readonly Dictionary<DotKind, AttackerInfo> _dotOwners = new Dictionary<DotKind, AttackerInfo>();

        public CombatLedger(IClock clock, Func<double> combatDuration)
        {
            _clock = clock ?? throw new ArgumentNullException(nameof(clock));
            _combatDuration = combatDuration ?? throw new ArgumentNullException(nameof(combatDuration));
        }

        /// <summary>Player ID of the local player, 0 when unknown.</summary>
        public long SelfPlayerId { get; set; }

        /// <summary>The attacker of the last hit that counted, or null.</summary>
        public AttackerInfo LastAttacker { get; private set; }

        /// <summary>Clock time at which combat credit runs out.</summary>
        public double CombatEndsAt { get; private set; }

        /// <summary>True while the last hit is still inside the crediting window.</summary>
        public bool IsInCombat => LastAttacker != null && _clock.Now < CombatEndsAt;

        /// <summary>Seconds of combat credit left, 0 when not in combat.</summary>
        public double Remaining => IsInCombat ? CombatEndsAt - _clock.Now : 0.0;

        /// <summary>
        /// A hit was received.  Ignored when the attacker is the local player, so self hits
        /// stay credit-less.  Returns true when the hit was counted.
        /// </summary>
        public bool RecordHit(AttackerInfo attacker)
        {
            if (attacker == null || IsSelf(attacker))
            {
                return false;
            }
            LastAttacker = attacker;
            // A negative duration is clamped to 0; e.g. a 15 second duration at clock 100 gives
            // CombatEndsAt 115, and IsInCombat turns false once Now reaches 115.
            CombatEndsAt = _clock.Now + Math.Max(0.0, _combatDuration());
            return true;
        }

        /// <summary>Records who put a damage over time effect on this character.</summary>
        public bool SetDotOwner(DotKind kind, AttackerInfo owner)
        {
            if (owner == null || IsSelf(owner))
            {
                return false;
            }
            // One owner per kind: a later owner of the same kind replaces the earlier one.
            _dotOwners[kind] = owner;
            return true;
        }

        /// <summary>
        /// Owner of a damage over time effect, or a false return when no owner is recorded.
        /// </summary>
        public bool TryGetDotOwner(DotKind kind, out AttackerInfo owner) => _dotOwners.TryGetValue(kind, out owner);

        /// <summary>Drops the owner record, for example when the effect wore off.</summary>
        public void ClearDotOwner(DotKind kind) => _dotOwners.Remove(kind);

        /// <summary>Forgets everything.</summary>
        public void Reset()
        {
            LastAttacker = null;
            CombatEndsAt = 0.0;
            _dotOwners.Clear();
        }

        private bool IsSelf(AttackerInfo attacker)
        {
            // While SelfPlayerId is 0 nobody counts as self, so every non-null attacker is
            // recorded.
            return SelfPlayerId != 0 && attacker.PlayerId == SelfPlayerId;
        }
    }
}
