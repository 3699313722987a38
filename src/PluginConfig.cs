/*
 * Binds every setting through Jotunn, marks which ones the server pushes to clients, and exposes
 * them as static ConfigEntry properties that the rest of the mod reads. Bind must run once before
 * any property is read, because they stay null until then. Local edits and server syncs both lead
 * to RaiseChanged, which fires Changed for listeners such as CombatRules and catches their
 * exceptions. Saving is paused while binding, so the file is written once with every entry in it.
 */
using System;
using BepInEx;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;

namespace SkillSteal
{
    /// <summary>
    /// All settings. The Steal, Combat and Server blocks are synchronized from the server; the
    /// Client block and the debug flag stay local. Numbered sections keep the blocks in order.
    /// Changes are raised on the Changed event.
    /// </summary>
    internal static class PluginConfig
    {
        private const string StealSection = "1 - Steal";
        private const string CombatSection = "2 - Combat";
        private const string ServerSection = "3 - Server";
        private const string ClientSection = "4 - Client";
        private const string DebugSection = "9 - Debug";

        /// <summary>Upper limit of SkillsStolen.</summary>
        public const int MaxSkillsStolen = 20;

        public static ConfigEntry<bool> Enabled { get; private set; }
        public static ConfigEntry<int> SkillsStolen { get; private set; }
        public static ConfigEntry<bool> MatchPvPRespawnTimerConfig { get; private set; }
        public static ConfigEntry<float> CombatDurationSeconds { get; private set; }
        public static ConfigEntry<bool> CountDamageOverTime { get; private set; }
        public static ConfigEntry<bool> CountTrapsAndDefenses { get; private set; }
        public static ConfigEntry<bool> CountTames { get; private set; }
        public static ConfigEntry<bool> CountSummons { get; private set; }
        public static ConfigEntry<bool> ServerStealLog { get; private set; }
        public static ConfigEntry<bool> ShowBanners { get; private set; }
        public static ConfigEntry<bool> DebugLogging { get; private set; }

        /// <summary>Raised when a local setting changes or the server sends its config.</summary>
        public static event Action Changed;

        public static void Bind(ConfigFile config)
        {
            // With SaveOnConfigSet on, each bind would rewrite the file; the old flag is put back
            // after the single Save below.
            bool saveOnSet = config.SaveOnConfigSet;
            config.SaveOnConfigSet = false;

            Enabled = config.BindConfig(StealSection, "Enabled", true,
                "Steal skills on PvP kills. When off, kills are still tracked and logged but no skills change.",
                synced: true, order: 2);

            SkillsStolen = config.BindConfig(StealSection, "SkillsStolen", 5,
                "How many of the victim's top skills lose 1 level each (and are given to the killer).",
                synced: true, order: 1, acceptableValues: new AcceptableValueRange<int>(1, MaxSkillsStolen));

            // On by default; whenever PvPRT's entries are found, CombatRules ignores the five
            // combat settings below.
            MatchPvPRespawnTimerConfig = config.BindConfig(CombatSection, "MatchPvPRespawnTimerConfig", true,
                "When PvP Respawn Timer is installed, use its In Combat debuff, combat duration and " +
                "attribution settings, so both mods always agree on who killed whom. The settings below " +
                "are used only when it isn't installed or this is off.",
                synced: true, order: 6);

            // Limited to 5 to 600 seconds, so a value of 2 in the file is clamped to 5.
            CombatDurationSeconds = config.BindConfig(CombatSection, "CombatDurationSeconds", 60f,
                "How long a player stays In Combat after the last hit from another player. Each player " +
                "hit refreshes it.",
                synced: true, order: 5, acceptableValues: new AcceptableValueRange<float>(5f, 600f));

            CountDamageOverTime = config.BindConfig(CombatSection, "CountDamageOverTime", true,
                "Fire, spirit and poison ticks from a player's attack count as that player's damage.",
                synced: true, order: 4);

            CountTrapsAndDefenses = config.BindConfig(CombatSection, "CountTrapsAndDefenses", true,
                "Player-built traps and turrets count as their builder's damage.",
                synced: true, order: 3);

            CountTames = config.BindConfig(CombatSection, "CountTames", true,
                "A player's tamed creatures count as that player's damage.",
                synced: true, order: 2);

            CountSummons = config.BindConfig(CombatSection, "CountSummons", true,
                "A player's staff summons count as that player's damage.",
                synced: true, order: 1);

            ServerStealLog = config.BindConfig(ServerSection, "ServerStealLog", true,
                "The server writes every PvP kill and skill steal to BepInEx/SkillSteal/" +
                "steal-YYYY-MM-DD.log.",
                synced: true);

            // Not synced, so each client keeps its own choice even after the server's config
            // arrives.
            ShowBanners = config.BindConfig(ClientSection, "ShowBanners", true,
                "Show an unlock banner for each skill stolen from or by you. Local only.",
                synced: false);

            DebugLogging = config.BindConfig(DebugSection, "DebugLogging", false,
                "Verbose logging for testing. Local only.",
                synced: false);

            config.Save();
            config.SaveOnConfigSet = saveOnSet;

            // Reads the entry on every Debug call, so toggling DebugLogging takes effect at once.
            Log.DebugEnabled = () => DebugLogging != null && DebugLogging.Value;

            // Fires for any entry in this file, synced or local.
            config.SettingChanged += (_, __) => RaiseChanged();

            // Runs after Jotunn has applied the server's values; the first sync and later updates
            // are logged with different wording, then Changed is raised so CombatRules can log the
            // new rules.
            SynchronizationManager.OnConfigurationSynchronized += (_, e) =>
            {
                Log.Info(e.InitialSynchronization
                    ? "Received server config: " + Describe()
                    : "Server config updated: " + Describe());
                RaiseChanged();
            };
        }

        /// <summary>
        /// Reads every property, so it needs Bind to have run; it feeds the startup and sync log
        /// lines.
        /// </summary>
        public static string Describe()
        {
            return $"enabled={Enabled.Value}, skillsStolen={SkillsStolen.Value}, matchPvPRT={MatchPvPRespawnTimerConfig.Value}, " +
                   $"combat={CombatDurationSeconds.Value:0.#}s, dot={CountDamageOverTime.Value}, traps={CountTrapsAndDefenses.Value}, " +
                   $"tames={CountTames.Value}, summons={CountSummons.Value}, log={ServerStealLog.Value}, " +
                   $"banners={ShowBanners.Value}, debug={DebugLogging.Value}";
        }

        /// <summary>
        /// A listener's exception is logged rather than passed on, so it cannot break the BepInEx
        /// event or the sync callback; listeners after the failing one in the invocation list do
        /// not run.
        /// </summary>
        private static void RaiseChanged()
        {
            try
            {
                Changed?.Invoke();
            }
            catch (Exception ex)
            {
                Log.Error("Config change handler failed: " + ex);
            }
        }
    }
}
