using System;
using System.Collections;
using System.Collections.Generic;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using SkillSteal.Api;
using SkillSteal.Core;
using SkillSteal.SkillData;
using UnityEngine;

namespace SkillSteal.Network
{
    /// <summary>
    /// The wire between the server and the players' games in the steal
    /// handshake - one confirmed kill, four legs:
    ///
    ///   * KillEvent      - the victim's game to the server.
    ///   * StealRequest   - the server to the victim: pick which skills leave.
    ///   * StealResult    - the victim's game back to the server, with their names.
    ///   * StealGrant     - the server to the killer: grant these exact skills.
    ///
    /// The server trusts nothing it is told: a KillEvent is dropped unless its sender
    /// actually controls the claimed victim; duplicates are dropped; steals expire
    /// after a while; and a StealResult is only accepted while a steal for
    /// that DeathId is outstanding, from the victim's peer, naming at most as
    /// many skills as were requested - so a replayed DeathId grants nothing.
    /// </summary>
    internal static class StealRpc
    {
        private static Jotunn.Entities.CustomRPC _killRpc;
        private static Jotunn.Entities.CustomRPC _requestRpc;
        private static Jotunn.Entities.CustomRPC _resultRpc;
        private static Jotunn.Entities.CustomRPC _grantRpc;

        private static readonly Queue<Action> LocalInbox = new Queue<Action>();

        /// <summary>How long a death counts as seen, for deduplication.</summary>
        public const double DuplicateWindowSeconds = 300.0;
        /// <summary>How long a steal may wait for the victim's result.</summary>
        public const double OutstandingSeconds = 60.0;
        public const double ExpiryTickSeconds = 5.0;

        private static double _nextExpiry;

        public static void Register()
        {
            _killRpc = NetworkManager.Instance.AddRPC("SkillSteal_KillEvent",
                ServerReceiveKill, ClientReceiveKill);
            _requestRpc = NetworkManager.Instance.AddRPC("SkillSteal_StealRequest",
                ServerReceiveRequest, ClientReceiveRequest);
            _resultRpc = NetworkManager.Instance.AddRPC("SkillSteal_StealResult",
                ServerReceiveResult, ClientReceiveResult);
            _grantRpc = NetworkManager.Instance.AddRPC("SkillSteal_StealGrant",
                ServerReceiveGrant, ClientReceiveGrant);
        }

        /// <summary>
        /// Deliveries this machine handed to itself (the host's own player as
        /// the victim) travel as actions, applied one frame late on the game's
        /// own thread. On the server, outstanding steals are also expired here
        /// every few seconds.
        /// </summary>
        public static void Update()
        {
            while (LocalInbox.Count > 0)
            {
                var job = LocalInbox.Dequeue();
                try { job(); }
                catch (Exception ex) { Log.Error("Local steal packet failed: " + ex); }
            }

            if (ZNet.instance == null || !ZNet.instance.IsServer())
                return;

            double now = ModState.Clock.Now;
            if (now < _nextExpiry)
                return;
            _nextExpiry = now + ExpiryTickSeconds;

            try { ExpireOutstanding(); }
            catch (Exception ex) { Log.Error("Steal expiry failed: " + ex); }
        }

        /// <summary>
        /// Runs once the local player has a character: applies the requests and
        /// grants queued while no character existed.
        /// </summary>
        public static void ApplyQueued()
        {
            var local = Player.m_localPlayer;
            if (local == null || (ModState.QueuedRequests.Count == 0 && ModState.QueuedGrants.Count == 0))
                return;

            var requests = new List<StealRequest>(ModState.QueuedRequests);
            var grants = new List<StealGrant>(ModState.QueuedGrants);
            ModState.QueuedRequests.Clear();
            ModState.QueuedGrants.Clear();

            Log.Info($"Player spawned: applying {requests.Count} queued steal(s) " +
                $"and {grants.Count} queued grant(s)");

            foreach (var request in requests)
                ApplyRequest(local, request);
            foreach (var grant in grants)
                StealApply.ApplyGain(local, grant);
        }

        // --- victim's game: confirmed death -> tell the server ------------------

        public static void SendKill(Player local, long deathId, AttackerInfo killer, FinalBlow finalBlow)
        {
            if (local == null || killer == null || deathId == 0)
                return;

            var pos = local.transform.position;
            var packet = KillEventPacket.FromDeath(
                deathId, local.GetPlayerID(), local.GetPlayerName(), killer, finalBlow,
                pos.x, pos.y, pos.z, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());

            if (SendToServer(_killRpc, packet.ToBytes(), HandleKillOnServer))
                Log.Debug($"KillEvent sent: {packet}");
            else
                Log.Warning($"KillEvent not sent (no server connection): {packet}");
        }

        private static IEnumerator ServerReceiveKill(long sender, ZPackage package)
        {
            HandleKillOnServer(sender, Unwrap(package));
            yield break;
        }

        private static IEnumerator ClientReceiveKill(long sender, ZPackage package)
        {
            Log.Debug($"Ignored a KillEvent sent to this client by peer {sender}");
            yield break;
        }

        private static void HandleKillOnServer(long sender, byte[] bytes)
        {
            try
            {
                ExpireOutstanding();

                var packet = KillEventPacket.FromBytes(bytes);
                if (packet == null)
                {
                    Log.Warning($"Dropped a malformed KillEvent from peer {sender}");
                    return;
                }

                // Only the peer that controls the victim may report its death.
                if (!TryAuthorize(sender, packet.VictimId, out var victimName))
                {
                    Log.Warning(
                        $"Dropped a KillEvent from peer {sender}: it does not control victim {packet.VictimId}");
                    return;
                }

                ModState.SeenDeaths.RemoveExpired();
                if (!ModState.SeenDeaths.TryAdd(packet.DeathId, true))
                {
                    Log.Warning(
                        $"Dropped a duplicate KillEvent from peer {sender} (death {DeathIds.Format(packet.DeathId)})");
                    return;
                }

                packet.VictimName = KillEventPacket.Clip(victimName);

                var time = DateTime.Now;
                string killLine = StealLogFormat.KillLine(time, packet);
                StealLogFile.Append(killLine);
                Log.Info("[server] " + killLine);

                var pvpKill = PvpKill.FromPacket(packet, time);
                SkillStealEvents.RaiseKillConfirmed(pvpKill, Log.Error);
                if (!PluginConfig.Enabled.Value)
                {
                    Log.Debug("[server] Stealing is off (Enabled = false): kill logged, no steal");
                    return;
                }

                // Clamp once, here: the steal and the log all read this
                // steal's count.
                var steal = new OutstandingSteal(
                    pvpKill, sender, ModState.Clock.Now,
                    Math.Max(1, Math.Min(PluginConfig.SkillsStolen.Value, PluginConfig.MaxSkillsStolen)));
                if (!ModState.OutstandingSteals.TryAdd(packet.DeathId, steal))
                    return;

                Log.Debug($"[server] Outstanding steal for death {DeathIds.Format(packet.DeathId)} (victim peer {sender}), " +
                    $"{ModState.OutstandingSteals.Count} open");

                SendRequest(steal);
            }
            catch (Exception ex) { Log.Error("KillEvent server handler failed: " + ex); }
        }

        // --- server: ask the victim's game to name the skills -------------------

        private static void SendRequest(OutstandingSteal steal)
        {
            long deathId = steal.Kill.DeathId;
            byte[] bytes = HandshakePackets.WriteRequest(deathId, steal.RequestedCount, steal.Kill.KillerName);

            // The victim's own host: deliver on the next frame, never inside the
            // send.
            if (steal.VictimPeer == ZNet.GetUID())
            {
                long hostUid = ZNet.GetUID();
                LocalInbox.Enqueue(() => HandleRequestOnClient(hostUid, bytes));
                Log.Debug($"[server] StealRequest for death {DeathIds.Format(deathId)} kept for the host (victim), next frame");
                return;
            }

            _requestRpc.SendPackage(steal.VictimPeer, Wrap(bytes));
            Log.Debug($"[server] StealRequest sent to victim peer {steal.VictimPeer}: " +
                $"{steal.RequestedCount} skill(s), death {DeathIds.Format(deathId)}");
        }

        private static IEnumerator ServerReceiveRequest(long sender, ZPackage package)
        {
            Log.Warning($"Dropped a StealRequest sent to the server by peer {sender}");
            yield break;
        }

        private static IEnumerator ClientReceiveRequest(long sender, ZPackage package)
        {
            HandleRequestOnClient(sender, Unwrap(package));
            yield break;
        }

        // --- victim's game: pick the skills, remove them, report back -----------

        private static void HandleRequestOnClient(long sender, byte[] bytes)
        {
            try
            {
                // Only the server may ask for a steal.
                if (!IsFromServer(sender))
                {
                    Log.Warning($"Dropped a StealRequest from peer {sender}: not the server");
                    return;
                }
                var request = HandshakePackets.ReadRequest(bytes);
                if (request == null)
                {
                    Log.Warning($"Dropped a malformed StealRequest from peer {sender}");
                    return;
                }

                var pending = ModState.PendingDeath;
                if (pending == null || pending.DeathId != request.DeathId)
                {
                    Log.Warning($"Dropped {request}: it doesn't match the pending death " +
                        $"({(pending != null ? DeathIds.Format(pending.DeathId) : "none")}); already applied or replayed");
                    return;
                }

                // The pending death is consumed exactly once, whether or not a
                // character is alive right now. Without a character (a respawn
                // load) the request is stored and applied once the player spawns.
                ModState.PendingDeath = null;

                var local = Player.m_localPlayer;
                if (local == null)
                {
                    ModState.QueuedRequests.Add(request);
                    Log.Info($"Accepted {request}; no local player yet (respawn load), applying when the player spawns");
                    return;
                }

                Log.Debug($"Accepted {request}");
                ApplyRequest(local, request);
            }
            catch (Exception ex) { Log.Error("StealRequest handler failed: " + ex); }
        }

        private static void ApplyRequest(Player local, StealRequest request)
        {
            List<StolenSkillEntry> stolen;
            try
            {
                stolen = StealApply.ApplyLoss(local, request);
            }
            catch (Exception ex)
            {
                Log.Error($"Applying {request} failed: {ex}");
                return;
            }

            var bytes = HandshakePackets.WriteResult(request.DeathId, stolen);
            if (SendToServer(_resultRpc, bytes, HandleResultOnServer))
                Log.Debug($"StealResult sent: {stolen.Count} skill(s), death {DeathIds.Format(request.DeathId)}");
            else
                Log.Warning($"StealResult not sent (no server connection), death {DeathIds.Format(request.DeathId)}");
        }

        private static IEnumerator ServerReceiveResult(long sender, ZPackage package)
        {
            HandleResultOnServer(sender, Unwrap(package));
            yield break;
        }

        private static IEnumerator ClientReceiveResult(long sender, ZPackage package)
        {
            Log.Debug($"Ignored a StealResult sent to this client by peer {sender}");
            yield break;
        }

        // --- server: grant what the victim's game reports stealing --------------

        private static void HandleResultOnServer(long sender, byte[] bytes)
        {
            try
            {
                ExpireOutstanding();

                var result = HandshakePackets.ReadResult(bytes);
                if (result == null)
                {
                    Log.Warning($"Dropped a malformed StealResult from peer {sender}");
                    return;
                }

                string death = DeathIds.Format(result.DeathId);

                // Consumed by this handler: a repeated, late or replayed result
                // finds nothing and grants nothing.
                if (!ModState.OutstandingSteals.TryGet(result.DeathId, out var steal))
                {
                    Log.Warning(
                        $"Dropped a StealResult from peer {sender} for death {death}: " +
                        $"no outstanding steal (late, repeated or unknown)");
                    return;
                }

                if (steal.VictimPeer != sender)
                {
                    Log.Warning(
                        $"Dropped a StealResult from peer {sender} for death {death}: " +
                        $"the victim is peer {steal.VictimPeer}");
                    return;
                }

                if (result.Skills.Count > steal.RequestedCount)
                {
                    Log.Warning(
                        $"Dropped a StealResult from peer {sender} for death {death}: " +
                        $"{result.Skills.Count} skills, only {steal.RequestedCount} were requested");
                    return;
                }

                ModState.OutstandingSteals.TryRemove(result.DeathId, out _);
                var kill = steal.Kill;

                GrantOutcome outcome;
                if (result.Skills.Count == 0)
                {
                    outcome = GrantOutcome.NothingStolen;
                }
                else if (TryFindKiller(kill, out var killer))
                {
                    SendGrant(killer, kill, result.Skills);
                    outcome = GrantOutcome.Granted;
                }
                else
                {
                    outcome = GrantOutcome.KillerOffline;
                    Log.Info($"[server] Killer {kill.KillerName} ({kill.KillerId}) is offline: " +
                        $"gain discarded (death {death})");
                }

                string stealLine = StealLogFormat.StealLine(
                    DateTime.Now, kill.DeathId, kill.VictimName, kill.VictimId,
                    kill.KillerName, kill.KillerId, result.Skills, outcome);
                StealLogFile.Append(stealLine);
                Log.Info("[server] " + stealLine);

                var stolen = new List<StolenSkill>(result.Skills.Count);
                foreach (var skill in result.Skills)
                    stolen.Add(new StolenSkill(skill.Type, skill.Name, skill.VictimLevelAfter));
                SkillStealEvents.RaiseSkillsStolen(
                    kill, stolen, outcome == GrantOutcome.Granted, Log.Error);
            }
            catch (Exception ex) { Log.Error("StealResult server handler failed: " + ex); }
        }

        /// <summary>
        /// Finds the killer among the connected players - the host's own player
        /// included when the server is not dedicated.
        /// </summary>
        private static bool TryFindKiller(PvpKill kill, out PeerIdentity killer)
        {
            var candidates = new List<PeerIdentity>();
            if (!ZNet.instance.IsDedicated())
            {
                var local = Player.m_localPlayer;
                var profile = Game.instance != null ? Game.instance.GetPlayerProfile() : null;
                if (local != null)
                    candidates.Add(new PeerIdentity(ZNet.GetUID(), local.GetPlayerID(), local.GetPlayerName()));
                else if (profile != null)
                    candidates.Add(new PeerIdentity(ZNet.GetUID(), profile.GetPlayerID(), profile.GetName()));
            }

            foreach (var peer in ZNet.instance.GetPeers())
            {
                if (peer == null || peer.m_uid == 0)
                    continue;
                var character = ZDOMan.instance != null ? ZDOMan.instance.GetZDO(peer.m_characterID) : null;
                long playerId = character != null ? character.GetLong(ZDOVars.s_playerID, 0L) : 0L;
                candidates.Add(new PeerIdentity(peer.m_uid, playerId, peer.m_playerName));
            }

            bool found = KillerLookup.TryFind(candidates, kill.KillerId, kill.KillerName, out killer);
            Log.Debug(found
                ? $"[server] Killer {kill.KillerName} ({kill.KillerId}) found: {killer}"
                : $"[server] Killer {kill.KillerName} ({kill.KillerId}) not among {candidates.Count} " +
                  $"connected player(s): {string.Join("; ", candidates)}");
            return found;
        }

        private static void SendGrant(PeerIdentity killer, PvpKill kill, IReadOnlyList<StolenSkillEntry> skills)
        {
            byte[] bytes = HandshakePackets.WriteGrant(
                kill.DeathId, kill.VictimName, new List<StolenSkillEntry>(skills));

            // The killer's peer is this server machine: deliver locally.
            if (killer.Uid == ZNet.GetUID())
            {
                HandleGrantOnClient(killer.Uid, bytes);
                return;
            }

            _grantRpc.SendPackage(killer.Uid, Wrap(bytes));
            Log.Debug($"[server] StealGrant sent to killer peer {killer.Uid}: " +
                $"{skills.Count} skill(s), death {DeathIds.Format(kill.DeathId)}");
        }

        private static IEnumerator ServerReceiveGrant(long sender, ZPackage package)
        {
            // Grants are only ever minted by the server.
            Log.Warning($"Dropped a StealGrant sent to the server by peer {sender}");
            yield break;
        }

        private static IEnumerator ClientReceiveGrant(long sender, ZPackage package)
        {
            HandleGrantOnClient(sender, Unwrap(package));
            yield break;
        }

        // --- killer's game: claim what the server and the victim both named -----

        private static void HandleGrantOnClient(long sender, byte[] bytes)
        {
            try
            {
                // Grants are only accepted from the server.
                if (!IsFromServer(sender))
                {
                    Log.Warning($"Dropped a StealGrant from peer {sender}: not the server");
                    return;
                }

                var grant = HandshakePackets.ReadGrant(bytes);
                if (grant == null)
                {
                    Log.Warning($"Dropped a malformed StealGrant from peer {sender}");
                    return;
                }

                ModState.GrantedDeaths.RemoveExpired();
                if (!ModState.GrantedDeaths.TryAdd(grant.DeathId, true))
                {
                    Log.Warning($"Dropped a repeated {grant}");
                    return;
                }

                var local = Player.m_localPlayer;
                if (local == null)
                {
                    ModState.QueuedGrants.Add(grant);
                    Log.Info($"Accepted {grant}; no local player yet (respawn load), applying when the player spawns");
                    return;
                }

                Log.Debug($"Accepted {grant}");
                StealApply.ApplyGain(local, grant);
            }
            catch (Exception ex) { Log.Error("StealGrant handler failed: " + ex); }
        }

        // --- expiry -------------------------------------------------------------

        private static void ExpireOutstanding()
        {
            foreach (var expired in ModState.OutstandingSteals.RemoveExpired())
            {
                var kill = expired.Value.Kill;
                string line = StealLogFormat.TimeoutLine(
                    DateTime.Now, expired.Key, kill.VictimName, kill.VictimId);
                StealLogFile.Append(line);
                Log.Warning("[server] " + line);
            }
        }

        // --- transport ----------------------------------------------------------

        /// <summary>
        /// Sends to the server; on the server itself the bytes go straight to
        /// the given server handler.
        /// </summary>
        private static bool SendToServer(
            CustomRPC rpc,
            byte[] bytes,
            Action<long, byte[]> serverHandler)
        {
            if (rpc == null || ZNet.instance == null)
                return false;

            if (ZNet.instance.IsServer())
            {
                serverHandler(ZNet.GetUID(), bytes);
                return true;
            }

            var server = ZNet.instance.GetServerPeer();
            if (server == null)
                return false;

            rpc.SendPackage(server.m_uid, Wrap(bytes));
            return true;
        }

        /// <summary>
        /// True when a package arrived from the server peer (or, on the server's
        /// own machine, from that machine itself).
        /// </summary>
        private static bool IsFromServer(long sender)
        {
            if (ZNet.instance == null)
                return false;

            if (ZNet.instance.IsServer())
                return sender == ZNet.GetUID(); // the server's own machine only

            var server = ZNet.instance.GetServerPeer();

            return server != null && server.m_uid == sender;
        }

        /// <summary>
        /// True when the sender controls the claimed victim: for the server's own
        /// player by its local player, for everybody else by the player ID on
        /// the peer's character.
        /// </summary>
        private static bool TryAuthorize(long sender, long victimId, out string victimName)
        {
            victimName = null;
            if (victimId == 0 || ZNet.instance == null)
                return false;

            if (sender == ZNet.GetUID())
            {
                var self = Player.m_localPlayer;
                if (self == null || self.GetPlayerID() != victimId)
                    return false;
                victimName = self.GetPlayerName();
                return true;
            }

            var peer = ZNet.instance.GetPeer(sender);
            if (peer == null || ZDOMan.instance == null)
                return false;

            var character = ZDOMan.instance.GetZDO(peer.m_characterID);
            if (character == null || character.GetLong(ZDOVars.s_playerID, 0L) != victimId)
                return false;

            victimName = peer.m_playerName;
            return true;
        }

        private static ZPackage Wrap(byte[] bytes)
        {
            var package = new ZPackage();
            package.Write(bytes);
            return package;
        }

        private static byte[] Unwrap(ZPackage package)
        {
            try
            {
                return package.ReadByteArray();
            }
            catch (Exception ex)
            {
                Log.Warning("Unreadable Skill Steal package: " + ex.Message);
                return null;
            }
        }
    }

    internal sealed class OutstandingSteal
    {
        public OutstandingSteal(PvpKill kill, long victimPeer, double time, int requestedCount)
        {
            Kill = kill;
            VictimPeer = victimPeer;
            Time = time;
            RequestedCount = requestedCount;
        }

        public PvpKill Kill { get; }
        public long VictimPeer { get; }
        public double Time { get; }

        /// <summary>The skill count asked for, already clamped.</summary>
        public int RequestedCount { get; }
    }
}
