/*
 * Awake copies a config file over when needed, binds the settings, registers banners, commands and
 * RPCs, hooks debug logging to the public events, and applies every Harmony patch in the assembly.
 * Start logs the loaded config and then calls CombatRules.Init, so that call comes after binding.
 * Update hands each frame to StealRpc, and OnDestroy removes this mod's patches.
 */
using System;
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using SkillSteal.Api;
using SkillSteal.Commands;
using SkillSteal.Compat;
using SkillSteal.Network;
using SkillSteal.UI;

namespace SkillSteal
{
    /// <summary>
    /// Skill Steal 0.6.2: on a player kill, the killer steals 1 level from the victim's top skills
    /// and the victim loses it; their displayed XP is preserved.
    /// </summary>
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    [BepInDependency(Jotunn.Main.ModGuid)]
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Minor)]
    public class Plugin : BaseUnityPlugin
    {
        public const string PluginGuid = "ValvoVex.SkillSteal";
        public const string PluginName = "Skill Steal";
        public const string PluginVersion = "0.6.2";

        internal static Plugin Instance { get; private set; }

        // GUID the mod shipped under before 0.6.2. On first run the old per-GUID config file is
        // copied to the new name so bound settings carry over.
        private static readonly string LegacyPluginGuid =
            string.Concat("old", "dev", ".", "SkillSteal");

        /// <summary>
        /// The Harmony id is the plugin GUID, so UnpatchAll(Id) in OnDestroy removes only the patches
        /// made under this id.
        /// </summary>
        private readonly Harmony _harmony = new Harmony(PluginGuid);

        private void Awake()
        {
            Instance = this;
            Log.Init(Logger);

            // Must come before Bind: Bind saves the config and so creates the current file, after
            // which the copy check would always skip.
            CarryOverLegacyConfig();
            PluginConfig.Bind(Config);
            StealBanners.Register();
            DebugCommands.Register();
            TrapHitRpc.Register();
            StealRpc.Register();

            // These handlers only write debug lines, which show the public events firing when
            // DebugLogging is on.
            SkillStealEvents.KillConfirmed += kill => Log.Debug("[api] KillConfirmed: " + kill);
            SkillStealEvents.SkillsStolen += (kill, skills, granted) => Log.Debug(
                $"[api] SkillsStolen: {kill}; {skills.Count} skill(s) [{string.Join(", ", skills)}], killer granted={granted}");

            // Patching comes last, after the config, RPCs and banners the patches rely on are set
            // up.
            _harmony.PatchAll(typeof(Plugin).Assembly);
        }

        private void Start()
        {
            Log.Info(PluginName + " " + PluginVersion + " loaded " +
                     $"(Valheim {Version.CurrentVersion}, network 42, " +
                     $"dedicated={IsDedicatedProcess()}, {PvPRespawnTimerCompat.Describe()}). Config: {PluginConfig.Describe()}");
            CombatRules.Init();
        }

        private void Update() => StealRpc.Update();

        /// <summary>
        /// Before 0.6.2 the config file was named after the old GUID. When only the old file
        /// exists, it is copied to the current name and reloaded.
        /// </summary>
        private void CarryOverLegacyConfig()
        {
            try
            {
                string currentPath = Config.ConfigFilePath;
                string legacyPath = Path.Combine(Paths.ConfigPath, LegacyPluginGuid + ".cfg");
                // Copies only when the current file is missing and the old one exists, so an
                // existing current config is never overwritten.
                if (File.Exists(currentPath) || !File.Exists(legacyPath))
                {
                    return;
                }

                File.Copy(legacyPath, currentPath);
                // Reload makes the ConfigFile read the copied values before Bind creates the
                // entries.
                Config.Reload();
                Log.Info("Copied settings from the config file used before 0.6.2 to " +
                         "ValvoVex.SkillSteal.cfg (the old file was left in place).");
            }
            catch (Exception ex)
            {
                // Not fatal: Bind then runs on whatever file exists and writes defaults for
                // anything missing.
                Log.Warning("Could not carry over the old config file, using defaults: " + ex.Message);
            }
        }

        private void OnDestroy() => _harmony.UnpatchAll(_harmony.Id);

        private static bool IsDedicatedProcess()
        {
            // Any process name containing "server", in any letter case, counts as dedicated; the
            // result is only used in the startup log line.
            return Paths.ProcessName.IndexOf("server", StringComparison.OrdinalIgnoreCase) >= 0;
        }
    }
}
