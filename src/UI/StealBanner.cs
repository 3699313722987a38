/*
 * Builds the icon, title and subtitle of one banner for a skill, with the icon from the player's
 * skill definition and the text from BannerText using the game's localizer.
 */
using SkillSteal.Core;
using SkillSteal.SkillData;
using UnityEngine;

namespace SkillSteal.UI
{
    /// <summary>One unlock banner, ready to hand to MessageHud.</summary>
    internal struct StealBanner
    {
        public Sprite Icon;
        public string Title;
        public string Line;

        public static StealBanner For(Player player, int skillType, BannerKind kind, string otherPlayer)
        {
            return new StealBanner
            {
                Icon = SkillAccess.Icon(player, skillType),
                Title = BannerText.Title(kind, SkillAccess.DisplayName(skillType), Localize),
                Line = BannerText.Line(kind, otherPlayer, Localize)
            };
        }

        /// <summary>
        /// Returns null while the game's Localization instance does not exist yet.
        /// </summary>
        private static string Localize(string token)
        {
            return Localization.instance != null ? Localization.instance.Localize(token) : null;
        }
    }
}
