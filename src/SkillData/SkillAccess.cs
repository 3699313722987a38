/*
 * Reads and writes a player's Skills, calling three Skills methods that take a SkillType through
 * reflection, looked up once when the type is first used. Snapshot copies each skill's type, name,
 * level and accumulator into SkillSnapshot values, Find and FindOrCreate locate a live
 * Skills.Skill, and Write puts a snapshot's level and accumulator back onto one.
 * RebalanceAfterGain calls the game's rebalance after a gain only when the skill cap is on. A null
 * player or a method that wasn't found gives null, an empty list, or no change, instead of an
 * exception.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using SkillSteal.Core;
using UnityEngine;

namespace SkillSteal.SkillData
{
    /// <summary>
    /// Reads and writes a player's skills in game terms. Always move both Level and Accumulator
    /// together so the skill keeps its displayed XP.
    /// </summary>
    internal static class SkillAccess
    {
        /// <summary>
        /// Each field is null when its lookup failed, and every caller checks for that before
        /// Invoke.
        /// </summary>
        private static readonly MethodInfo GetSkillDefMethod = FindMethod("GetSkillDef");
        private static readonly MethodInfo GetSkillMethod = FindMethod("GetSkill");
        private static readonly MethodInfo RebalanceSkillsMethod = FindMethod("RebalanceSkills");

        /// <summary>
        /// Makes the missing-method warning appear only once per run.
        /// </summary>
        private static bool _warnedRebalance;

        public static List<SkillSnapshot> Snapshot(Player player)
        {
            List<SkillSnapshot> result = new List<SkillSnapshot>();
            Skills skills = player != null ? player.GetSkills() : null;
            if (skills == null)
            {
                return result;
            }

            foreach (Skills.Skill skill in skills.GetSkillList())
            {
                // Entries without skill info are skipped, since their type can't be read.
                if (skill?.m_info == null)
                {
                    continue;
                }

                Skills.SkillType type = skill.m_info.m_skill;
                // The type is kept as an int next to its enum name, so callers can store and
                // compare it without the enum.
                result.Add(new SkillSnapshot((int)type, type.ToString(), skill.m_level, skill.m_accumulator));
            }

            return result;
        }

        public static Skills.SkillDef GetDef(Player player, int type)
        {
            Skills skills = player != null ? player.GetSkills() : null;
            if (skills == null || GetSkillDefMethod == null)
            {
                return null;
            }

            // The as cast turns a null or wrongly typed result into null.
            return GetSkillDefMethod.Invoke(skills, new object[] { (Skills.SkillType)type }) as Skills.SkillDef;
        }

        public static Sprite Icon(Player player, int type) => GetDef(player, type)?.m_icon;

        /// <summary>Localized skill name ("$skill_x" token); the raw enum name if the token can't be resolved.</summary>
        public static string DisplayName(int type)
        {
            string enumName = ((Skills.SkillType)type).ToString();
            if (Localization.instance == null)
            {
                return enumName;
            }

            // For the Swords type the token is "$skill_swords"; a result that is empty or starts
            // with '[' counts as unresolved, and the enum name is returned instead.
            string localized = Localization.instance.Localize("$skill_" + enumName.ToLowerInvariant());
            return !string.IsNullOrEmpty(localized) && !localized.StartsWith("[") ? localized : enumName;
        }

        public static Skills.Skill Find(Player player, int type)
        {
            Skills skills = player != null ? player.GetSkills() : null;
            // Matches on the enum value as an int and returns null when the player's list has no
            // such skill.
            return skills?.GetSkillList().Find(s => s?.m_info != null && (int)s.m_info.m_skill == type);
        }

        public static Skills.Skill FindOrCreate(Player player, int type)
        {
            Skills.Skill skill = Find(player, type);
            if (skill != null)
            {
                return skill;
            }

            // A definition must exist before GetSkill is invoked, so a type with no definition
            // returns null instead of making the call.
            if (GetDef(player, type) == null || GetSkillMethod == null)
            {
                return null;
            }

            return GetSkillMethod.Invoke(player.GetSkills(), new object[] { (Skills.SkillType)type }) as Skills.Skill;
        }

        public static void Write(Skills.Skill skill, SkillSnapshot value)
        {
            // No range or cap is applied here; callers supply the values and call
            // RebalanceAfterGain after a gain.
            skill.m_level = value.Level;
            skill.m_accumulator = value.Accumulator;
        }

        /// <summary>
        /// When the optional skill cap is on, re-spread the player's skills after a level was
        /// added, so gains that would break the total respect the cap.
        /// </summary>
        public static void RebalanceAfterGain(Player player, int type)
        {
            Skills skills = player != null ? player.GetSkills() : null;
            // Does nothing unless m_useSkillCap is set on the player's Skills.
            if (skills == null || !skills.m_useSkillCap)
            {
                return;
            }

            if (RebalanceSkillsMethod == null)
            {
                if (!_warnedRebalance)
                {
                    _warnedRebalance = true;
                    Log.Warning("Skills.RebalanceSkills not found: the total skill cap is not re-applied after a stolen level");
                }
                return;
            }

            // Passes the gained type, so the game rebalances around that skill.
            RebalanceSkillsMethod.Invoke(skills, new object[] { (Skills.SkillType)type });
            Log.Debug($"Skill cap is on: rebalanced after gaining {(Skills.SkillType)type}");
        }

        public static string Describe(Player player)
        {
            // int.MaxValue puts no limit on the count, so the text lists every skill PickTop
            // keeps, in the order it returns them.
            List<SkillSnapshot> picked = SkillMath.PickTop(Snapshot(player), int.MaxValue);
            return picked.Count > 0 ? string.Join(", ", picked) : "no skills at level 1+";
        }

        private static MethodInfo FindMethod(string name)
        {
            try
            {
                // Matches only the overload that takes a single SkillType.
                MethodInfo method = AccessTools.Method(typeof(Skills), name, new[] { typeof(Skills.SkillType) });
                if (method == null)
                {
                    Log.Warning("Skills." + name + "(SkillType) not found");
                }
                return method;
            }
            catch (Exception ex)
            {
                // Any reflection error becomes a warning and null, so the static field setup never
                // throws.
                Log.Warning("Skills." + name + "(SkillType) lookup failed: " + ex.Message);
                return null;
            }
        }
    }
}
