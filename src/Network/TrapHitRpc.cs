using System.Collections;
using SkillSteal.Combat;
using SkillSteal.Core;
using SkillSteal.Patches;

namespace SkillSteal.Network
{
    /// <summary>
    /// How a trap hit reaches the victim's client: the hit goes to the server,
    /// which applies it itself when it owns the victim and forwards it to the
    /// owning peer otherwise. Only the victim's own client records it.
    /// </summary>
    internal static class TrapHitRpc
    {
        private static Jotunn.Entities.CustomRPC _rpc;

        // Format 1: [byte format][long target peer][long victim id]
        //           [long creator id][string creator name] - no creator name -> empty.
        private const byte FormatVersion = 1;

        public static void Register()
        {
            _rpc = Jotunn.Managers.NetworkManager.Instance.AddRPC("SkillSteal_TrapHit", ServerReceive, ClientReceive);
        }

        public static void Send(Player victim, TrapSource source)
        {
            if (_rpc == null || victim == null || ZRoutedRpc.instance == null || ZNet.instance == null) return;
            var netView = victim.GetComponent<ZNetView>();
            var zdo = netView != null && netView.IsValid() ? netView.GetZDO() : null;
            if (zdo == null) return;

            var package = new ZPackage();
            package.Write(FormatVersion);
            package.Write(zdo.GetOwner());       // who actually owns the victim right now
            package.Write(victim.GetPlayerID());      // profile id: lets the client verify it is still this player
            package.Write(source.CreatorId);
            package.Write(source.CreatorName ?? string.Empty);

            // Always to the server, which applies or forwards it.
            var serverPeer = ServerPeerId();
            if (serverPeer == 0) return;
            _rpc.SendPackage(serverPeer, package);
            Log.Debug($"TrapHit sent: {victim.GetPlayerName()} hit by {source.CreatorName}'s trap");
        }

        private static IEnumerator ServerReceive(long sender, ZPackage package)
        {
            if (!TryRead(package, out var targetPeer, out var victimId,
                    out var creatorId, out var creatorName)) yield break;
            if (targetPeer == ZNet.GetUID()) { Apply(victimId, creatorId, creatorName); yield break; }

            var forwarded = new ZPackage();
            forwarded.Write(FormatVersion);
            forwarded.Write(targetPeer);
            forwarded.Write(victimId);
            forwarded.Write(creatorId);
            forwarded.Write(creatorName);
            _rpc.SendPackage(targetPeer, forwarded);
            yield break;
        }

        private static IEnumerator ClientReceive(long sender, ZPackage package)
        {
            if (TryRead(package, out _, out var victimId, out var creatorId, out var creatorName))
                Apply(victimId, creatorId, creatorName);
            yield break;
        }

        // The server peer, from ANY machine: the server's own instance reports
        // its own id; everyone else reports the peer they are connected to.
        private static long ServerPeerId()
        {
            if (ZNet.instance.IsServer()) return ZNet.GetUID();
            var serverPeer = ZNet.instance.GetServerPeer();
            return serverPeer == null ? 0 : serverPeer.m_uid;
        }

        // Recorded ONLY by the client whose player was hit, while alive.
        private static void Apply(long victimId, long creatorId, string creatorName)
        {
            var local = Player.m_localPlayer;
            if (local == null || local.IsDead() || local.GetPlayerID() != victimId) return;       // it was someone else
            CombatHits.Record(local, AttackFacts.FromPiece(creatorId, creatorName));
        }

        private static bool TryRead(ZPackage package, out long targetPeer, out long victimId,
            out long creatorId, out string creatorName)
        {
            targetPeer = victimId = creatorId = 0;
            creatorName = null;
            try
            {
                if (package.ReadByte() != FormatVersion) return false;
                targetPeer = package.ReadLong();
                victimId = package.ReadLong();
                creatorId = package.ReadLong();
                creatorName = package.ReadString();
                return true;
            }
            catch (System.Exception ex)
            {
                Log.Warning("Bad TrapHit package: " + ex.Message);
                return false;
            }
        }
    }
}
