/*
 * Holds the crediting rules as one struct, converts the four counting flags to
 * AttributionSettings, and renders all fields as a single log line.
 */
using System.Globalization;

namespace SkillSteal.Core
{
    /// <summary>
    /// The credit rules as one value.
    /// </summary>
    public struct CombatSettings
    {
        /// <summary>How long after the last hit a kill still counts as the player's.</summary>
        public double CombatDurationSeconds;
        public bool CountDamageOverTime;
        public bool CountTrapsAndDefenses;
        public bool CountTames;
        public bool CountSummons;

        /// <summary>Where these rules came from.</summary>
        public CombatSettingsSource Source;

        /// <summary>
        /// Copies only the four flags; the combat duration and the source are not carried over.
        /// </summary>
        public AttributionSettings ToAttribution()
        {
            return new AttributionSettings
            {
                CountDamageOverTime = CountDamageOverTime,
                CountTrapsAndDefenses = CountTrapsAndDefenses,
                CountTames = CountTames,
                CountSummons = CountSummons
            };
        }

        public string Describe()
        {
            // Invariant culture keeps the decimal point fixed; "0.#" prints 30 as "30" and 7.5 as
            // "7.5".
            return string.Format(
                CultureInfo.InvariantCulture,
                "source={0}, combat={1:0.#}s, dot={2}, traps={3}, tames={4}, summons={5}",
                Source,
                CombatDurationSeconds,
                CountDamageOverTime,
                CountTrapsAndDefenses,
                CountTames,
                CountSummons);
        }
    }
}
