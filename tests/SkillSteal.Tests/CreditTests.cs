/*
 * Drives a whole simulated world through scripted Session lines, such as joins, hits, creature
 * attacks, builds and waits, and checks the credit and final blow that each death reports in the
 * output. World starts the server, joins Ana, Bob and Carl, turns on debug logging for Ana and Bob
 * so their credit lines are printed, then runs the test's own setup lines. Run returns the output
 * of the lines it was given, while Output holds every line so far. Each session is disposed by its
 * using when the test ends.
 */
using Xunit;

namespace SkillSteal.Tests;

// Job 3 and the final blow of job 4: who gets the kill, across the games of a world.
public class CreditTests
{
    private static Session World(params string[] lines)
    {
        var session = new Session();
        // Only Ana and Bob log debug lines, so the "credited" and "TrapHit sent" lines come from
        // their games alone.
        session.Run("server", "join Ana", "join Bob", "join Carl", "Ana set DebugLogging true", "Bob set DebugLogging true");
        session.Run(lines);
        return session;
    }

    [Fact]
    public void Burn_spirit_and_poison_ticks_credit_the_player_whose_hit_set_them()
    {
        using var session = World();
        // Bob's fire hit leaves a burn, and after wait 6 its ticks have killed Ana with the credit
        // going to Bob as DamageOverTime.
        string burn = session.Run("Bob hit Ana fire 100", "wait 6");
        Assert.Contains("Fire on you now credits Bob", burn);
        Assert.Contains("In Combat: hit credited to Bob (1003, DamageOverTime, t=", burn);
        Assert.Contains("PvP death: credit Bob (1003, DamageOverTime), final blow Player", burn);

        // Spirit and poison owners are kept apart. Each one is recorded with the source Direct of
        // the hit that set it.
        session.Run("wait 10", "Bob hit Ana spirit 10", "Carl hit Ana poison 10");
        string owners = session.Run("Ana sksteal_status");
        Assert.Contains("Spirit owner: Bob (1003, Direct", owners);
        Assert.Contains("Poison owner: Carl (1004, Direct", owners);
        // Carl made the latest hit, so a death now would be credited to his poison as
        // DamageOverTime.
        Assert.Contains("dying now would credit: Carl (1004, DamageOverTime", session.Run("wait 1.5", "Ana sksteal_status"));

        // Eight more waits later, a death with no hit credits Carl, with final blow Environment.
        string later = session.Run("wait 8", "Ana sksteal_die");
        Assert.Contains("PvP death: credit Carl (1004, DamageOverTime), final blow Environment", later);
    }

    [Fact]
    public void Tamed_creatures_and_summons_credit_their_owner_and_the_follow_target_wins()
    {
        using var session = World("Bob tame wolf", "Bob summon skel");
        // Searches every output line so far, not only the output of the last Run.
        Assert.Contains("Stamped tamer Bob on wolf", session.Output.Find(line => line.Contains("Stamped")));
        Assert.Contains("PvP death: credit Bob (1003, Tame), final blow Player", session.Run("wolf attack Ana 200"));
        Assert.Contains("PvP death: credit Bob (1003, Summon), final blow Player", session.Run("wait 10", "skel attack Ana 200"));
        // Once the wolf follows Carl, the credit goes to Carl even though Bob tamed it.
        Assert.Contains("PvP death: credit Carl (1004, Tame), final blow Player", session.Run("wait 10", "wolf follow Carl", "wolf attack Ana 200"));
    }

    [Fact]
    public void Traps_and_turret_bolts_credit_their_builder_through_the_server()
    {
        using var session = World("Bob build trap spikes", "Bob build turret tower");
        // A single 60-damage spike hit does not kill. Bob's game sends TrapHit and Ana's game
        // credits it, and the second hit below kills her.
        string first = session.Run("spikes hit Ana 60");
        Assert.Contains("Bob    | [Info   :Skill Steal] [debug] TrapHit sent: Ana hit by Bob's trap", first);
        Assert.Contains("Ana    | [Info   :Skill Steal] [debug] In Combat: hit credited to Bob (1003, Trap", first);
        Assert.Contains("PvP death: credit Bob (1003, Trap), final blow Player", session.Run("spikes hit Ana 60"));

        // Two turret bolts kill her, and the credit goes to Bob as Trap, the same as for the
        // spikes.
        Assert.Contains("PvP death: credit Bob (1003, Trap), final blow Player", session.Run("wait 10", "tower hit Ana 60", "tower hit Ana 60"));
    }

    [Fact]
    public void A_fall_while_in_combat_is_credited_with_final_blow_Fall()
    {
        // Bob's hit puts Ana In Combat, so her fall death is still credited to Bob, with final
        // blow Fall.
        using var session = World("Bob hit Ana 10");
        Assert.Contains("PvP death: credit Bob (1003, Direct), final blow Fall", session.Run("Ana fall 200"));
    }

    [Fact]
    public void The_final_blow_of_ones_own_creature_is_Mob_and_of_ones_own_hit_Self()
    {
        using var session = World("Ana tame wolf", "Bob hit Ana 10");
        // Ana's own wolf does not take the credit, which stays with Bob's earlier hit. Only the
        // final blow shows as Mob.
        Assert.Contains("PvP death: credit Bob (1003, Direct), final blow Mob", session.Run("wolf attack Ana 200"));
        // After wait 10 Bob hits again, then Ana's own hit kills her: the credit goes to Bob, and
        // the final blow is Self.
        Assert.Contains("PvP death: credit Bob (1003, Direct), final blow Self", session.Run("wait 10", "Bob hit Ana 10", "Ana hit Ana 200"));
    }

    [Fact]
    public void Each_kind_switched_off_gives_no_credit()
    {
        // All four kinds are switched off on the server before the creatures and the trap exist.
        using var session = World("server set CountTames false", "server set CountSummons false", "server set CountTrapsAndDefenses false",
            "server set CountDamageOverTime false", "Bob tame wolf", "Bob summon skel", "Bob build trap spikes");
        string output = session.Run("wolf attack Ana 50", "skel attack Ana 50", "spikes hit Ana 50", "wait 10");
        // With every kind off, these attacks neither credit anyone nor lead to a PvP death.
        Assert.DoesNotContain("credited", output);
        Assert.DoesNotContain("PvP death", output);

        // Bob's direct hit still credits him as Direct. Only the burn ticks no longer count, so
        // the death shows final blow Environment.
        string burn = session.Run("Bob hit Ana fire 100", "wait 6");
        Assert.DoesNotContain("DamageOverTime", burn);
        Assert.Contains("PvP death: credit Bob (1003, Direct), final blow Environment", burn);
    }

    [Fact]
    public void Ones_own_creatures_traps_and_burns_never_count()
    {
        using var session = World("Ana tame wolf", "Ana build trap spikes");
        // Ana's own wolf, trap and fire give no credit, so her fall after them is logged as a
        // death outside combat.
        string output = session.Run("wolf attack Ana 30", "spikes hit Ana 30", "Ana hit Ana fire 30", "wait 6", "Ana fall 200");
        Assert.DoesNotContain("credited", output);
        Assert.DoesNotContain("PvP death", output);
        Assert.Contains("Died, not In Combat", output);
    }
}
