/*
 * Resolves hits from player-built pieces to the piece's creator. StampCreatorName, run by the
 * piece's ZDO owner, writes the creator's name. TryGetSource climbs from any hit component to its
 * Piece and reads that name, falling back to PvP Respawn Timer's key and then to a live player
 * lookup. Projectiles a piece fires are remembered by instance ID so their hits map back to the
 * same source. Deliver records a local victim's hit directly and sends any other victim's hit
 * through TrapHitRpc.
 */
using System.Collections.Generic;
using SkillSteal.Core;
using SkillSteal.Network;
using SkillSteal.Patches;
using UnityEngine;

namespace SkillSteal.Combat;

// Credits hits from player-built pieces, and from projectiles they fired, to the
// piece's creator. Creator names are stored on the piece's ZDO.
internal static class TrapSources
{
    public const string CreatorNameKey = "sksteal_creatorName";
    public const string PvprtCreatorNameKey = "pvprt_creatorName";  // PvP Respawn Timer's key, read as a fallback

    public static void StampCreatorName(Piece? piece, long uid)
    {
        var view = piece != null ? piece.GetComponent<ZNetView>() : null;
        // Writes only when this peer owns the ZDO and uid is the piece's creator, so a single peer
        // stamps each piece.
        if (view == null || !view.IsValid() || !view.IsOwner() || piece!.GetCreator() != uid)
            return;

        // The creator must be a player this client knows; otherwise nothing is stored and
        // TryGetSource falls back later.
        var player = Player.GetPlayer(uid);
        if (player != null)
            view.GetZDO().Set(CreatorNameKey, player.GetPlayerName());
    }

    public static bool TryGetSource(Component? part, out TrapSource source)
    {
        source = default;
        // The parent lookup lets a collider or child object resolve to its piece.
        var piece = part != null ? part.GetComponentInParent<Piece>() : null;
        if (piece == null) return false;

        long creatorId = piece.GetCreator();
        // Pieces whose creator is 0 are never treated as a player's trap.
        if (creatorId == 0) return false;

        string? creatorName = null;
        var view = piece.GetComponent<ZNetView>();
        if (view != null && view.IsValid())
        {
            creatorName = view.GetZDO().GetString(CreatorNameKey, "");
            if (string.IsNullOrEmpty(creatorName))
                creatorName = view.GetZDO().GetString(PvprtCreatorNameKey, "");
        }
        if (string.IsNullOrEmpty(creatorName))
            creatorName = Player.GetPlayer(creatorId)?.GetPlayerName();

        source = new TrapSource
        {
            CreatorId = creatorId,
            CreatorName = string.IsNullOrEmpty(creatorName) ? "Unknown" : creatorName!,
        };
        return true;
    }

    public static void Deliver(Player? victim, TrapSource source)
    {
        if (victim == null || victim.IsDead())
            return;

        var local = Player.m_localPlayer;
        // A local victim is recorded in process; any other victim is handed to TrapHitRpc.
        if (local != null && victim == local)
        {
            CombatHits.Record(local, AttackFacts.FromPiece(source.CreatorId, source.CreatorName));
            return;
        }

        TrapHitRpc.Send(victim, source);
    }

    private static readonly Dictionary<int, (TrapSource Source, float At)> Projectiles =
        new Dictionary<int, (TrapSource, float)>();
    private static readonly List<int> Expired = new List<int>();

    public static void RememberProjectile(GameObject? projectile, TrapSource source)
    {
        if (projectile == null) return;

        float now = Time.time;
        Expired.Clear();
        foreach (var pair in Projectiles)
        {
            // Entries older than 30 s are dropped whenever a new one is remembered. For example,
            // at time 100 an entry from 65 is removed and one from 75 is kept.
            if (now - pair.Value.At > 30f)
                Expired.Add(pair.Key);
        }
        foreach (var id in Expired)
            Projectiles.Remove(id);

        // Keyed by instance ID; remembering the same projectile again replaces its source and
        // time.
        Projectiles[projectile.GetInstanceID()] = (source, now);
    }

    public static bool TryTakeProjectile(GameObject? projectile, out TrapSource source)
    {
        source = default;
        if (projectile == null) return false;

        int id = projectile.GetInstanceID();
        if (!Projectiles.TryGetValue(id, out var remembered))
            return false;

        // Taking removes the entry, so each projectile yields its source at most once. Age is not
        // checked on this path.
        Projectiles.Remove(id);
        source = remembered.Source;
        return true;
    }
}
