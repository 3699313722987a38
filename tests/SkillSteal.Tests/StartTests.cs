/*
 * Covers one host's game from start to leaving: the load log, the config file's sections and
 * entries, clamping on the next start, copying from the legacy GUID file, rule relogs on local
 * changes, console commands, and the reset on leaving. Patches counts the Harmony-patched methods
 * whose assembly's load context name starts with this session's folder and whose owners include
 * the plugin GUID. That keeps patches made by sessions from other tests in the same process out of
 * the count.
 */
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Loader;
using System.Text.RegularExpressions;
using HarmonyLib;
using Xunit;

namespace SkillSteal.Tests;

// Jobs 1, 2 (local), 10 and 13 in a world that one player hosts.
public class StartTests
{
    // The methods patched in this session's games: each game's load context is named after its folder.
    private static int Patches(Session session) => Harmony.GetAllPatchedMethods().Count(method =>
        AssemblyLoadContext.GetLoadContext(method.DeclaringType.Assembly).Name.StartsWith(session.Folder)
        && Harmony.GetPatchInfo(method).Owners.Contains(Plugin.PluginGuid));

    [Fact]
    public void Start_logs_writes_every_setting_once_and_OnDestroy_removes_the_patches()
    {
        // No using here, because the test disposes the session itself and then counts patches
        // again; Patches still works afterwards because it only reads the Folder string.
        var session = new Session();
        string output = session.Run("host Ana");
        Assert.Contains("[Info   :Skill Steal] Skill Steal 0.6.2 loaded (Valheim stand-in, network 42, dedicated=False, PvP Respawn Timer not installed). Config: enabled=True, skillsStolen=5", output);
        Assert.Contains("Combat rules: source=SkillSteal, combat=60s, dot=True, traps=True, tames=True, summons=True", output);
        string file = session.File("Ana", "config/ValvoVex.SkillSteal.cfg");
        // The five section headers, in the order they appear in the file.
        Assert.Equal(new[] { "[1 - Steal]", "[2 - Combat]", "[3 - Server]", "[4 - Client]", "[9 - Debug]" }, Regex.Matches(file, @"^\[.*\]", RegexOptions.Multiline).Select(m => m.Value));
        // Counts lines that start with a word followed by " = ", which gives 11 setting entries,
        // each written once.
        Assert.Equal(11, Regex.Matches(file, @"^\w+ = ", RegexOptions.Multiline).Count);
        // The range comment sits directly above the entry, so CombatDurationSeconds is written
        // with its 5 to 600 range and a default of 60.
        Assert.Contains("# Acceptable value range: From 5 to 600\nCombatDurationSeconds = 60", file);
        // 11 methods in this session's games carry a patch owned by the plugin.
        Assert.Equal(11, Patches(session));

        session.Dispose();
        // After Dispose, no method in this session's load contexts still has the plugin's patch.
        Assert.Equal(0, Patches(session));
    }

    [Fact]
    public void The_next_start_reads_the_edited_file_with_ranges_clamped()
    {
        using var session = new Session();
        session.Run("host Ana");
        // Restart keeps the folder, so the second start reads the file that the first start wrote.
        session.Restart();
        string path = Path.Combine(session.Folder, "Ana", "BepInEx", "config", "ValvoVex.SkillSteal.cfg");
        // 50 is above SkillsStolen's range. The next start reports 20, and the clamped 20 is also
        // written back to the file.
        File.WriteAllText(path, File.ReadAllText(path).Replace("SkillsStolen = 5", "SkillsStolen = 50").Replace("CountTames = true", "CountTames = false"));

        Assert.Contains("skillsStolen=20, matchPvPRT=True, combat=60s, dot=True, traps=True, tames=False", session.Run("host Ana"));
        Assert.Contains("SkillsStolen = 20", File.ReadAllText(path));
    }

    [Fact]
    public void A_config_under_the_old_guid_alone_is_copied_over()
    {
        using var session = new Session();
        // Reads the private LegacyPluginGuid field by reflection, so the file planted below uses
        // whatever that GUID is.
        string legacy = (string)typeof(Plugin).GetField("LegacyPluginGuid", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
        string config = Path.Combine(session.Folder, "Ana", "BepInEx", "config");
        Directory.CreateDirectory(config);
        // Only the legacy file exists before the start, holding a single setting, SkillsStolen =
        // 3.
        File.WriteAllText(Path.Combine(config, legacy + ".cfg"), "[1 - Steal]\nSkillsStolen = 3\n");

        string output = session.Run("host Ana");
        Assert.Contains("Copied settings from the config file used before 0.6.2 to ValvoVex.SkillSteal.cfg", output);
        Assert.Contains("skillsStolen=3", output);
        Assert.Contains("SkillsStolen = 3", session.File("Ana", "config/ValvoVex.SkillSteal.cfg"));
        // Copying leaves the legacy file in place.
        Assert.True(File.Exists(Path.Combine(config, legacy + ".cfg")));
    }

    [Fact]
    public void A_local_change_relogs_the_rules_only_when_they_change_and_DebugLogging_acts_at_once()
    {
        using var session = new Session();
        session.Run("host Ana", "Ana raiseskill swords 5");
        // The rules line after both sets shows combat=30s and tames=False together.
        Assert.Contains("Combat rules: source=SkillSteal, combat=30s, dot=True, traps=True, tames=False", session.Run("Ana set CountTames false", "Ana set CombatDurationSeconds 30"));
        // ShowBanners and Enabled are not part of the combat rules, so changing them logs no rules
        // line.
        Assert.DoesNotContain("Combat rules", session.Run("Ana set ShowBanners false", "Ana set Enabled false"));

        // DebugLogging takes effect without a restart: the banner preview right after turning it
        // on logs a debug line, and after turning it off the next preview logs none.
        Assert.Contains("[debug] Queued 2 banner(s)", session.Run("Ana set ShowBanners true", "Ana set DebugLogging true", "Ana sksteal_banner 1"));
        Assert.DoesNotContain("[debug]", session.Run("Ana set DebugLogging false", "Ana sksteal_banner 1"));
    }

    [Fact]
    public void Console_commands_answer_and_refuse_bad_input()
    {
        using var session = new Session();
        // 20.5 is split into level 20 with 50 % progress, which the status line below shows.
        session.Run("host Ana", "Ana raiseskill swords 20.5", "Ana raiseskill axes 100");
        string status = session.Run("Ana sksteal_status");
        Assert.Contains("[cmd] [SkSteal] ledger: not In Combat", status);
        // Ana knows only 2 skills, so with the default of 5 she would lose just 2.
        Assert.Contains("[SkSteal] skills: 2 known; would lose 2 of 5:", status);
        Assert.Contains("[SkSteal]   Swords (Swords): level 20, progress 50 %", status);

        Assert.Contains("[cmd] Usage: sksteal_tag <name>", session.Run("Ana sksteal_tag"));
        // The words after the command are joined into one name, "Big Bob", and the tag lasts the
        // default 60s.
        Assert.Contains("Tagged by Big Bob: In Combat (ledger) for 60s", session.Run("Ana sksteal_tag Big Bob"));
        Assert.Contains("dying now would credit: Big Bob", session.Run("Ana sksteal_status"));
        Assert.Contains("State cleared", session.Run("Ana sksteal_clear"));
        Assert.Contains("dying now would credit: nobody (not In Combat)", session.Run("Ana sksteal_status"));

        // 25 is outside 1-20, so the command prints its usage and queues nothing.
        Assert.Contains("[cmd] Usage: sksteal_banner [1-20]", session.Run("Ana sksteal_banner 25"));
        string preview = session.Run("Ana sksteal_banner 2");
        // Losses come first, Axes (level 100) before Swords (level 20), then the gains; Axes is
        // already at 100, so it gains +0 with the max-level reason.
        Assert.Contains("[banner] -1 Axes / Stolen by Preview\nAna    | [banner] -1 Swords / Stolen by Preview\nAna    | [banner] +0 Axes / Already at max level\nAna    | [banner] +1 Swords / Stolen from Preview", preview);
        Assert.Contains("Preview: 4 banner(s) queued (2 lose, 2 gain)", preview);

        // With god mode on, sksteal_die refuses to run.
        Assert.Contains("God mode is on; turn it off first (god)", session.Run("Ana god", "Ana sksteal_die"));
        // The second god line turns god mode off again, so this death goes through.
        string untagged = session.Run("Ana god", "Ana sksteal_die");
        Assert.Contains("Killed (not In Combat)", untagged);
        Assert.DoesNotContain("PvP death", untagged);
        // Right after that death there is no living player to kill.
        Assert.Contains("No living local player", session.Run("Ana sksteal_die"));
        // After the wait a player exists again, so the tagged death can run.
        string tagged = session.Run("wait 10", "Ana sksteal_tag Bob", "Ana sksteal_die");
        // The death id is 16 lowercase hex digits.
        Assert.Matches(@"PvP death: credit Bob \(-\d+, Direct\), final blow Environment \[Skill Steal's ledger\], death [0-9a-f]{16}", tagged);
        Assert.Contains("Killed while In Combat", tagged);
    }

    [Fact]
    public void Leaving_the_world_resets_the_mods_state()
    {
        using var session = new Session();
        // The tag is set before leaving; hosting again must start from an empty ledger.
        session.Run("host Ana", "Ana sksteal_tag Bob", "Ana leave");
        Assert.Contains("ledger: not In Combat", session.Run("host Ana", "Ana sksteal_status"));
    }
}
