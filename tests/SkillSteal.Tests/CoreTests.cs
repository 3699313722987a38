/*
 * Tests the core rules one at a time: how a hit is attributed, the combat window, the expiring
 * map, the packet formats, killer lookup, skill level moves, log lines, banner text, name cleaning
 * and the event hub. Time comes from the _now field through Clock, so a test moves time by
 * assigning _now, and every clock built from it sees the change on its next read. xUnit makes a
 * new CoreTests for each test, so _now starts again at 100 in each one. Parallel runs are turned
 * off for the assembly because SkillStealEvents keeps its listeners in static events, which the
 * event test attaches and then detaches.
 */
using System;
using System.Collections.Generic;
using SkillSteal;
using SkillSteal.Api;
using SkillSteal.Core;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SkillSteal.Tests;

// The rules in src/Core that the jobs rest on.
public class CoreTests
{
    /// <summary>
    /// Starts at 100 in every test because xUnit builds a fresh instance for each test, so time
    /// moved in one test does not carry into the next.
    /// </summary>
    private double _now = 100;
    /// <summary>
    /// A new FuncClock on each read, but each one reads the same field, so a ledger or map built
    /// earlier still follows later changes to _now.
    /// </summary>
    private IClock Clock => new FuncClock(() => _now);

    [Fact]
    public void Attribution_credits_each_kind_but_never_the_victim_or_a_kind_switched_off()
    {
        // Fire's owner is Bob, set at t=90. The tick below is still stamped with the current time
        // (100), not the time the owner was set.
        var ledger = new CombatLedger(Clock, () => 60);
        ledger.SetDotOwner(DotKind.Fire, new AttackerInfo(7, "Bob", AttackSource.Direct, 90));
        var all = AttributionSettings.All;

        Assert.Equal(AttackSource.Direct, Attribution.Resolve(AttackFacts.FromPlayer(7, "Bob"), 1, all, ledger, _now).Source);
        Assert.Equal(AttackSource.Tame, Attribution.Resolve(AttackFacts.FromCreatureOwner(7, "Bob", false), 1, all, ledger, _now).Source);
        Assert.Equal(AttackSource.Summon, Attribution.Resolve(AttackFacts.FromCreatureOwner(7, "Bob", true), 1, all, ledger, _now).Source);
        Assert.Equal(AttackSource.Trap, Attribution.Resolve(AttackFacts.FromPiece(7, "Bob"), 1, all, ledger, _now).Source);
        AttackerInfo tick = Attribution.Resolve(AttackFacts.FromDotTick(DotKind.Fire), 1, all, ledger, _now);
        // The tick takes Bob's id from the recorded fire owner but gets the source DamageOverTime
        // and the time of the tick.
        Assert.Equal((7L, AttackSource.DamageOverTime, 100.0), (tick.PlayerId, tick.Source, tick.Time));
        // Poison has no recorded owner, so its tick credits nobody.
        Assert.Null(Attribution.Resolve(AttackFacts.FromDotTick(DotKind.Poison), 1, all, ledger, _now));

        // The victim is player 1, so a hit from player 1 in any form, whether his own hit, his
        // creature or his piece, gives no credit.
        foreach (AttackFacts own in new[] { AttackFacts.FromPlayer(1, "Ana"), AttackFacts.FromCreatureOwner(1, "Ana", false), AttackFacts.FromPiece(1, "Ana") })
        {
            Assert.Null(Attribution.Resolve(own, 1, all, ledger, _now));
        }
        // Victim 7 is the fire owner himself, so his own burn gives no credit.
        Assert.Null(Attribution.Resolve(AttackFacts.FromDotTick(DotKind.Fire), 7, all, ledger, _now));

        // Each of these settings leaves out only the flag for the kind being tried. Here every
        // flag except CountTames is set, and a tame still gives null.
        Assert.Null(Attribution.Resolve(AttackFacts.FromCreatureOwner(7, "Bob", false), 1, new AttributionSettings { CountSummons = true, CountTrapsAndDefenses = true, CountDamageOverTime = true }, ledger, _now));
        Assert.Null(Attribution.Resolve(AttackFacts.FromCreatureOwner(7, "Bob", true), 1, new AttributionSettings { CountTames = true }, ledger, _now));
        Assert.Null(Attribution.Resolve(AttackFacts.FromPiece(7, "Bob"), 1, new AttributionSettings { CountTames = true }, ledger, _now));
        Assert.Null(Attribution.Resolve(AttackFacts.FromDotTick(DotKind.Fire), 1, new AttributionSettings { CountTames = true }, ledger, _now));
    }

    [Fact]
    public void CombatLedger_window_refuses_self_and_keeps_dot_owners_apart()
    {
        // A local captured by the lambda, so the ledger reads whatever value it holds at the
        // moment it asks.
        double duration = 15;
        // SelfPlayerId 1 marks the local player. A hit he records against himself is refused and
        // does not open the window.
        var ledger = new CombatLedger(Clock, () => duration) { SelfPlayerId = 1 };
        Assert.False(ledger.RecordHit(new AttackerInfo(1, "Ana", AttackSource.Direct, _now)));
        Assert.False(ledger.IsInCombat);

        // A hit at t=100 with a duration of 15 opens a window that ends at 115.
        Assert.True(ledger.RecordHit(new AttackerInfo(7, "Bob", AttackSource.Direct, _now)));
        duration = 600; // read again only at the next hit
        _now = 114.9;
        Assert.True(ledger.IsInCombat);
        // 115 − 114.9 = 0.1. This is compared to three decimals because 114.9 has no exact binary
        // value.
        Assert.Equal(0.1, ledger.Remaining, 3);
        // At exactly 115 the window is closed, so its end is exclusive, and Remaining stops at 0
        // instead of going negative.
        _now = 115;
        Assert.False(ledger.IsInCombat);
        Assert.Equal(0.0, ledger.Remaining);

        // The local player cannot become a DoT owner, just as his own hit is refused.
        Assert.False(ledger.SetDotOwner(DotKind.Fire, new AttackerInfo(1, "Ana", AttackSource.Direct, _now)));
        Assert.True(ledger.SetDotOwner(DotKind.Fire, new AttackerInfo(7, "Bob", AttackSource.Direct, _now)));
        // Owners are kept per kind, so a Fire owner does not answer for Spirit.
        Assert.False(ledger.TryGetDotOwner(DotKind.Spirit, out _));
        ledger.ClearDotOwner(DotKind.Fire);
        Assert.False(ledger.TryGetDotOwner(DotKind.Fire, out _));

        ledger.SetDotOwner(DotKind.Poison, new AttackerInfo(7, "Bob", AttackSource.Direct, _now));
        // Reset clears both the last attacker and every DoT owner.
        ledger.Reset();
        Assert.Null(ledger.LastAttacker);
        Assert.False(ledger.TryGetDotOwner(DotKind.Poison, out _));
    }

    [Fact]
    public void ExpiringMap_hides_expired_entries_and_sweeps_them_oldest_first()
    {
        // Entries live 30 seconds from the moment they are added, here from t=100.
        var map = new ExpiringMap<string>(Clock, 30);
        Assert.True(map.TryAdd(1, "a"));
        // A live key keeps its first value, and TryAdd reports the refusal.
        Assert.False(map.TryAdd(1, "b"));
        _now = 110;
        map.TryAdd(2, "b");
        // At 130, key 1 (added at 100) is exactly 30 old and already counts as expired, while key
        // 2 (added at 110) is 20 old and still live.
        _now = 130;
        Assert.False(map.Contains(1));
        Assert.True(map.TryGet(2, out string two));
        Assert.Equal("b", two);
        // Count skips the expired key 1 even though no sweep has run yet.
        Assert.Equal(1, map.Count);
        Assert.True(map.TryAdd(1, "c")); // an expired key takes a new value
        // At 200 both entries are expired. The sweep returns them in the order they were added:
        // key 2 at 110, then key 1 re-added at 130.
        _now = 200;
        List<KeyValuePair<long, string>> swept = map.RemoveExpired();
        Assert.Equal(new long[] { 2, 1 }, swept.ConvertAll(pair => pair.Key));
        // A swept entry is gone for good.
        Assert.False(map.TryRemove(2, out _));
        // A lifetime of zero is refused when the map is built.
        Assert.Throws<ArgumentOutOfRangeException>(() => new ExpiringMap<int>(Clock, 0));
    }

    [Fact]
    public void HandshakePackets_round_trip_and_refuse_malformed_input()
    {
        // The levels 19 and 9 go through the packets as each victim's level after the steal.
        var skills = new List<StolenSkillEntry> { new StolenSkillEntry(1, "Swords", 19f), new StolenSkillEntry(7, "Axes", 9f) };
        StealRequest request = HandshakePackets.ReadRequest(HandshakePackets.WriteRequest(42, 5, "Bob"));
        Assert.Equal((42L, 5, "Bob"), (request.DeathId, request.Count, request.KillerName));
        StealResult result = HandshakePackets.ReadResult(HandshakePackets.WriteResult(42, skills));
        // Death id 42 is printed as sixteen hex digits.
        Assert.Equal("StealResult death 000000000000002a: Swords,Axes", result.ToString());
        StealGrant grant = HandshakePackets.ReadGrant(HandshakePackets.WriteGrant(42, "Ana", skills));
        Assert.Equal(("Ana", 9f), (grant.VictimName, grant.Skills[1].VictimLevelAfter));

        // Each malformed case patches a copy of these good bytes. As the patches show, the death
        // id fills bytes 2 to 9 and byte 10 holds the entry count.
        byte[] good = HandshakePackets.WriteResult(42, skills);
        Assert.Null(HandshakePackets.ReadResult(null));
        Assert.Null(HandshakePackets.ReadResult(good[..^2]));                     // truncated
        Assert.Null(HandshakePackets.ReadRequest(good));                          // other kind
        Assert.Null(HandshakePackets.ReadResult(Patched(good, 0, 2)));            // other version
        Assert.Null(HandshakePackets.ReadResult(Patched(good, 2, 0, 0, 0, 0, 0, 0, 0, 0))); // death 0
        // 33 entries is refused on read, just as the writers below refuse 33 when writing.
        Assert.Null(HandshakePackets.ReadResult(Patched(good, 10, 33)));          // too many entries
        Assert.Null(HandshakePackets.ReadRequest(Patched(HandshakePackets.WriteRequest(42, 5, "Bob"), 10, 0))); // count 0
        // The writer accepts each of these entries, whether skill type 0, type 999, level 101 or a
        // NaN level, but the reader refuses the whole packet.
        foreach (StolenSkillEntry bad in new[] { new StolenSkillEntry(0, "None", 1), new StolenSkillEntry(999, "All", 1), new StolenSkillEntry(1, "Swords", 101), new StolenSkillEntry(1, "Swords", float.NaN) })
        {
            Assert.Null(HandshakePackets.ReadResult(HandshakePackets.WriteResult(42, new[] { bad })));
        }
        // The same skill type listed twice is refused.
        Assert.Null(HandshakePackets.ReadResult(HandshakePackets.WriteResult(42, new[] { skills[0], skills[0] }))); // a type twice

        Assert.Throws<ArgumentOutOfRangeException>(() => HandshakePackets.WriteRequest(42, 33, "Bob"));
        // Death id 0 is refused when writing, with an ArgumentException.
        Assert.Throws<ArgumentException>(() => HandshakePackets.WriteGrant(0, "Ana", skills));
        // Assert.Throws checks the exact type, so 33 entries throws ArgumentException itself
        // rather than the out-of-range subtype that WriteRequest throws.
        Assert.Throws<ArgumentException>(() => HandshakePackets.WriteResult(42, new StolenSkillEntry[33]));
    }

    [Fact]
    public void KillEventPacket_round_trips_clips_names_and_refuses_malformed_input()
    {
        var killer = new AttackerInfo(7, "Bob", AttackSource.Trap, 1);
        // A 70-character victim name, with killer source Trap, final blow Fall, position (1, 2, 3)
        // and time 99.
        KillEventPacket packet = KillEventPacket.FromDeath(42, 1, new string('a', 70), killer, FinalBlow.Fall, 1, 2, 3, 99);
        byte[] bytes = packet.ToBytes();
        KillEventPacket read = KillEventPacket.FromBytes(bytes);
        // After the round trip the packet matches apart from the name, which is cut to its first
        // 64 characters.
        Assert.Equal(packet.ToString().Replace(new string('a', 70), new string('a', 64)), read.ToString());
        Assert.Equal((1f, 2f, 3f, 99L), (read.X, read.Y, read.Z, read.UnixTimeMs));

        // The two bytes here and after it are each patched with 5, which the reader must refuse.
        // 22 bytes back leaves room for three 4-byte coordinates and the 8-byte time after them.
        int sourceAt = bytes.Length - 22;
        // Cut short by a single byte is enough to refuse the packet.
        Assert.Null(KillEventPacket.FromBytes(bytes[..^1]));
        Assert.Null(KillEventPacket.FromBytes(Patched(bytes, 0, 2)));
        Assert.Null(KillEventPacket.FromBytes(Patched(bytes, sourceAt, 5)));
        Assert.Null(KillEventPacket.FromBytes(Patched(bytes, sourceAt + 1, 5)));
        // ToBytes writes death 0 without complaint, but FromBytes refuses it.
        packet.DeathId = 0;
        Assert.Null(KillEventPacket.FromBytes(packet.ToBytes()));
        // A null killer throws when the packet is built instead of producing a packet.
        Assert.Throws<ArgumentNullException>(() => KillEventPacket.FromDeath(42, 1, "Ana", null, FinalBlow.Player, 0, 0, 0, 0));
    }

    [Fact]
    public void KillerLookup_prefers_the_id_then_the_exact_name_and_skips_uid_0()
    {
        // Peers are (uid, id, name). The uid-0 Bob with id 7 is skipped, so the id match is Robert
        // at uid 4, even though his name differs.
        var peers = new[] { new PeerIdentity(0, 7, "Bob"), new PeerIdentity(3, 8, "Bob"), new PeerIdentity(4, 7, "Robert") };
        Assert.True(KillerLookup.TryFind(peers, 7, "Bob", out PeerIdentity byId));
        Assert.Equal(4, byId.Uid);
        // No peer carries the name-derived id, so lookup falls back to the exact name. It skips
        // uid 0 again and finds uid 3.
        Assert.True(KillerLookup.TryFind(peers, NameIds.FromName("Bob"), "Bob", out PeerIdentity byName));
        Assert.Equal(3, byName.Uid);
        // An unknown id and a name that differs only in case find nothing, so the name match is
        // case-sensitive.
        Assert.False(KillerLookup.TryFind(peers, 9, "bob", out _));
        // A null peer list gives false instead of throwing.
        Assert.False(KillerLookup.TryFind(null, 7, "Bob", out _));
    }

    [Fact]
    public void SkillMath_picks_the_top_skills_and_moves_one_level_keeping_the_bar()
    {
        // Snapshots are (type, name, level, accumulator). Swords, Axes and Knives share level 20,
        // with Swords 80% and the other two 30% toward the next level.
        var skills = new[]
        {
            new SkillSnapshot(1, "Swords", 20, 0.8f * SkillMath.NextLevelRequirement(20)),
            new SkillSnapshot(2, "Axes", 20, 0.3f * SkillMath.NextLevelRequirement(20)),
            new SkillSnapshot(3, "Bows", 30, 0),
            new SkillSnapshot(4, "Clubs", 0.5f, 0),
            new SkillSnapshot(999, "All", 50, 0),
            new SkillSnapshot(5, "Knives", 20, 0.3f * SkillMath.NextLevelRequirement(20)),
        };
        // Bows at 30 comes first. Among the level-20 skills Swords wins on progress, and Axes and
        // Knives tie and keep their input order. Clubs at 0.5 and type 999 are not picked, so
        // asking for five yields four.
        Assert.Equal(new[] { "Bows", "Swords", "Axes", "Knives" }, SkillMath.PickTop(skills, 5).ConvertAll(s => s.Name));
        Assert.Equal(2, SkillMath.PickTop(skills, 2).Count);
        // A count of zero gives an empty list, not an error.
        Assert.Empty(SkillMath.PickTop(skills, 0));

        // Going from 20 to 19, the accumulator is rescaled to 19's requirement so the bar stays at
        // 80%. The same holds going up to 21.
        SkillChange lost = SkillMath.LoseLevel(skills[0]);
        Assert.Equal(19f, lost.After.Level);
        Assert.Equal(0.8f, SkillMath.Progress(19, lost.After.Accumulator), 4);
        SkillChange gained = SkillMath.GainLevel(skills[0]);
        Assert.Equal(21f, gained.After.Level);
        Assert.Equal(0.8f, SkillMath.Progress(21, gained.After.Accumulator), 4);

        // Gaining from 99.5 stops at 100 with an empty bar. Capped stays false because the level
        // still moved.
        SkillChange toMax = SkillMath.GainLevel(new SkillSnapshot(1, "Swords", 99.5f, 5));
        Assert.Equal((100f, 0f, false), (toMax.After.Level, toMax.After.Accumulator, toMax.Capped));
        // Only a skill already at 100 reports Capped.
        SkillChange capped = SkillMath.GainLevel(new SkillSnapshot(1, "Swords", 100, 0));
        Assert.True(capped.Capped);
        Assert.Equal(100f, capped.After.Level);
        // A NaN accumulator reads as no progress.
        Assert.Equal(0f, SkillMath.Progress(10, float.NaN));
    }

    [Fact]
    public void StealLogFormat_writes_the_kill_steal_and_timeout_lines()
    {
        // Has 42 milliseconds so the log lines show three-digit milliseconds.
        var time = new DateTime(2026, 3, 4, 13, 5, 9, 42);
        // Death −1 prints as all f's. The double quotes in the victim name become single quotes,
        // the markup around the killer's name is stripped, and 12.34 and −5.54 round to one
        // decimal.
        var packet = KillEventPacket.FromDeath(-1, 1, "Ana \"A\"", new AttackerInfo(7, "<b>Bob</b>", AttackSource.Tame, 0), FinalBlow.Player, 12.34f, 0, -5.54f, 0);
        Assert.Equal("steal-2026-03-04.log", StealLogFormat.FileName(time));
        Assert.Equal("2026-03-04 13:05:09.042 KILL  death=ffffffffffffffff victim=\"Ana 'A'\" (1) killer=\"Bob\" (7) source=Tame finalBlow=Player pos=(12.3, 0.0, -5.5)",
            StealLogFormat.KillLine(time, packet));
        // Spaces in skill names become underscores and commas become semicolons, which keeps the
        // comma list readable. A skill with an empty name is written as its type number, 1.
        Assert.EndsWith("skills=Axe_Work,Bows;Long,1 granted=yes",
            StealLogFormat.StealLine(time, 1, "Ana", 1, "Bob", 7, new[] { new StolenSkillEntry(2, "Axe Work", 1), new StolenSkillEntry(3, "Bows,Long", 1), new StolenSkillEntry(1, "", 1) }, GrantOutcome.Granted));
        // A null skill list is written as none.
        Assert.EndsWith("skills=none granted=no(nothing stolen)", StealLogFormat.StealLine(time, 1, "Ana", 1, "Bob", 7, null, GrantOutcome.NothingStolen));
        Assert.Equal("no(killer offline)", StealLogFormat.Granted(GrantOutcome.KillerOffline));
        // Death 1 is also padded to sixteen hex digits.
        Assert.Equal("2026-03-04 13:05:09.042 STEAL-TIMEOUT death=0000000000000001 victim=\"Ana\" (1): no reply from the victim", StealLogFormat.TimeoutLine(time, 1, "Ana", 1));
    }

    [Fact]
    public void BannerText_uses_the_localized_template_or_falls_back_to_english()
    {
        // For a token it does not know, the fake localizer returns the token without its $ in
        // square brackets. BannerText treats that as unresolved and falls back to English.
        var words = new Dictionary<string, string> { ["$sksteal_lose"] = "Verloren: {0}", ["$sksteal_gain"] = "Gewonnen", ["$sksteal_stolen_by"] = "{0} {1}", ["$sksteal_capped"] = "Maximum" };
        Func<string, string> localize = token => words.TryGetValue(token, out string text) ? text : "[" + token.Substring(1) + "]";
        Assert.Equal("Verloren: Swords", BannerText.Title(BannerKind.Lose, "Swords", localize));
        // The gain template has no {0} for the skill name, so the English "+1 {0}" is used
        // instead.
        Assert.Equal("+1 Swords", BannerText.Title(BannerKind.Gain, "Swords", localize));        // no {0}
        Assert.Equal("+0 Swords", BannerText.Title(BannerKind.Capped, "Swords", localize));      // unresolved
        // The localized stolen-by template carries a {1}, and the English line is used in its
        // place. The killer's markup is still stripped.
        Assert.Equal("Stolen by Bob", BannerText.Line(BannerKind.Lose, "<b>Bob</b>", localize)); // does not format
        Assert.Equal("Maximum", BannerText.Line(BannerKind.Capped, "Bob", localize));
        // With no localizer at all, the English text is used.
        Assert.Equal("Already at max level", BannerText.Line(BannerKind.Capped, "Bob", null));
        // A null name shows as Unknown.
        Assert.Equal("Stolen from Unknown", BannerText.Line(BannerKind.Gain, null, null));
    }

    [Fact]
    public void TextSanitizer_NameIds_and_DeathIds_make_names_and_ids_safe()
    {
        // Tags and surrounding whitespace are removed before the name is used.
        Assert.Equal("Bob", TextSanitizer.Clean(" <color=red>Bob</color>\n"));
        // A name that is empty once tags are gone becomes Unknown, the same as null.
        Assert.Equal("Unknown", TextSanitizer.Clean("<b></b>"));
        Assert.Equal("Unknown", TextSanitizer.Clean(null));
        // Double quotes become single quotes, so a logged name cannot close the quoted field
        // around it.
        Assert.Equal("say 'hi'", TextSanitizer.ForLog("say \"hi\""));

        // The empty name maps to 0. Any other name gives the same negative id each time, and the
        // mapping is case-sensitive.
        Assert.Equal(0, NameIds.FromName(""));
        Assert.True(NameIds.FromName("Bob") < 0);
        Assert.Equal(NameIds.FromName("Bob"), NameIds.FromName("Bob"));
        Assert.NotEqual(NameIds.FromName("Bob"), NameIds.FromName("bob"));

        // New keeps drawing while the source yields 0, so 0, 0, 5 gives 5. A source that only ever
        // yields 0 still ends with 1, not 0.
        var values = new Queue<long>(new long[] { 0, 0, 5 });
        Assert.Equal(5, DeathIds.New(values.Dequeue));
        Assert.Equal(1, DeathIds.New(() => 0));
        Assert.NotEqual(0, DeathIds.New());
        // Negative ids are printed as their unsigned 64-bit hex.
        Assert.Equal("ffffffffffffffff", DeathIds.Format(-1));
    }

    [Fact]
    public void SkillStealEvents_report_a_throwing_listener_and_still_run_the_others()
    {
        // The packet's FinalBlow and Api.FinalBlow are separate enums. FromPacket maps Summon and
        // Mob across to their public counterparts.
        var kill = PvpKill.FromPacket(KillEventPacket.FromDeath(42, 1, "Ana", new AttackerInfo(7, "Bob", AttackSource.Summon, 0), FinalBlow.Mob, 0, 0, 0, 0), DateTime.Now);
        Assert.Equal((KillSource.Summon, Api.FinalBlow.Mob), (kill.Source, kill.FinalBlow));
        var seen = new List<string>();
        var errors = new List<string>();
        Action<PvpKill> thrower = _ => throw new InvalidOperationException("boom");
        Action<PvpKill> listener = k => seen.Add(k.VictimName);
        Action<PvpKill, IReadOnlyList<StolenSkill>, bool> stolenThrower = (_, __, ___) => throw new InvalidOperationException("boom");
        Action<PvpKill, IReadOnlyList<StolenSkill>, bool> stolen = (k, skills, granted) => seen.Add($"{skills[0]} {granted}");
        // The handlers are added to static events, with the throwing one first, so the test shows
        // the later listener still runs after the throw.
        SkillStealEvents.KillConfirmed += thrower;
        SkillStealEvents.KillConfirmed += listener;
        SkillStealEvents.SkillsStolen += stolenThrower;
        SkillStealEvents.SkillsStolen += stolen;
        // The finally detaches every handler even if an assert fails, so nothing stays attached to
        // the static events for other tests.
        try
        {
            // The return value counts the listeners that finished without throwing. The exception
            // from the thrower goes to the error callback.
            Assert.Equal(1, SkillStealEvents.RaiseKillConfirmed(kill, errors.Add));
            // A StolenSkill prints as name, type in brackets and level rounded to two decimals, so
            // 19.456 shows as 19.46.
            Assert.Equal(1, SkillStealEvents.RaiseSkillsStolen(kill, new[] { new StolenSkill(1, "Swords", 19.456f) }, true, errors.Add));
        }
        finally
        {
            SkillStealEvents.KillConfirmed -= thrower;
            SkillStealEvents.KillConfirmed -= listener;
            SkillStealEvents.SkillsStolen -= stolenThrower;
            SkillStealEvents.SkillsStolen -= stolen;
        }
        Assert.Equal(new[] { "Ana", "Swords (1) -> 19.46 True" }, seen);
        Assert.Equal(2, errors.Count);
        // The first report names the event and the listener's type. The second carries the
        // exception message.
        Assert.Contains("A KillConfirmed listener (SkillSteal.Tests.CoreTests", errors[0]);
        Assert.Contains("boom", errors[1]);
    }

    /// <summary>
    /// Works on a copy so every malformed case starts from the same good bytes. The values
    /// overwrite the bytes starting at at.
    /// </summary>
    private static byte[] Patched(byte[] data, int at, params byte[] values)
    {
        byte[] copy = (byte[])data.Clone();
        values.CopyTo(copy, at);
        return copy;
    }
}
