/*
 * Builds the text of the steal log: a daily file name and three line kinds, KILL, STEAL and
 * STEAL-TIMEOUT. Each line starts with a millisecond timestamp and the death id in DeathIds.Format
 * form, so the lines of one death can be matched up. Names pass through TextSanitizer.ForLog, and
 * dates and coordinates use the invariant culture.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace SkillSteal.Core
{
    /// <summary>
    /// Formatting of the lines of the steal log, kept apart from the file writing.
    /// </summary>
    public static class StealLogFormat
    {
        /// <summary>Folder name of the log.</summary>
        public const string FolderName = "SkillSteal";

        /// <summary>
        /// One file per local calendar day, named with the yyyy-MM-dd pattern.
        /// </summary>
        public static string FileName(DateTime localTime) => "steal-" + localTime.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + ".log";

        /// <summary>The KILL line of a kill event packet.</summary>
        public static string KillLine(DateTime localTime, KillEventPacket packet)
        {
            // Positions are printed with one decimal, e.g. 12.34 prints as 12.3.
            return Stamp(localTime) + " KILL  death=" + DeathIds.Format(packet.DeathId) + " "
                + $"victim=\"{TextSanitizer.ForLog(packet.VictimName)}\" ({packet.VictimId}) "
                + $"killer=\"{TextSanitizer.ForLog(packet.KillerName)}\" ({packet.KillerId}) "
                + $"source={packet.Source} finalBlow={packet.FinalBlow} "
                + string.Format(CultureInfo.InvariantCulture, "pos=({0:0.0}, {1:0.0}, {2:0.0})", packet.X, packet.Y, packet.Z);
        }

        /// <summary>The STEAL line of a death.</summary>
        public static string StealLine(DateTime localTime, long deathId, string victimName, long victimId, string killerName, long killerId, IEnumerable<StolenSkillEntry> skills, GrantOutcome outcome)
        {
            return Stamp(localTime) + " STEAL death=" + DeathIds.Format(deathId) + " "
                + $"victim=\"{TextSanitizer.ForLog(victimName)}\" ({victimId}) "
                + $"killer=\"{TextSanitizer.ForLog(killerName)}\" ({killerId}) "
                + "skills=" + SkillList(skills) + " granted=" + Granted(outcome);
        }

        /// <summary>The STEAL-TIMEOUT line for a kill whose victim never answered.</summary>
        public static string TimeoutLine(DateTime localTime, long deathId, string victimName, long victimId)
        {
            return Stamp(localTime) + " STEAL-TIMEOUT death=" + DeathIds.Format(deathId) + " "
                + $"victim=\"{TextSanitizer.ForLog(victimName)}\" ({victimId}): no reply from the victim";
        }

        /// <summary>Skill list of a line, one token each so the file stays greppable.</summary>
        public static string SkillList(IEnumerable<StolenSkillEntry> skills)
        {
            var parts = new List<string>();
            if (skills != null)
            {
                foreach (StolenSkillEntry skill in skills)
                {
                    // Commas become ; and spaces become _ so each skill stays one token in the
                    // comma-separated list, e.g. a name like "Axe Work" prints as Axe_Work; an
                    // empty name prints the numeric type instead.
                    parts.Add(string.IsNullOrEmpty(skill.Name) ? skill.Type.ToString(CultureInfo.InvariantCulture) : TextSanitizer.ForLog(skill.Name).Replace(',', ';').Replace(' ', '_'));
                }
            }
            // An empty or null list prints none, so the field is never blank.
            return parts.Count == 0 ? "none" : string.Join(",", parts);
        }

        public static string Granted(GrantOutcome outcome)
        {
            // Any outcome other than Granted and KillerOffline, including undefined values, is
            // logged as nothing stolen.
            switch (outcome)
            {
                case GrantOutcome.Granted: return "yes";
                case GrantOutcome.KillerOffline: return "no(killer offline)";
                default: return "no(nothing stolen)";
            }
        }

        /// <summary>
        /// Millisecond precision, e.g. 13:05:09.042, orders events within the same second.
        /// </summary>
        private static string Stamp(DateTime localTime) => localTime.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture);
    }
}
