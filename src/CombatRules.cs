/*
 * Builds the combat settings that decide who killed whom, on every read, from this mod's own
 * config or from PvPRT's config entries when matching is on and those entries exist. Current
 * returns a fresh CombatSettings value each time, so callers see live values without subscribing
 * to anything, while the PvPRT entries themselves are looked up once and then cached. Init
 * subscribes to both config sources so that LogIfChanged re-describes the rules and logs only when
 * the text differs from the last one logged. Init must run after PluginConfig.Bind, because
 * Current reads PluginConfig entries.
 */
using BepInEx;
using BepInEx.Configuration;
using SkillSteal.Compat;
using SkillSteal.Core;

namespace SkillSteal
{
    /// <summary>
    /// The combat rules in effect. This is a live read of either PvP Respawn Timer's settings (so
    /// both mods always agree on who killed whom) or Skill Steal's own. The rules are logged again
    /// whenever a setting changes locally, arrives from the server, or changes in PvPRT's config.
    /// </summary>
    internal static class CombatRules
    {
        /// <summary>
        /// These must equal PvPRT's section names exactly; if any key is not found,
        /// FindPvprtEntries falls back to this mod's own settings.
        /// </summary>
        private const string PvprtCombatSection = "1 - Combat";
        private const string PvprtAttributionSection = "2 - Attribution";

        /// <summary>
        /// Set only once PvPRT was present at lookup time; from then on the cached _pvprt, which
        /// may be null, is returned without searching again.
        /// </summary>
        private static bool _pvprtLookupDone;
        private static PvprtEntries _pvprt;
        /// <summary>
        /// Null until the first log, so the first call to LogIfChanged always writes the rules.
        /// </summary>
        private static string _lastDescription;

        public static CombatSettings Current
        {
            get
            {
                // Built first because it is the fallback both when matching is off and when
                // PvPRT's entries can't be used.
                CombatSettings own = OwnSettings();
                if (!PluginConfig.MatchPvPRespawnTimerConfig.Value)
                {
                    return own;
                }

                // With matching on and PvPRT's entries found, a CombatDurationSeconds of 30 there
                // wins over 60 here, and Source is set to PvPRespawnTimer.
                PvprtEntries entries = FindPvprtEntries();
                return entries == null
                    ? own
                    : new CombatSettings
                    {
                        CombatDurationSeconds = entries.CombatDurationSeconds.Value,
                        CountDamageOverTime = entries.CountDamageOverTime.Value,
                        CountTrapsAndDefenses = entries.CountTrapsAndDefenses.Value,
                        CountTames = entries.CountTames.Value,
                        CountSummons = entries.CountSummons.Value,
                        Source = CombatSettingsSource.PvPRespawnTimer
                    };
            }
        }

        /// <summary>Whether PvPRT's settings (and its In Combat debuff) are in use.</summary>
        public static bool UsePvprtDebuff => PluginConfig.MatchPvPRespawnTimerConfig.Value && FindPvprtEntries() != null;

        public static void Init()
        {
            PluginConfig.Changed += LogIfChanged;
            // Any change in PvPRT's whole config file triggers a re-describe; comparing the text
            // filters out changes that don't affect these rules.
            if (PvPRespawnTimerCompat.TryGet(out PluginInfo info))
            {
                info.Instance.Config.SettingChanged += (_, __) => LogIfChanged();
            }

            // Logs the rules in effect at startup.
            LogIfChanged();
        }

        public static string Describe() => Current.Describe();

        private static void LogIfChanged()
        {
            // Describe reads values from both mods; errors are logged instead of thrown because
            // this runs inside config-change event handlers.
            try
            {
                string description = Describe();
                if (description != _lastDescription)
                {
                    _lastDescription = description;
                    Log.Info("Combat rules: " + description);
                }
            }
            catch (System.Exception ex)
            {
                Log.Error("Could not read the combat rules: " + ex);
            }
        }

        private static CombatSettings OwnSettings() => new CombatSettings
        {
            CombatDurationSeconds = PluginConfig.CombatDurationSeconds.Value,
            CountDamageOverTime = PluginConfig.CountDamageOverTime.Value,
            CountTrapsAndDefenses = PluginConfig.CountTrapsAndDefenses.Value,
            CountTames = PluginConfig.CountTames.Value,
            CountSummons = PluginConfig.CountSummons.Value,
            Source = CombatSettingsSource.SkillSteal
        };

        private static PvprtEntries FindPvprtEntries()
        {
            if (_pvprtLookupDone)
            {
                return _pvprt;
            }

            if (!PvPRespawnTimerCompat.TryGet(out PluginInfo info))
            {
                return null; // Try again later: Skill Steal may load before PvPRT.
            }

            // Marked done before the entries are checked, so a missing entry logs the warning once
            // and later calls return the null _pvprt without a new search.
            _pvprtLookupDone = true;
            ConfigFile config = info.Instance.Config;
            PvprtEntries entries = new PvprtEntries();
            // All five entries must exist with these value types; && stops at the first one
            // missing and the partly filled object is discarded.
            bool found =
                config.TryGetEntry(new ConfigDefinition(PvprtCombatSection, "CombatDurationSeconds"), out entries.CombatDurationSeconds)
                && config.TryGetEntry(new ConfigDefinition(PvprtAttributionSection, "CountDamageOverTime"), out entries.CountDamageOverTime)
                && config.TryGetEntry(new ConfigDefinition(PvprtAttributionSection, "CountTrapsAndDefenses"), out entries.CountTrapsAndDefenses)
                && config.TryGetEntry(new ConfigDefinition(PvprtAttributionSection, "CountTames"), out entries.CountTames)
                && config.TryGetEntry(new ConfigDefinition(PvprtAttributionSection, "CountSummons"), out entries.CountSummons);

            if (!found)
            {
                Log.Warning($"PvP Respawn Timer {info.Metadata.Version} is installed but its combat settings weren't found; " +
                            "using Skill Steal's own combat settings");
                return null;
            }

            _pvprt = entries;
            return _pvprt;
        }

        /// <summary>
        /// Holds live ConfigEntry references, so each read of Value returns PvPRT's current
        /// setting.
        /// </summary>
        private sealed class PvprtEntries
        {
            public ConfigEntry<float> CombatDurationSeconds;
            public ConfigEntry<bool> CountDamageOverTime;
            public ConfigEntry<bool> CountTrapsAndDefenses;
            public ConfigEntry<bool> CountTames;
            public ConfigEntry<bool> CountSummons;
        }
    }
}
