// Stand-in for the PvP Respawn Timer plugin: only what Skill Steal reads of it, its five combat
// settings and its In Combat status effect, which pvprt_tag <name> puts on the local player for
// the combat duration.
using BepInEx;
using BepInEx.Configuration;
using Jotunn.Entities;
using Jotunn.Managers;

[BepInPlugin("ValvoVex.PvPRespawnTimer", "PvP Respawn Timer", "2.1.0")]
public class PvPRespawnTimerPlugin : BaseUnityPlugin
{
    private ConfigEntry<float> _combatDuration;

    private void Awake()
    {
        _combatDuration = Config.Bind("1 - Combat", "CombatDurationSeconds", 60f, "How long a player stays In Combat after a hit.");
        Config.Bind("2 - Attribution", "CountDamageOverTime", true, "Burn, spirit and poison ticks count.");
        Config.Bind("2 - Attribution", "CountTrapsAndDefenses", true, "Traps and turrets count.");
        Config.Bind("2 - Attribution", "CountTames", true, "Tamed creatures count.");
        Config.Bind("2 - Attribution", "CountSummons", true, "Summons count.");
        CommandManager.Instance.AddConsoleCommand(new TagCommand(this));
    }

    private sealed class TagCommand : ConsoleCommand
    {
        private readonly PvPRespawnTimerPlugin _plugin;

        public TagCommand(PvPRespawnTimerPlugin plugin) => _plugin = plugin;

        public override string Name => "pvprt_tag";
        public override string Help => "PvP Respawn Timer: put yourself In Combat with <name>";
        public override bool IsCheat => true;

        public override void Run(string[] args, Terminal context)
        {
            if (args.Length < 1 || Player.m_localPlayer == null)
            {
                _plugin.Logger.LogInfo("Usage: pvprt_tag <name>, with a living local player");
                return;
            }
            var effect = new StatusEffect { m_name = "SE_PvPRT_InCombat", m_ttl = _plugin._combatDuration.Value };
            Player.m_localPlayer.GetSEMan().AddStatusEffect(effect.NameHash(), effect);
            _plugin.Logger.LogInfo($"In Combat with {string.Join(" ", args)} for {effect.m_ttl}s");
        }
    }
}
