/*
 * Does the level arithmetic behind a steal. PickTop filters the victim's snapshots to stealable
 * skills and orders them with CompareForSteal. PlanLoss turns the top ones into one-level losses,
 * and GainLevel applies a one-level gain. Both LoseLevel and GainLevel keep the fill fraction of
 * the progress bar, computed by Progress against NextLevelRequirement, so a half-filled bar stays
 * half filled at the new level.
 */
using System;
using System.Collections.Generic;

namespace SkillSteal.Core
{
    /// <summary>Copy of a victim skill at the moment of the steal.</summary>
    public struct SkillSnapshot
    {
        public int Type;
        public string Name;
        public float Level;
        /// <summary>
        /// Progress towards the next level, in the same units as NextLevelRequirement.
        /// </summary>
        public float Accumulator;

        public SkillSnapshot(int type, string name, float level, float accumulator)
        {
            Type = type;
            Name = name ?? string.Empty;
            Level = level;
            Accumulator = accumulator;
        }

        public override string ToString() =>
            $"{Name} {Level:0.##} ({SkillMath.Progress(Level, Accumulator):P0})";
    }

    /// <summary>A planned level change.</summary>
    public struct SkillChange
    {
        public SkillSnapshot Before;
        public SkillSnapshot After;

        /// <summary>True when no level can be gained because the skill is already at the maximum.</summary>
        public bool Capped;

        public SkillChange(SkillSnapshot before, SkillSnapshot after, bool capped)
        {
            Before = before;
            After = after;
            Capped = capped;
        }

        public override string ToString() =>
            Capped ? $"{Before} (capped)" : $"{Before} -> {After}";
    }

    /// <summary>
    /// Pure skill level math: level requirements, progress, which skills are taken and
    /// how a level is lost or gained.
    /// </summary>
    public static class SkillMath
    {
        public const float MaxLevel = 100f;
        public const float MinStealableLevel = 1f;

        public const int NoneType = 0;
        public const int AllType = 999;

        /// <summary>
        /// Accumulator needed to reach the next whole level:
        /// <code>Floor(level + 1) ^ 1.5 * 0.5 + 0.5</code>.
        /// </summary>
        public static float NextLevelRequirement(float level) => (float)(Math.Pow(Math.Floor(level + 1f), 1.5) * 0.5 + 0.5);

        /// <summary>
        /// Fill fraction towards the next level, clamped to 0..1.  0 at the maximum level.
        /// </summary>
        public static float Progress(float level, float accumulator)
        {
            if (level >= MaxLevel)
            {
                return 0f;
            }
            // Example: level 10 needs Floor(11)^1.5*0.5+0.5 ≈ 18.74, so an accumulator of 9.37
            // gives 0.5; the requirement is at least 1 for any level of 0 or more, so the divisor
            // is never zero there.
            float value = accumulator / NextLevelRequirement(level);
            // A NaN or negative accumulator reads as an empty bar, and overfill is capped at a
            // full one.
            if (float.IsNaN(value) || value < 0f)
            {
                return 0f;
            }
            return value > 1f ? 1f : value;
        }

        /// <summary>Type 0 (none) and type 999 (all) are trackers, not real skills.</summary>
        public static bool IsRealSkill(int type) => type != NoneType && type != AllType;

        /// <summary>
        /// A real skill at <see cref="MinStealableLevel"/> or above.
        /// </summary>
        public static bool IsStealable(SkillSnapshot skill) => IsRealSkill(skill.Type) && skill.Level >= MinStealableLevel;

        /// <summary>
        /// The skills a player can lose, top <paramref name="count"/> by level with the most
        /// advanced one first.  Ties fall back to progress into the next level, then to the
        /// name and finally to the type, so the pick does not depend on input order.
        /// </summary>
        public static List<SkillSnapshot> PickTop(IEnumerable<SkillSnapshot> skills, int count)
        {
            var eligible = new List<SkillSnapshot>();
            if (skills != null)
            {
                foreach (SkillSnapshot skill in skills)
                {
                    if (IsStealable(skill))
                    {
                        eligible.Add(skill);
                    }
                }
            }
            eligible.Sort(CompareForSteal);
            if (count < eligible.Count)
            {
                // A count of 0 or less empties the list; e.g. count 0 with 3 eligible skills
                // removes all 3 starting at index 0.
                eligible.RemoveRange(Math.Max(0, count), eligible.Count - Math.Max(0, count));
            }
            return eligible;
        }

        /// <summary>
        /// Drops one level and keeps the fill fraction of the bar towards the next level.
        /// </summary>
        public static SkillChange LoseLevel(SkillSnapshot skill)
        {
            // Example: level 10 with accumulator 9.37 has progress 0.5; the new level 9 needs
            // Floor(10)^1.5*0.5+0.5 ≈ 16.31, so the accumulator becomes about 8.16.
            float progress = Progress(skill.Level, skill.Accumulator);
            // Clamped at 0, though PickTop only offers skills at level 1 or above.
            float level = Math.Max(0f, skill.Level - 1f);
            float accumulator = level >= MaxLevel ? 0f : progress * NextLevelRequirement(level);
            return new SkillChange(skill, new SkillSnapshot(skill.Type, skill.Name, level, accumulator), false);
        }

        /// <summary>
        /// Adds one level and keeps the fill fraction of the bar; at the maximum level the
        /// change is marked capped and nothing moves.
        /// </summary>
        public static SkillChange GainLevel(SkillSnapshot skill)
        {
            // At 100 or above nothing changes: Before equals After and Capped is set.
            if (skill.Level >= MaxLevel)
            {
                return new SkillChange(skill, skill, true);
            }
            float progress = Progress(skill.Level, skill.Accumulator);
            // A fractional level such as 99.5 is capped at 100 instead of going to 100.5.
            float level = Math.Min(MaxLevel, skill.Level + 1f);
            // Reaching the maximum leaves an empty bar, e.g. 99 with progress 0.7 becomes 100 with
            // accumulator 0.
            float accumulator = level >= MaxLevel ? 0f : progress * NextLevelRequirement(level);
            return new SkillChange(skill, new SkillSnapshot(skill.Type, skill.Name, level, accumulator), false);
        }

        /// <summary>Plans the death loss: the top <paramref name="count"/> skills, one level each.</summary>
        public static List<SkillChange> PlanLoss(IEnumerable<SkillSnapshot> skills, int count)
        {
            var changes = new List<SkillChange>();
            foreach (SkillSnapshot skill in PickTop(skills, count))
            {
                changes.Add(LoseLevel(skill));
            }
            return changes;
        }

        /// <summary>
        /// The skill comparator for a steal: more advanced first, then closer to the next
        /// level, then by name, then by type.
        /// </summary>
        public static int CompareForSteal(SkillSnapshot a, SkillSnapshot b)
        {
            // The arguments are swapped so higher levels sort first, and progress is compared the
            // same way, while name and type sort ascending.
            int byLevel = b.Level.CompareTo(a.Level);
            if (byLevel != 0)
            {
                return byLevel;
            }
            // Example: two level 20 skills with progress 0.8 and 0.3 put the 0.8 one first.
            int byProgress = Progress(b.Level, b.Accumulator).CompareTo(Progress(a.Level, a.Accumulator));
            if (byProgress != 0)
            {
                return byProgress;
            }
            // Ordinal name comparison and then type make the order total, so equal levels and
            // progress still give one fixed pick.
            int byName = string.CompareOrdinal(a.Name, b.Name);
            return byName != 0 ? byName : a.Type.CompareTo(b.Type);
        }
    }
}
