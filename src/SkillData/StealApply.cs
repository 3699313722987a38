/*
 * Applies an accepted steal to the local game's skills, on the victim's client through ApplyLoss
 * and on the killer's through ApplyGain. ApplyLoss plans the loss from a snapshot via
 * SkillMath.PlanLoss, writes each planned change to the live skill and returns the entries it
 * actually lowered, the StolenSkillEntry shape that ApplyGain later reads from a grant. ApplyGain
 * raises each listed skill of the killer by one SkillMath.GainLevel step, computed from the
 * killer's own level and accumulator. Both methods build one banner and one log line per processed
 * skill and show all banners together once the loop ends.
 */
using System;
using System.Collections.Generic;
using SkillSteal.Core;
using SkillSteal.UI;

namespace SkillSteal.SkillData
{
    /// <summary>
    /// The one place a steal touches the game's skills: the victim's planned loss (SkillMath.PlanLoss) and the
    /// killer's gain of one step per stolen skill (SkillMath.GainLevel), each shown as a banner.
    /// </summary>
    internal static class StealApply
    {
        /// <summary>
        /// The result lists only skills that were really written; a planned skill missing at write
        /// time is skipped, so the result can be shorter than the plan, and an empty plan yields an
        /// empty list.
        /// </summary>
        public static List<StolenSkillEntry> ApplyLoss(Player player, StealRequest request)
        {
            string deathId = DeathIds.Format(request.DeathId);
            Log.Debug($"[victim] Levels after vanilla's death penalty (death {deathId}): {SkillAccess.Describe(player)}");

            // Never take more levels than a packet can carry, whatever the request asks for.
            int loss = Math.Min(request.Count, HandshakePackets.MaxEntries);
            // Planning reads a snapshot taken before any write, so lowering one skill cannot
            // change how the others are chosen.
            List<SkillChange> changes = SkillMath.PlanLoss(SkillAccess.Snapshot(player), loss);

            var applied = new List<StolenSkillEntry>(changes.Count);
            var banners = new List<StealBanner>(changes.Count);
            var lines = new List<string>(changes.Count);
            foreach (SkillChange change in changes)
            {
                // The plan works on snapshot data, so the live skill is looked up again by type
                // before it is written.
                Skills.Skill skill = SkillAccess.Find(player, change.Before.Type);
                if (skill == null)
                {
                    Log.Warning($"[victim] {change.Before.Name} vanished before it could be lowered; skipped");
                    continue;
                }

                SkillAccess.Write(skill, change.After);
                // The entry stores the victim's new level, not the number of levels taken.
                applied.Add(new StolenSkillEntry(change.Before.Type, change.Before.Name, change.After.Level));
                banners.Add(StealBanner.For(player, change.Before.Type, BannerKind.Lose, request.KillerName));
                lines.Add(change.ToString());
            }

            Log.Info(applied.Count == 0
                ? $"Steal by {request.KillerName} (death {deathId}): nothing to take (no skill at level 1+)"
                : $"Steal by {request.KillerName} (death {deathId}): lost {applied.Count} level(s): {string.Join("; ", lines)}");
            Log.Debug($"[victim] Levels after the steal (death {deathId}): {SkillAccess.Describe(player)}");
            // Banners are shown only after every write and both log lines.
            StealBanners.Show(banners);
            return applied;
        }

        /// <summary>
        /// Each entry is worth one GainLevel step; entry.VictimLevelAfter is never read, so the
        /// killer's own level decides the gain.
        /// </summary>
        public static void ApplyGain(Player player, StealGrant grant)
        {
            string deathId = DeathIds.Format(grant.DeathId);
            var banners = new List<StealBanner>(grant.Skills.Count);
            var lines = new List<string>(grant.Skills.Count);

            foreach (StolenSkillEntry entry in grant.Skills)
            {
                // A skill this game doesn't know is skipped rather than created.
                if (SkillAccess.GetDef(player, entry.Type) == null)
                {
                    Log.Info($"[killer] Skipped {entry.Name} ({entry.Type}) from {grant.VictimName}: this game doesn't know that skill");
                    continue;
                }

                Skills.Skill skill = SkillAccess.FindOrCreate(player, entry.Type);
                if (skill == null)
                {
                    Log.Warning($"[killer] Could not create {entry.Name} ({entry.Type}); skipped");
                    continue;
                }

                var type = (Skills.SkillType)entry.Type;
                // The snapshot's name is the enum name of the numeric type, not entry.Name.
                SkillChange change = SkillMath.GainLevel(new SkillSnapshot(entry.Type, type.ToString(), skill.m_level, skill.m_accumulator));
                // A capped skill is left unwritten but still gets a Capped banner and a log line.
                if (!change.Capped)
                {
                    SkillAccess.Write(skill, change.After);
                    // Rebalancing runs only after a real write, so a capped skill never triggers
                    // it.
                    SkillAccess.RebalanceAfterGain(player, entry.Type);
                }

                banners.Add(StealBanner.For(player, entry.Type, change.Capped ? BannerKind.Capped : BannerKind.Gain, grant.VictimName));
                lines.Add(change.ToString());
            }

            Log.Info($"Stole from {grant.VictimName} (death {deathId}): " + (lines.Count == 0 ? "nothing" : string.Join("; ", lines)));
            StealBanners.Show(banners);
        }
    }
}
