/*
 * Runs worlds with a dedicated server and joining players, driving hits, falls, leaves and waits.
 * It checks each stage of a steal: the victim's PvP death report, the server's KILL log and
 * StealRequest, the victim's loss, and the killer's grant with banners. It also covers deaths
 * outside combat, Enabled off, killers who left, victims with nothing to take, grants queued until
 * respawn, steal timeouts, synced settings and the API events. Log concatenates every dated steal
 * log in the server's folder and fails if there is none.
 */
using System;
using System.IO;
using Xunit;

namespace SkillSteal.Tests;

// Jobs 2 (the server's settings), 4 to 9 and 11 across the games of a world.
public class StealTests
{
    // The server's steal log: one file a day, steal-YYYY-MM-DD.log.
    private static string Log(Session session)
    {
        // The pattern matches only dated file names, so other files in that folder are ignored.
        string[] files = Directory.GetFiles(Path.Combine(session.Folder, "server", "BepInEx", "SkillSteal"), "steal-????-??-??.log");
        Assert.NotEmpty(files);
        // Files are joined in GetFiles order; the callers only use Contains, so the order does not
        // matter.
        return string.Concat(System.Linq.Enumerable.Select(files, File.ReadAllText));
    }

    [Fact]
    public void Bob_kills_Ana_and_takes_one_level_of_each_of_her_top_skills()
    {
        using var session = new Session();
        // The server's SkillsStolen of 2 is what applies to Ana's death, not the players' own
        // default of 5.
        session.Run("server", "server set SkillsStolen 2", "join Ana", "join Bob",
            "Ana raiseskill swords 20.5", "Ana raiseskill axes 10", "Ana raiseskill bows 3", "Bob raiseskill axes 99.25");
        // Two hits of 60 kill Ana; in this world Ana is player 1002 and Bob is 1003.
        string death = session.Run("Bob hit Ana 60", "Bob hit Ana 60");
        Assert.Matches(@"Ana    \| \[Info   :Skill Steal\] PvP death: credit Bob \(1003, Direct\), final blow Player \[Skill Steal's ledger\], death [0-9a-f]{16}", death);
        Assert.Contains("[server] ", death);
        Assert.Contains("KILL  death=", death);
        Assert.Contains("victim=\"Ana\" (1002) killer=\"Bob\" (1003) source=Direct finalBlow=Player pos=(200.0, 0.0, 0.0)", death);
        Assert.Contains("Accepted StealRequest death", death);

        // The wait lets the request, result and grant exchange finish.
        string steal = session.Run("wait 10");
        Assert.Contains("Steal by Bob (death ", steal);
        // Swords 20.5 and Axes 10 are her two highest skills, and each drops one level while
        // keeping its progress; Bows 3 stays because only 2 are taken.
        Assert.Contains("lost 2 level(s): Swords 20 (50 %) -> Swords 19 (50 %); Axes 10 (0 %) -> Axes 9 (0 %)", steal);
        Assert.Contains("Ana    | [banner] -1 Swords / Stolen by Bob\nAna    | [banner] -1 Axes / Stolen by Bob", steal);
        Assert.Contains("skills=Swords,Axes granted=yes", steal);
        // Swords goes from 0 to 1, and Axes 99.25 reaches 100 with its 25 % progress gone.
        Assert.Contains("Swords 0 (0 %) -> Swords 1 (0 %); Axes 99 (25 %) -> Axes 100 (0 %)", steal);
        Assert.Contains("Bob    | [banner] +1 Swords / Stolen from Ana\nBob    | [banner] +1 Axes / Stolen from Ana", steal);
        string log = Log(session);
        Assert.Contains(" KILL  death=", log);
        Assert.Contains(" STEAL death=", log);
        Assert.Contains("skills=Swords,Axes granted=yes", log);
        Assert.Contains("level 19, progress 50 %", session.Run("Ana sksteal_status"));
    }

    [Fact]
    public void A_steal_works_with_the_host_as_victim_and_as_killer()
    {
        using var session = new Session();
        session.Run("host Ana", "join Bob", "Ana raiseskill swords 20", "Bob raiseskill axes 30");
        // Ana hosts, so the server's lines appear in her game with the [server] prefix.
        string hostVictim = session.Run("Bob hit Ana 200", "wait 10");
        Assert.Contains("Ana    | [Info   :Skill Steal] [server] ", hostVictim);
        Assert.Contains("Swords 20 (0 %) -> Swords 19 (0 %)", hostVictim);
        Assert.Contains("Bob    | [banner] +1 Swords / Stolen from Ana", hostVictim);

        string hostKiller = session.Run("Ana hit Bob 200", "wait 10");
        Assert.Contains("Axes 30 (0 %) -> Axes 29 (0 %)", hostKiller);
        Assert.Contains("Ana    | [banner] +1 Axes / Stolen from Bob", hostKiller);
        // Bob now holds Axes 30 and the Swords 1 he gained above, so both are taken and granted to
        // Ana (1001).
        Assert.Contains("killer=\"Ana\" (1001) skills=Axes,Swords granted=yes", hostKiller);
    }

    [Fact]
    public void Without_combat_a_death_gives_no_credit_and_resets_the_ledger()
    {
        using var session = new Session();
        // One 10-damage hit starts combat, and waiting 61 seconds runs past the 60s duration.
        session.Run("server", "join Ana", "join Bob", "Bob hit Ana 10");
        Assert.Contains("ledger: not In Combat", session.Run("wait 61", "Ana sksteal_status"));
        string death = session.Run("Ana fall 200");
        Assert.DoesNotContain("PvP death", death);
        Assert.DoesNotContain("KILL", death);
        // The death clears the ledger, so no last attacker is left afterwards.
        Assert.DoesNotContain("last attacker", session.Run("wait 10", "Ana sksteal_status"));
    }

    [Fact]
    public void With_Enabled_off_the_server_logs_the_kill_and_steals_nothing()
    {
        using var session = new Session();
        // Enabled is turned off on the server before anyone joins.
        session.Run("server", "server set Enabled false", "join Ana", "join Bob", "Ana raiseskill swords 20");
        string output = session.Run("Bob hit Ana 200", "wait 10");
        Assert.Contains("KILL  death=", output);
        Assert.DoesNotContain("StealRequest", output);
        Assert.DoesNotContain("STEAL", output);
        // The log file likewise has the KILL and no STEAL.
        Assert.DoesNotContain("STEAL", Log(session));
    }

    [Fact]
    public void The_grant_says_when_the_killer_left_or_nothing_was_stolen()
    {
        using var session = new Session();
        session.Run("server", "join Ana", "join Bob", "join Carl", "Ana raiseskill swords 20");
        // Carl leaves before the steal finishes, so the server discards the gain and logs the
        // reason.
        string offline = session.Run("Carl hit Ana 200", "Carl leave", "wait 10");
        Assert.Contains("[server] Killer Carl (1004) is offline: gain discarded", offline);
        Assert.Contains("skills=Swords granted=no(killer offline)", offline);

        // Bob never raised a skill, so Ana's kill of him takes nothing and the grant is skipped.
        string nothing = session.Run("Ana hit Bob 200", "wait 10");
        Assert.Contains("nothing to take (no skill at level 1+)", nothing);
        Assert.Contains("skills=none granted=no(nothing stolen)", nothing);
        Assert.DoesNotContain("Stole from", nothing);
    }

    [Fact]
    public void The_killer_gets_a_grant_at_respawn_a_skill_at_100_stays_and_the_skill_cap_is_reapplied()
    {
        using var session = new Session();
        // Bob starts with Swords at 100, and skillcap 100 is set on his game.
        session.Run("server", "join Ana", "join Bob", "Ana raiseskill swords 21", "Ana raiseskill axes 20", "Bob raiseskill swords 100",
            "Bob set DebugLogging true", "Bob skillcap 100");
        // Bob falls to his death while the steal is in flight, so the grant arrives when he has no
        // player and is held.
        string dead = session.Run("Bob hit Ana 200", "wait 5", "Bob fall 200", "wait 6");
        Assert.Contains("Bob    | [Info   :Skill Steal] Accepted StealGrant death ", dead);
        Assert.Contains("from Ana: Swords,Axes; no local player yet (respawn load), applying when the player spawns", dead);
        Assert.DoesNotContain("Stole from", dead);

        string respawn = session.Run("wait 5");
        Assert.Contains("Bob    | Bob spawned\nBob    | [Info   :Skill Steal] Player spawned: applying 0 queued steal(s) and 1 queued grant(s)", respawn);
        // Swords stays at 100 and is marked capped, while Axes goes from 0 to 1.
        Assert.Contains("Swords 100 (0 %) (capped); Axes 0 (0 %) -> Axes 1 (0 %)", respawn);
        Assert.Contains("[banner] +0 Swords / Already at max level", respawn);
        Assert.Contains("[banner] +1 Axes / Stolen from Ana", respawn);
        Assert.Contains("Bob    | [Info   :Skill Steal] [debug] Skill cap is on: rebalanced after gaining Axes", respawn);
        // After the rebalance for Axes, status shows Swords at 99, one below where the grant left
        // it.
        Assert.Contains("Swords (Swords): level 99, progress 0 %", session.Run("Bob sksteal_status"));
    }

    [Fact]
    public void A_steal_whose_victim_never_answers_times_out()
    {
        using var session = new Session();
        // Ana leaves right after dying, so the server's steal request is never answered.
        session.Run("server", "join Ana", "join Bob", "Ana raiseskill swords 20", "Bob hit Ana 200", "Ana leave");
        // The timeout falls between 55 and 66 seconds after the death.
        Assert.DoesNotContain("STEAL-TIMEOUT", session.Run("wait 55"));
        string output = session.Run("wait 11");
        Assert.Contains("[Warning:Skill Steal] [server] ", output);
        Assert.Contains("STEAL-TIMEOUT death=", output);
        Assert.Contains("victim=\"Ana\" (1002): no reply from the victim", Log(session));
        Assert.DoesNotContain(" STEAL death", Log(session));
    }

    [Fact]
    public void Players_get_the_servers_synced_settings_on_joining_and_after_a_change()
    {
        using var session = new Session();
        // Ana's own SkillsStolen and ShowBanners edits are made while she is joined.
        session.Run("server", "server set SkillsStolen 2", "join Ana", "Ana set SkillsStolen 9", "Ana set ShowBanners false", "Ana leave");
        // On rejoining, the server's skillsStolen=2 replaces her 9, while banners=False still
        // reflects her own setting.
        Assert.Contains("Ana    | [Info   :Skill Steal] Received server config: enabled=True, skillsStolen=2, matchPvPRT=True, combat=60s, dot=True, traps=True, tames=True, summons=True, log=True, banners=False", session.Run("join Ana"));
        // Her file keeps 9, so synced values are applied without changing the local config file.
        Assert.Contains("SkillsStolen = 9", session.File("Ana", "config/ValvoVex.SkillSteal.cfg"));

        // A server change is pushed to joined players, and Ana's rules line is relogged.
        string update = session.Run("server set CountTames false");
        Assert.Contains("Ana    | [Info   :Skill Steal] Combat rules: source=SkillSteal, combat=60s, dot=True, traps=True, tames=False", update);
        Assert.Contains("Ana    | [Info   :Skill Steal] Server config updated: enabled=True, skillsStolen=2, matchPvPRT=True, combat=60s, dot=True, traps=True, tames=False", update);
    }

    [Fact]
    public void KillConfirmed_and_SkillsStolen_reach_the_listeners()
    {
        using var session = new Session();
        session.Run("server", "server set DebugLogging true", "join Ana", "join Bob", "Ana raiseskill swords 20");
        string output = session.Run("Bob hit Ana 200", "wait 10");
        Assert.Matches(@"\[debug\] \[api\] KillConfirmed: death [0-9a-f]{16}: Ana \(1002\) killed by Bob \(1003\), Direct, final blow Player", output);
        // Swords appears with its type number 1 and its new level of 19.
        Assert.Contains("final blow Player; 1 skill(s) [Swords (1) -> 19], killer granted=True", output);
    }
}
