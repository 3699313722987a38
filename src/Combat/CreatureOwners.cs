/*
 * Gives a tamed creature an owner for kill credit. StampTamer runs where this peer owns the
 * creature's ZDO and writes the nearest player's ID and name once. TryGetOwner later reads those
 * keys, falls back to PvP Respawn Timer's keys, and lets the creature's follow target take
 * priority. IdForName turns a follow name into a player ID, and IsLocalPlayerName compares a name
 * with the local player's.
 */
using SkillSteal.Core;
using UnityEngine;

namespace SkillSteal.Combat;

// Reads tamed-creature ownership off the creature's ZDO, without depending on
// PvP Respawn Timer's API: the owner keys are plain values on the ZDO.
//
// StampTamer writes the tamer's identity onto a freshly tamed creature.
internal static class CreatureOwners
{
    // Keys this mod writes on the creature's ZDO.
    public const string OwnerIdKey = "sksteal_owner";        // owner's player ID
    public const string OwnerNameKey = "sksteal_ownerName";   // owner's display name
    // Read-only fallback to the keys PvP Respawn Timer writes.
    public const string PvprtOwnerIdKey = "pvprt_owner";
    public const string PvprtOwnerNameKey = "pvprt_ownerName";

    // Resolves who owns a tamed creature. The creature's follow target wins; the
    // stored ID is used for it only when the stored name matches.
    public static bool TryGetOwner(Character? creature, out long ownerId, out string? ownerName, out bool isSummon)
    {
        // Outputs are reset first, so every early return leaves 0, null and false.
        ownerId = 0;
        ownerName = null;
        isSummon = false;
        // Players and untamed creatures never resolve to an owner.
        if (creature == null || creature.IsPlayer() || !creature.IsTamed()) return false;

        var nview = creature.GetComponent<ZNetView>();
        var zdo = nview != null && nview.IsValid() ? nview.GetZDO() : null;
        if (zdo == null) return false;

        // A creature that unsummons by distance or on owner logout is a summon.
        var tameable = creature.GetComponent<Tameable>();
        // The summon flag is set before any owner lookup, so it can be true even when the method
        // returns false.
        isSummon = tameable != null && (tameable.m_unsummonDistance > 0f || tameable.m_unsummonOnOwnerLogoutSeconds > 0f);

        string followName = zdo.GetString(ZDOVars.s_follow, "");
        // Read the current keys first, then PvP Respawn Timer's keys as a fallback.
        string storedName = zdo.GetString(OwnerNameKey, "");
        long storedId = zdo.GetLong(OwnerIdKey, 0L);
        // The fallback pair is read only when this mod's ID key is missing, and it replaces the
        // name too. The ID and name therefore always come from the same key set.
        if (storedId == 0)
        {
            storedId = zdo.GetLong(PvprtOwnerIdKey, 0L);
            storedName = zdo.GetString(PvprtOwnerNameKey, "");
        }

        if (!string.IsNullOrEmpty(followName))
        {
            ownerName = followName;
            // Follow "Ana" with stored "Ana"/42 gives 42. Follow "Ana" with stored "Bo"/42 gives
            // IdForName("Ana"), so credit goes to whoever the creature follows now.
            ownerId = storedId != 0 && storedName == followName ? storedId : IdForName(followName);
        }
        else if (storedId != 0)
        {
            // With no follow target the stored owner is used, with "Unknown" standing in for a
            // missing name.
            ownerName = string.IsNullOrEmpty(storedName) ? "Unknown" : storedName;
            ownerId = storedId;
        }

        // True only when an owner ID was found, from either the follow name or the stored key.
        return ownerId != 0;
    }

    // Stamps the tamer's identity, once, onto the creature's own ZDO. Only the ZDO
    // owner writes, and only for a creature that is tamed and not yet stamped.
    public static void StampTamer(Tameable tameable)
    {
        var nview = tameable != null ? tameable.GetComponent<ZNetView>() : null;
        var character = tameable != null ? tameable.GetComponent<Character>() : null;
        if (nview == null || !nview.IsValid() || !nview.IsOwner() || character == null || !character.IsTamed())
            return;
        // Only this mod's ID key is checked, so the first tamer stamped is kept for good.
        if (nview.GetZDO().GetLong(OwnerIdKey, 0L) != 0)
            return;  // already stamped

        // Looks within 30 units of the creature. With nobody that close, nothing is written and a
        // later call can try again.
        var owner = Player.GetClosestPlayer(tameable!.transform.position, 30f);  // closest to the creature itself, not the local player
        if (owner == null) return;
        // Stored on the ZDO, so every peer reads the same owner through TryGetOwner.
        nview.GetZDO().Set(OwnerIdKey, owner.GetPlayerID());
        nview.GetZDO().Set(OwnerNameKey, owner.GetPlayerName());
        Log.Debug("Stamped tamer " + owner.GetPlayerName() + " on " + tameable.name);
    }

    // Player ID from a display name. A name that matches no known player falls back
    // to the stable name ID for that name.
    public static long IdForName(string name)
    {
        // Searches only players this client currently knows; with a duplicate name, the first
        // match wins.
        foreach (var player in Player.GetAllPlayers())
        {
            if (player != null && player.GetPlayerName() == name)
                return player.GetPlayerID();
        }
        // An unknown name still gets a repeatable ID, so credit stays consistent for that name.
        return NameIds.FromName(name);
    }

    // True when the name is the local player's name.
    public static bool IsLocalPlayerName(string? name)
    {
        var player = Player.m_localPlayer;
        // Null, empty or no local player all give false.
        return player != null && !string.IsNullOrEmpty(name) && player.GetPlayerName() == name;
    }
}
