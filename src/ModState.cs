/*
 * Holds the shared state of the process: the ledger of damage taken, the maps that stop repeated
 * messages from being handled twice, and the spawn queues. Every time-based piece uses one
 * Clock built on Unity's Time.time, so all their times are in seconds. ResetCombat clears only the
 * data used to decide who killed whom, while ResetAll also drops held banners, the pending death,
 * all maps and both queues.
 */
using System.Collections.Generic;
using SkillSteal.Core;
using SkillSteal.Network;
using SkillSteal.UI;
using UnityEngine;

namespace SkillSteal
{
    /// <summary>
    /// Mutable global state: this process's ledger of recent damage taken, the server's steals
    /// waiting on the victim's reply, and the requests and grants held until the player spawns.
    /// </summary>
    internal static class ModState
    {
        public static readonly IClock Clock = new FuncClock(() => Time.time);

        /// <summary>
        /// The duration is read through a delegate, so each check in the ledger uses the current
        /// value, including one taken from PvPRT or synced from the server.
        /// </summary>
        public static readonly CombatLedger Ledger = new CombatLedger(Clock, () => CombatRules.Current.CombatDurationSeconds);

        public static PendingDeath PendingDeath { get; set; }

        /// <summary>DeathMessage ids already resolved (the message can repeat).</summary>
        public static readonly ExpiringMap<bool> SeenDeaths = new ExpiringMap<bool>(Clock, StealRpc.DuplicateWindowSeconds);

        /// <summary>Server: steals awaiting the victim's reply.</summary>
        public static readonly ExpiringMap<OutstandingSteal> OutstandingSteals = new ExpiringMap<OutstandingSteal>(Clock, StealRpc.OutstandingSeconds);

        /// <summary>Client: victim deaths already granted to the killer (the steal message can repeat).</summary>
        public static readonly ExpiringMap<bool> GrantedDeaths = new ExpiringMap<bool>(Clock, StealRpc.DuplicateWindowSeconds);

        /// <summary>Client: steal requests held until the player spawns.</summary>
        public static readonly List<StealRequest> QueuedRequests = new List<StealRequest>();

        /// <summary>Client: killer grants held until the player spawns.</summary>
        public static readonly List<StealGrant> QueuedGrants = new List<StealGrant>();

        public static void RefreshSelfId()
        {
            Player player = Player.m_localPlayer;
            // Stored as 0 when there is no local player.
            Ledger.SelfPlayerId = player != null ? player.GetPlayerID() : 0L;
        }

        public static void ResetCombat()
        {
            Ledger.Reset();
            SkillSteal.Combat.DotTracker.Reset();
        }

        public static void ResetAll()
        {
            ResetCombat();
            StealBanners.Reset();
            PendingDeath = null;
            SeenDeaths.Clear();
            OutstandingSteals.Clear();
            GrantedDeaths.Clear();
            QueuedRequests.Clear();
            QueuedGrants.Clear();
        }
    }
}
