namespace SkillSteal.Core
{
    /// <summary>
    /// A fact about one hit: who is attacking, and how. Nothing here knows
    /// about Harmony, ZDOs or the network.
    /// </summary>
    public struct AttackFacts
    {
        /// <summary>The attacker is a player (the HitData's own attacker).</summary>
        public long PlayerId;
        public string PlayerName;

        /// <summary>The attacker is a creature - tamed pet or summon.</summary>
        public long CreatureOwnerId;
        public string CreatureOwnerName;
        /// <summary>Summoned rather than tamed.</summary>
        public bool CreatureIsSummon;

        /// <summary>The attacker is a trap or defence - the hitter's creator tag.</summary>
        public long PieceCreatorId;
        public string PieceCreatorName;

        /// <summary>Damage-over-time tick: resolved from the victim's ledger,
        /// never from the missing attacker.</summary>
        public bool IsDotTick;
        public DotKind DotKind;

        /// <summary>A player hitting with their own hands or weapon.</summary>
        public static AttackFacts FromPlayer(long playerId, string name)
        {
            return new AttackFacts { PlayerId = playerId, PlayerName = name };
        }

        /// <summary>This hit belongs to the given pet or summon's owner.</summary>
        public static AttackFacts FromCreatureOwner(long ownerId, string ownerName, bool isSummon)
        {
            return new AttackFacts
            {
                CreatureOwnerId = ownerId,
                CreatureOwnerName = ownerName,
                CreatureIsSummon = isSummon
            };
        }

        public static AttackFacts FromPiece(long creatorId, string creatorName)
        {
            return new AttackFacts { PieceCreatorId = creatorId, PieceCreatorName = creatorName };
        }

        public static AttackFacts FromDotTick(DotKind kind)
        {
            return new AttackFacts { IsDotTick = true, DotKind = kind };
        }
    }

    /// <summary>
    /// Counting choices per attacker kind: damage over time, traps, tames and
    /// summons.
    /// </summary>
    public struct AttributionSettings
    {
        public bool CountDamageOverTime;
        public bool CountTrapsAndDefenses;
        public bool CountTames;
        public bool CountSummons;

        public static AttributionSettings All
        {
            get
            {
                return new AttributionSettings
                {
                    CountDamageOverTime = true,
                    CountTrapsAndDefenses = true,
                    CountTames = true,
                    CountSummons = true
                };
            }
        }
    }

    /// <summary>
    /// Who killed the victim. Pure: facts in, attacker out.
    /// </summary>
    public static class Attribution
    {
        /// <summary>
        /// Resolves the attacker from one hit's facts. No kind ever names the
        /// victim as their own killer, and kinds switched off in the settings
        /// resolve to nobody.
        /// </summary>
        public static AttackerInfo Resolve(
            AttackFacts facts,
            long victimPlayerId,
            AttributionSettings settings,
            CombatLedger ledger,
            double now)
        {
            if (facts.PlayerId != 0)
            {
                // Reflected hits, self-crits and odd damage occasionally name
                // the victim themselves - a steal of your own skills is
                // absurd.
                if (!IsVictim(facts.PlayerId, victimPlayerId))
                    return new AttackerInfo(facts.PlayerId, facts.PlayerName, AttackSource.Direct, now);
                return null;
            }

            if (facts.CreatureOwnerId != 0)
            {
                var counted = facts.CreatureIsSummon ? settings.CountSummons : settings.CountTames;
                if (!counted || IsVictim(facts.CreatureOwnerId, victimPlayerId))
                    return null;
                var source = facts.CreatureIsSummon ? AttackSource.Summon : AttackSource.Tame;
                return new AttackerInfo(facts.CreatureOwnerId, facts.CreatureOwnerName, source, now);
            }

            if (facts.PieceCreatorId != 0)
            {
                if (!settings.CountTrapsAndDefenses || IsVictim(facts.PieceCreatorId, victimPlayerId))
                    return null;
                return new AttackerInfo(facts.PieceCreatorId, facts.PieceCreatorName,
                    AttackSource.Trap, now);
            }

            if (facts.IsDotTick)
            {
                if (!settings.CountDamageOverTime || ledger == null
                    || !ledger.TryGetDotOwner(facts.DotKind, out var owner))
                    return null;
                // A DoT the victim applied to themselves counts for nobody.
                if (!IsVictim(owner.PlayerId, victimPlayerId))
                    return owner.With(AttackSource.DamageOverTime, now);
                return null;
            }

            return null;
        }

        private static bool IsVictim(long playerId, long victimPlayerId)
        {
            return victimPlayerId != 0 && playerId == victimPlayerId;
        }
    }
}
