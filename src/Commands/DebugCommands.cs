/*
 * Cheat-only console commands that let a tester drive and inspect the PvP death check without a
 * second player. They read shared ModState (ledger, client queues, server death tables),
 * KillCredit, SkillAccess and SkillMath. They change state only through the paths real play uses:
 * the ledger's RecordHit, the game's ApplyDamage, ModState.ResetAll and the banner queue. Register
 * must run before any of the commands exists in the console, and every output line goes to both
 * the console and the mod log.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Jotunn.Entities;
using Jotunn.Managers;
using SkillSteal.Compat;
using SkillSteal.Core;
using SkillSteal.SkillData;

namespace SkillSteal.Commands;

// Console commands for diagnosing the death check. "Forcing" a steal means
// actually killing a player, so instead:
//   sksteal_tag <name>  - mark that kill credit would go to <name> (ledger only,
//                         like a player-caused hit). With PvP Respawn Timer installed
//                         the PvP decision reads its debuff, so also run: pvprt_tag <name>
//   sksteal_die         - kill yourself for real, like a PvP death
//   sksteal_status      - everything the death check reads, and what it decides
//   sksteal_clear       - reset all Skill Steal combat state
//   sksteal_banner [n]  - preview both banner columns without changing anything
internal static class DebugCommands
{
    /// <summary>
    /// Each command is its own ConsoleCommand instance; Jotunn maps the console name from its Name
    /// property to its Run method.
    /// </summary>
    public static void Register()
    {
        CommandManager.Instance.AddConsoleCommand(new StatusCommand());
        CommandManager.Instance.AddConsoleCommand(new TagCommand());
        CommandManager.Instance.AddConsoleCommand(new DieCommand());
        CommandManager.Instance.AddConsoleCommand(new ClearCommand());
        CommandManager.Instance.AddConsoleCommand(new BannerCommand());
    }

    /// <summary>
    /// A null terminal only skips the console line; the log still gets every line, prefixed "[cmd]
    /// ".
    /// </summary>
    private static void Print(Terminal? context, string text)
    {
        if (context != null) context.AddString(text);
        Log.Info("[cmd] " + text);
    }

    private sealed class StatusCommand : ConsoleCommand
    {
        public override string Name => "sksteal_status";
        public override string Help =>
            "Skill Steal: show config, combat rules and the skills you would lose right now";
        public override bool IsCheat => true;

        /// <summary>
        /// Reports in a fixed order: environment and config, then server tables, then client
        /// queues, then per-player state. It returns early when there is no local player, so
        /// everything after that check can assume one.
        /// </summary>
        public override void Run(string[] args, Terminal context)
        {
            Print(context, "[SkSteal] " + PvPRespawnTimerCompat.Describe());
            Print(context, "[SkSteal] config: " + PluginConfig.Describe());
            Print(context, "[SkSteal] combat rules: " + CombatRules.Describe()
                + ", In Combat check: " + Combat.KillCredit.Describe());

            // A client connected to a server reads false here, so it skips the server counters
            // rather than printing its own empty collections.
            var server = global::ZNet.instance;
            // The server-side numbers only mean something on the server.
            if (server != null && server.IsServer())
            {
                Print(context, $"[SkSteal] server: {ModState.OutstandingSteals.Count} outstanding steal(s), "
                    + $"{ModState.SeenDeaths.Count} death(s) seen in the last 5 min, "
                    + $"{Api.SkillStealEvents.KillConfirmedListenerCount} KillConfirmed listener(s), "
                    + $"log folder {Network.StealLogFile.Folder}");
            }

            // Client-side queues.
            Print(context, "[SkSteal] pending death: " + (ModState.PendingDeath?.ToString() ?? "none"));
            // The queued steal and grant counts are what is waiting for the local player to spawn.
            Print(context, $"[SkSteal] queued until spawn: {ModState.QueuedRequests.Count} steal(s), {ModState.QueuedGrants.Count} grant(s); "
                + $"grants received in the last 5 min: {ModState.GrantedDeaths.Count}");

            var player = Player.m_localPlayer;
            if (player == null)
            {
                Print(context, "[SkSteal] no local player");
                return;
            }

            // The self ID is refreshed before the ledger is read, so the printed ID belongs to the
            // current character.
            ModState.RefreshSelfId();
            var ledger = ModState.Ledger;
            Print(context, $"[SkSteal] self id: {ledger.SelfPlayerId}");
            // Remaining prints with one decimal, e.g. 12.34 shows as "12.3s". When the player is
            // not in combat, a last attacker the ledger still holds is shown in brackets.
            Print(context, ledger.IsInCombat
                ? $"[SkSteal] ledger: In Combat, {ledger.Remaining:0.0}s left, last attacker {ledger.LastAttacker}"
                : "[SkSteal] ledger: not In Combat" + (ledger.LastAttacker != null ? $" (last attacker {ledger.LastAttacker})" : ""));
            // Only kinds with a recorded owner print, so no owner lines means no burn, spirit or
            // poison credit is waiting.
            foreach (var kind in new[] { DotKind.Fire, DotKind.Spirit, DotKind.Poison })
            {
                if (ledger.TryGetDotOwner(kind, out var owner))
                {
                    Print(context, $"[SkSteal] {kind} owner: {owner}");
                }
            }

            // Reads the debuff directly whenever the plugin is loaded, whichever system
            // CombatRules has chosen, so the two can be compared.
            if (PvPRespawnTimerCompat.IsLoaded)
            {
                bool debuff = player.GetSEMan().HaveStatusEffect(PvPRespawnTimerCompat.InCombatHash);
                Print(context, "[SkSteal] PvP Respawn Timer In Combat debuff: " + (debuff ? "active" : "not active"));
            }

            // Uses the same two steps as the death path: IsInCombat first, then CurrentKiller.
            // Being in combat with no recorded attacker prints "nobody (no attacker recorded)".
            Print(context, Combat.KillCredit.IsInCombat(player)
                ? "[SkSteal] dying now would credit: " + (Combat.KillCredit.CurrentKiller?.ToString() ?? "nobody (no attacker recorded)")
                : "[SkSteal] dying now would credit: nobody (not In Combat)");

            var skills = SkillAccess.Snapshot(player);
            int count = PluginConfig.SkillsStolen.Value;
            // PickTop can return fewer than count, which the next line shows as "would lose 2 of
            // 3".
            var picks = SkillMath.PickTop(skills, count);
            Print(context, $"[SkSteal] skills: {skills.Count} known; would lose {picks.Count} of {count}:");
            foreach (var pick in picks)
            {
                // The invariant culture keeps the decimal point fixed whatever the machine's
                // locale. A level of 23.456 prints as 23.46, and progress prints as a whole-number
                // percentage.
                Print(context, FormattableString.Invariant($"[SkSteal]   {SkillAccess.DisplayName(pick.Type)} ({pick.Name}): level {pick.Level:0.##}, progress {SkillMath.Progress(pick.Level, pick.Accumulator):P0}"));
            }
            // Banners held until respawn come from UI.StealBanners, separate from the ModState
            // queues above.
            Print(context, $"[SkSteal] banners held until respawn: {UI.StealBanners.HeldCount}");
        }
    }

    // The full test flow: sksteal_tag Someone -> sksteal_die.
    private sealed class TagCommand : ConsoleCommand
    {
        public override string Name => "sksteal_tag";
        public override string Help => "Skill Steal: pretend <name> just damaged you (sksteal_tag <name>). "
            + "Skill Steal's ledger only; with PvP Respawn Timer also run pvprt_tag <name>";
        public override bool IsCheat => true;

        public override void Run(string[] args, Terminal context)
        {
            // A missing or blank first argument prints usage and changes nothing.
            if (args.Length < 1 || string.IsNullOrWhiteSpace(args[0]))
            {
                Print(context, "Usage: sksteal_tag <name>");
                return;
            }

            ModState.RefreshSelfId();
            // All arguments are joined with single spaces, so "sksteal_tag Big Bob" tags "Big
            // Bob". The ID comes from NameIds.FromName of that text, not from a live player
            // lookup.
            string name = string.Join(" ", args);
            // The hit is stamped with ModState.Clock.Now, so its timing runs on the same clock as
            // real hits.
            var attacker = new AttackerInfo(NameIds.FromName(name), name, AttackSource.Direct, ModState.Clock.Now);

            // Records through the real ledger, so its rules apply.
            if (!ModState.Ledger.RecordHit(attacker))
            {
                // RecordHit refused the hit under the ledger's own rules, so no combat state
                // changed.
                Print(context, "[SkSteal] Tag ignored");
                return;
            }

            // Remaining is rounded to whole seconds here.
            Print(context, $"[SkSteal] Tagged by {name}: In Combat (ledger) for {ModState.Ledger.Remaining:0}s");
            // With the debuff deciding combat, a ledger tag alone does not make IsInCombat true,
            // so the tester is told to tag in that plugin as well.
            if (CombatRules.UsePvprtDebuff)
            {
                Print(context, "[SkSteal] The PvP death check uses PvP Respawn Timer's debuff: run pvprt_tag " + name + " too");
            }
        }
    }

    // Kills you through the game's own damage path, so every death-path patch
    // sees what a real death looks like.
    private sealed class DieCommand : ConsoleCommand
    {
        public override string Name => "sksteal_die";
        public override string Help => "Skill Steal: kill yourself (use after sksteal_tag to test a PvP death)";
        public override bool IsCheat => true;

        public override void Run(string[] args, Terminal context)
        {
            var player = Player.m_localPlayer;
            // A dead player has no death left to test, so the command stops here.
            if (player == null || player.IsDead())
            {
                Print(context, "[SkSteal] No living local player");
                return;
            }
            // God mode blocks damage, so the command refuses rather than report a death that did
            // not happen.
            if (player.InGodMode())
            {
                Print(context, "[SkSteal] God mode is on; turn it off first (god)");
                return;
            }

            // Combat state is read before the damage is applied, so the message reports what the
            // check saw just before death.
            bool inCombat = Combat.KillCredit.IsInCombat(player);
            var hit = new HitData();
            // One million generic damage with no attacker and an undefined hit type. Credit can
            // then come only from the combat state, as in a death whose last hit has no attacker.
            hit.m_damage.m_damage = 1_000_000f;
            hit.m_point = player.GetCenterPoint();
            hit.m_hitType = HitData.HitType.Undefined;
            // No damage number and no hit effects are shown, only the death itself.
            player.ApplyDamage(hit, showDamageText: false, triggerEffects: false);
            Print(context, inCombat ? "[SkSteal] Killed while In Combat" : "[SkSteal] Killed (not In Combat)");
        }
    }

    // Resets everything Skill Steal is holding, without moving an actual skill.
    private sealed class ClearCommand : ConsoleCommand
    {
        public override string Name => "sksteal_clear";
        public override string Help =>
            "Skill Steal: reset all Skill Steal state (combat ledger, held banners, pending death, queued steals, server death IDs)";
        public override bool IsCheat => true;

        public override void Run(string[] args, Terminal context)
        {
            // Clears combat, banner, pending-death, queue and server death state; player skills
            // are never touched.
            ModState.ResetAll();
            Print(context, "[SkSteal] State cleared");
        }
    }

    // Runs the banner path without the death check or any skill change: each of your
    // top skills becomes a lose banner and a gain banner (capped at level 100).
    private sealed class BannerCommand : ConsoleCommand
    {
        public override string Name => "sksteal_banner";
        public override string Help =>
            "Skill Steal: preview the steal banners for your top skills without changing anything (sksteal_banner [count])";
        public override bool IsCheat => true;

        public override void Run(string[] args, Terminal context)
        {
            var player = Player.m_localPlayer;
            if (player == null)
            {
                Print(context, "[SkSteal] no local player");
                return;
            }

            // Defaults to the configured SkillsStolen value. An argument replaces it only when it
            // parses and lies in the 1–20 range.
            int count = PluginConfig.SkillsStolen.Value;
            // An argument must parse as an invariant-culture integer from 1 to 20, e.g. "25" or
            // "abc" print usage. The configured default is not range-checked here.
            if (args.Length > 0 && (!int.TryParse(args[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out count) || count < 1 || count > PluginConfig.MaxSkillsStolen))
            {
                Print(context, "Usage: sksteal_banner [1-20]");
                return;
            }

            // Uses the same PickTop as a real steal. An empty result means no skill is at level 1
            // or higher, as the message says.
            var picks = SkillMath.PickTop(SkillAccess.Snapshot(player), count);
            if (picks.Count == 0)
            {
                Print(context, "[SkSteal] You have no skills at level 1 or higher to preview");
                return;
            }

            // Lose column first, then gain.
            var banners = new List<UI.StealBanner>();
            foreach (var pick in picks)
                banners.Add(UI.StealBanner.For(player, pick.Type, BannerKind.Lose, "Preview"));
            // The same skill appears once in each column. A pick at level 100 or above previews as
            // Capped, e.g. 100 shows Capped and 99.5 shows Gain.
            foreach (var pick in picks)
                banners.Add(UI.StealBanner.For(player, pick.Type,
                    pick.Level >= SkillMath.MaxLevel ? BannerKind.Capped : BannerKind.Gain, "Preview"));

            // This check comes after the banners are built, so with ShowBanners off the list is
            // discarded and nothing reaches the queue.
            if (!PluginConfig.ShowBanners.Value)
            {
                Print(context, "[SkSteal] ShowBanners is off in your config; nothing shown");
                return;
            }
            // shown is the count Show returns; the numbers in brackets are what was offered to it.
            int shown = UI.StealBanners.Show(banners);
            Print(context, $"[SkSteal] Preview: {shown} banner(s) queued ({picks.Count} lose, {picks.Count} gain)");
            Print(context, "[SkSteal] " + UI.StealBanners.DescribeCanvas());
        }
    }
}
