/*
 * Delivers hand-built KillEvent, StealResult and StealGrant packages through Session.Deliver with
 * a chosen sending peer. Each is expected to be dropped unless it comes from the right peer,
 * matches pending state and is seen for the first time. World builds a server with Ana and Bob
 * joined and Ana's Swords and Axes at 20, so a steal has something to take.
 */
using System.Collections.Generic;
using System.Text.RegularExpressions;
using SkillSteal.Core;
using Xunit;

namespace SkillSteal.Tests;

// Packages from a game that replays or forges them: the server and the players trust none of them.
// Uids: server 1, Ana 2, Bob 3.
public class TrustTests
{
    private static Session World()
    {
        var session = new Session();
        session.Run("server", "join Ana", "join Bob", "Ana raiseskill swords 20", "Ana raiseskill axes 20");
        return session;
    }

    [Fact]
    public void The_server_takes_a_kill_once_and_only_from_the_victims_game_and_the_victim_drops_a_foreign_request()
    {
        using var session = World();
        // Death id 77 is 0x4d, which the logs print as 000000000000004d.
        byte[] kill = KillEventPacket.FromDeath(77, 1002, "Ana", new AttackerInfo(1003, "Bob", AttackSource.Direct, 0), FinalBlow.Player, 0, 0, 0, 0).ToBytes();
        // Peer 3 is Bob's game, which does not control victim 1002.
        Assert.Contains("Dropped a KillEvent from peer 3: it does not control victim 1002", session.Deliver("server", 3, "SkillSteal_KillEvent", kill));

        string taken = session.Deliver("server", 2, "SkillSteal_KillEvent", kill);
        Assert.Contains("KILL  death=000000000000004d victim=\"Ana\" (1002)", taken);
        // The server then asks Ana's game for 5 skills, and her game drops the request because it
        // recorded no pending death.
        Assert.Contains("Dropped StealRequest death 000000000000004d: 5 skill(s), killer Bob: it doesn't match the pending death (none); already applied or replayed", taken);
        Assert.Contains("Dropped a duplicate KillEvent from peer 2 (death 000000000000004d)", session.Deliver("server", 2, "SkillSteal_KillEvent", kill));
        // Cutting the package to its first 10 bytes makes it unreadable.
        Assert.Contains("Dropped a malformed KillEvent from peer 2", session.Deliver("server", 2, "SkillSteal_KillEvent", kill[..10]));
    }

    [Fact]
    public void The_server_grants_a_result_once_from_the_victims_game_and_the_killer_takes_a_grant_once_from_the_server()
    {
        using var session = World();
        // Takes the id of a real death so the packages below refer to a steal the server is
        // waiting on.
        string death = Regex.Match(session.Run("Bob hit Ana 200"), "PvP death: .*, death ([0-9a-f]{16})").Groups[1].Value;
        long deathId = long.Parse(death, System.Globalization.NumberStyles.HexNumber);
        var stolen = new List<StolenSkillEntry> { new StolenSkillEntry(7, "Axes", 19), new StolenSkillEntry(1, "Swords", 19) };
        byte[] result = HandshakePackets.WriteResult(deathId, stolen);

        Assert.Contains($"Dropped a StealResult from peer 3 for death {death}: the victim is peer 2", session.Deliver("server", 3, "SkillSteal_StealResult", result));
        var six = new List<StolenSkillEntry>();
        for (int type = 1; type <= 6; type++) six.Add(new StolenSkillEntry(type, "Skill", 1));
        // Six entries exceed the 5 that were requested.
        Assert.Contains("6 skills, only 5 were requested", session.Deliver("server", 2, "SkillSteal_StealResult", HandshakePackets.WriteResult(deathId, six)));
        // Death id 5 has no outstanding steal.
        Assert.Contains("no outstanding steal (late, repeated or unknown)", session.Deliver("server", 2, "SkillSteal_StealResult", HandshakePackets.WriteResult(5, stolen)));

        // After the real exchange completes, the same result is no longer outstanding.
        Assert.Contains("granted=yes", session.Run("wait 10"));
        Assert.Contains($"Dropped a StealResult from peer 2 for death {death}: no outstanding steal", session.Deliver("server", 2, "SkillSteal_StealResult", result));

        byte[] grant = HandshakePackets.WriteGrant(deathId, "Ana", stolen);
        // Bob's game takes grants only from the server, peer 1.
        Assert.Contains("Dropped a StealGrant from peer 2: not the server", session.Deliver("Bob", 2, "SkillSteal_StealGrant", grant));
        // The grant does come from the server, but Bob has already applied that death.
        string replay = session.Deliver("Bob", 1, "SkillSteal_StealGrant", grant);
        Assert.Contains($"Dropped a repeated StealGrant death {death}", replay);
        Assert.DoesNotContain("Stole from", replay);

        // Skill type 50 is unknown to the killer's game, so it is skipped and named in the log.
        string unknown = session.Deliver("Bob", 1, "SkillSteal_StealGrant", HandshakePackets.WriteGrant(99, "Ana", new[] { new StolenSkillEntry(50, "Magic", 3) }));
        Assert.Contains("[killer] Skipped Magic (50) from Ana: this game doesn't know that skill", unknown);
    }
}
