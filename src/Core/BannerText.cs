/*
 * Builds the two text lines of the skill change banner. Title and Line choose a token and an
 * English fallback by BannerKind. Format puts the skill or player name into whichever template is
 * usable, and Lookup turns a token into a localized value or null. The localize delegate is passed
 * into every call, so nothing is cached, and a null delegate simply yields the English text.
 */
using System;

namespace SkillSteal.Core
{
    /// <summary>
    /// Title and body text of the skill change banner.  Each text is looked up as a
    /// localization token and falls back to the embedded English when the token is missing.
    /// </summary>
    public static class BannerText
    {
        /// <summary>Heading when the player's level dropped.</summary>
        public const string LoseTitleToken = "sksteal_lose";
        /// <summary>Heading when the player's level rose.</summary>
        public const string GainTitleToken = "sksteal_gain";
        /// <summary>Heading for the case that stole nothing because the skill is capped.</summary>
        public const string CappedTitleToken = "sksteal_capped_title";
        /// <summary>Second line for a stolen level, {0} is the killer's name.</summary>
        public const string StolenByToken = "sksteal_stolen_by";
        /// <summary>Second line for a gained level, {0} is the victim's name.</summary>
        public const string StolenFromToken = "sksteal_stolen_from";
        /// <summary>Second line for a capped event.</summary>
        public const string CappedLineToken = "sksteal_capped";

        // Fallbacks for a language without these tokens.

        public const string LoseTitleEnglish = "-1 {0}";
        public const string GainTitleEnglish = "+1 {0}";
        public const string CappedTitleEnglish = "+0 {0}";
        public const string StolenByEnglish = "Stolen by {0}";
        public const string StolenFromEnglish = "Stolen from {0}";
        public const string CappedLineEnglish = "Already at max level";

        /// <summary>Heading line.</summary>
        public static string Title(BannerKind kind, string skillName, Func<string, string> localize)
        {
            // Any kind other than Lose or Gain, including a value outside the enum, gets the
            // capped heading.
            switch (kind)
            {
                case BannerKind.Lose: return Format(localize, LoseTitleToken, LoseTitleEnglish, skillName);
                case BannerKind.Gain: return Format(localize, GainTitleToken, GainTitleEnglish, skillName);
                default: return Format(localize, CappedTitleToken, CappedTitleEnglish, skillName);
            }
        }

        /// <summary>Second line.</summary>
        public static string Line(BannerKind kind, string otherPlayer, Func<string, string> localize)
        {
            // The other player's name goes through TextSanitizer.Clean before it is placed into
            // either template.
            string who = TextSanitizer.Clean(otherPlayer);
            switch (kind)
            {
                case BannerKind.Lose: return Format(localize, StolenByToken, StolenByEnglish, who);
                case BannerKind.Gain: return Format(localize, StolenFromToken, StolenFromEnglish, who);
                default:
                {
                    // The capped line has no placeholder, so it skips Format and uses the
                    // localized value as it is, or the English line when the token is not
                    // resolved.
                    string found = Lookup(localize, CappedLineToken);
                    return string.IsNullOrEmpty(found) ? CappedLineEnglish : found;
                }
            }
        }

        /// <summary>
        /// Localizes <paramref name="token"/> and formats its value
        /// in.  Falls back to the embedded english when the token is unknown, when the
        /// localized value has no placeholder, or when it does not format.
        /// </summary>
        public static string Format(Func<string, string> localize, string token, string english, string value)
        {
            string found = Lookup(localize, token);
            // A localized value without {0} is rejected so the name is never dropped; for example
            // a translation holding only a heading word falls back to "-1 {0}" with the skill
            // name.
            if (!string.IsNullOrEmpty(found) && found.Contains("{0}"))
            {
                try
                {
                    // A template such as "{0} {1}" contains {0} but throws FormatException because
                    // index 1 has no argument, which lands on the English fallback below.
                    return string.Format(found, value);
                }
                catch (FormatException) { }
            }
            // The English templates hold only {0}, so this format cannot fail.
            return string.Format(english, value);
        }

        private static string Lookup(Func<string, string> localize, string token)
        {
            if (localize == null)
            {
                return null;
            }
            // Tokens are looked up with a leading $, e.g. "$sksteal_lose".
            string key = "$" + token;
            string found = localize(key);
            // An empty answer or one starting with [ is treated as an unresolved token, so callers
            // fall back to English.
            if (string.IsNullOrEmpty(found) || found.StartsWith("[", StringComparison.Ordinal))
            {
                return null;
            }
            return found;
        }
    }
}
