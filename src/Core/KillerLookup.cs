/*
 * Matches a killer against the connected peers in two passes, first by player id and then by
 * displayed name. Any peer whose uid is 0 is skipped, and the first hit in enumeration order is
 * returned.
 */
using System.Collections.Generic;

namespace SkillSteal.Core
{
    /// <summary>A connected peer: its connection uid, player id and name.</summary>
    public struct PeerIdentity
    {
        public long Uid;
        public long PlayerId;
        public string Name;

        public PeerIdentity(long uid, long playerId, string name)
        {
            Uid = uid;
            PlayerId = playerId;
            Name = name ?? string.Empty;
        }

        public override string ToString() => $"{Name} ({PlayerId}, uid {Uid})";
    }

    /// <summary>
    /// Finds the killer among the connected peers.
    /// </summary>
    public static class KillerLookup
    {
        /// <summary>
        /// Finds the killer's connected peer.  Prefers the player id and only falls back to
        /// the displayed name when no peer matches the id.  Peers with uid 0 are skipped.
        /// </summary>
        public static bool TryFind(IEnumerable<PeerIdentity> peers, long killerId, string killerName, out PeerIdentity found)
        {
            found = default;
            if (peers == null)
            {
                return false;
            }
            // Copied to a list because the peers are walked twice and an IEnumerable source may
            // not support a second pass.
            var list = new List<PeerIdentity>(peers);

            // Ids of 0 or below skip the id pass, so a negative id, like one from
            // NameIds.FromName, is matched by name only.
            if (killerId > 0)
            {
                foreach (PeerIdentity peer in list)
                {
                    if (peer.Uid != 0 && peer.PlayerId == killerId)
                    {
                        found = peer;
                        return true;
                    }
                }
            }

            if (!string.IsNullOrEmpty(killerName))
            {
                foreach (PeerIdentity peer in list)
                {
                    // Ordinal comparison means case must match exactly, e.g. "Bob" does not find a
                    // peer named "bob".
                    if (peer.Uid != 0 && string.Equals(peer.Name, killerName, System.StringComparison.Ordinal))
                    {
                        found = peer;
                        return true;
                    }
                }
            }

            return false;
        }
    }
}
