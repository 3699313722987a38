/*
 * Checks that Skill Steal takes its combat rules from PvP Respawn Timer's config entries and In
 * Combat debuff when that plugin is loaded. It falls back to its own settings when
 * MatchPvPRespawnTimerConfig is off or the other plugin's entries are missing. Each test opens a
 * fresh Session with the named plugins, runs typed lines and asserts on the output those lines
 * produced. The last test passes this test assembly's own name as the plugin, so
 * OldPvPRespawnTimer, which binds only a duration, is the plugin detected as 0.9.0.
 */
using BepInEx;
using Xunit;

namespace SkillSteal.Tests;

// Job 12: with PvP Respawn Timer loaded, its settings and its In Combat debuff decide.
public class PvPRespawnTimerTests
{
    [Fact]
    public void Its_settings_are_the_rules_and_a_change_relogs_them()
    {
        using var session = new Session("PvPRespawnTimer");
        string start = session.Run("host Ana");
        Assert.Contains("Skill Steal 0.6.2 loaded (Valheim stand-in, network 42, dedicated=False, PvP Respawn Timer 2.1.0 detected)", start);
        Assert.Contains("Combat rules: source=PvPRespawnTimer, combat=60s, dot=True, traps=True, tames=True, summons=True", start);
        // Setting two entries in the other plugin's config section relogs the rules with both
        // changes; only the start of the line is compared, so the later fields are not checked.
        Assert.Contains("Combat rules: source=PvPRespawnTimer, combat=30s, dot=True, traps=False", session.Run(
            "Ana set ValvoVex.PvPRespawnTimer/CombatDurationSeconds 30", "Ana set ValvoVex.PvPRespawnTimer/CountTrapsAndDefenses false"));
        // Turning the match off brings back Skill Steal's own 60s and traps=True, so the 30s and
        // false edits changed only the other plugin's settings.
        Assert.Contains("Combat rules: source=SkillSteal, combat=60s, dot=True, traps=True", session.Run("Ana set MatchPvPRespawnTimerConfig false"));
    }

    [Fact]
    public void Its_debuff_decides_combat_whatever_the_ledger_says()
    {
        using var session = new Session("PvPRespawnTimer");
        session.Run("host Ana");
        // While the debuff decides, a ledger tag alone only answers with a hint to tag through PvP
        // Respawn Timer as well.
        Assert.Contains("The PvP death check uses PvP Respawn Timer's debuff: run pvprt_tag Bob too", session.Run("Ana sksteal_tag Bob"));
        // With only the ledger tag, status reports the debuff inactive and the death earns no PvP
        // credit.
        string untagged = session.Run("Ana sksteal_status", "Ana sksteal_die");
        Assert.Contains("PvP Respawn Timer In Combat debuff: not active", untagged);
        Assert.Contains("Killed (not In Combat)", untagged);
        Assert.DoesNotContain("PvP death", untagged);

        // Tagging through both commands makes the debuff active, so the death credits Bob and the
        // output names the debuff as the deciding source.
        string tagged = session.Run("wait 10", "Ana pvprt_tag Bob", "Ana sksteal_tag Bob", "Ana sksteal_status", "Ana sksteal_die");
        Assert.Contains("PvP Respawn Timer In Combat debuff: active", tagged);
        Assert.Contains("PvP death: credit Bob (", tagged);
        Assert.Contains("final blow Environment [PvP Respawn Timer's In Combat debuff]", tagged);

        // With the match off, the ledger is in charge again, and a ledger tag alone credits the
        // death.
        string own = session.Run("wait 10", "Ana set MatchPvPRespawnTimerConfig false", "Ana sksteal_tag Bob", "Ana sksteal_die");
        Assert.Contains("final blow Environment [Skill Steal's ledger]", own);
    }

    [Fact]
    public void Missing_entries_give_one_warning_and_the_own_settings()
    {
        // Loads OldPvPRespawnTimer from this assembly, which has the duration entry but none of
        // the other combat entries.
        using var session = new Session(typeof(PvPRespawnTimerTests).Assembly.GetName().Name);
        string output = session.Run("host Ana", "Ana set CountTames false");
        // Assert.Single searches the whole session's output, so the warning must appear exactly
        // once, even though the later set command is also part of that output.
        Assert.Single(session.Output, line => line.Contains("[Warning:Skill Steal] PvP Respawn Timer 0.9.0 is installed but its combat settings weren't found; using Skill Steal's own combat settings"));
        Assert.Contains("Combat rules: source=SkillSteal, combat=60s, dot=True, traps=True, tames=False", output);
    }
}

// A PvP Respawn Timer from before its attribution settings.
[BepInPlugin("ValvoVex.PvPRespawnTimer", "PvP Respawn Timer", "0.9.0")]
public class OldPvPRespawnTimer : BaseUnityPlugin
{
    /// <summary>
    /// Binds a single entry, so the remaining combat settings Skill Steal looks for are absent.
    /// </summary>
    private void Awake() => Config.Bind("1 - Combat", "CombatDurationSeconds", 30f, "How long a player stays In Combat.");
}
