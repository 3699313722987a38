/*
 * Public, read-only result types for event listeners. PvpKill is built only inside the mod, from a
 * KillEventPacket plus a server time; it copies every field and casts the packet's raw source and
 * final-blow numbers to the public enums. StolenSkill carries one lost skill's type, name and the
 * victim's level afterwards. Null names become empty strings, so listeners never see null text.
 */
using System;
using SkillSteal.Core;

namespace SkillSteal.Api;

// Stable views of a kill and its result, delivered to KillConfirmed / SkillsStolen
// listeners. None of them expose packet types or Unity objects.

public enum FinalBlow : byte
{
    /// <summary>
    /// Explicit byte values matter because FromPacket casts packet numbers straight to this enum;
    /// renumbering would change how packets are read.
    /// </summary>
    Player = 0,
    Mob = 1,
    Fall = 2,
    Environment = 3,
    Self = 4,
}

public sealed class PvpKill
{
    /// <summary>
    /// Internal, so only the mod can create kills; listeners only read them.
    /// </summary>
    internal PvpKill(long deathId, long victimId, string victimName, long killerId, string killerName,
        KillSource source, FinalBlow finalBlow, float x, float y, float z, DateTime serverTime)
    {
        DeathId = deathId;
        VictimId = victimId;
        VictimName = victimName ?? string.Empty;
        KillerId = killerId;
        KillerName = killerName ?? string.Empty;
        Source = source;
        FinalBlow = finalBlow;
        X = x;
        Y = y;
        Z = z;
        ServerTime = serverTime;
    }

    public long DeathId { get; }
    public long VictimId { get; }
    public string VictimName { get; }
    public long KillerId { get; }
    public string KillerName { get; }
    public KillSource Source { get; }
    public FinalBlow FinalBlow { get; }
    public float X { get; }
    public float Y { get; }
    public float Z { get; }
    public DateTime ServerTime { get; }

    // Builds the view from a packet. Throws ArgumentNullException for null.
    internal static PvpKill FromPacket(KillEventPacket packet, DateTime serverTime)
    {
        if (packet == null) throw new ArgumentNullException("packet");

        // The casts are unchecked: an out-of-range packet value still yields an enum holding that
        // number.
        return new PvpKill(packet.DeathId, packet.VictimId, packet.VictimName, packet.KillerId, packet.KillerName,
            (KillSource)packet.Source, (FinalBlow)packet.FinalBlow, packet.X, packet.Y, packet.Z, serverTime);
    }

    public override string ToString()
    {
        // The death ID is printed through DeathIds.Format rather than as a raw number.
        return $"death {DeathIds.Format(DeathId)}: {VictimName} ({VictimId}) killed by {KillerName} ({KillerId}), {Source}, final blow {FinalBlow}";
    }
}

// One skill the victim lost in a confirmed steal.
public sealed class StolenSkill
{
    /// <summary>
    /// Internal like PvpKill: the mod creates these and listeners only read them.
    /// </summary>
    internal StolenSkill(int skillType, string skillName, float victimLevelAfter)
    {
        SkillType = skillType;
        SkillName = skillName ?? string.Empty;
        VictimLevelAfter = victimLevelAfter;
    }

    public int SkillType { get; }   // the game's skill type value
    public string SkillName { get; }
    public float VictimLevelAfter { get; }

    public override string ToString()
    {
        // The level prints with at most two decimals, e.g. 23.456 as 23.46 and 20 as 20.
        return $"{SkillName} ({SkillType}) -> {VictimLevelAfter:0.##}";
    }
}
