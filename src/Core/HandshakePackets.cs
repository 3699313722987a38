/*
 * Encodes and decodes the three packets of the steal handshake: a request carrying the death id
 * and how many skills to give up, a result listing the stolen skills, and a grant listing the
 * levels applied. Each public pair goes through Write and Read, which add and check the version
 * byte, the kind byte and a non-zero death id, while WriteEntries and ReadEntries handle the skill
 * list. Writers throw on bad arguments. Readers return null on any malformed input instead of
 * throwing, so a caller only has to check for null.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace SkillSteal.Core
{
    /// <summary>
    /// One skill as it travels in a steal packet: the type, the name the player saw, and
    /// the victim's level after the loss.
    /// </summary>
    public struct StolenSkillEntry
    {
        public int Type;
        public string Name;
        /// <summary>
        /// The level the victim is left with after losing this skill, checked on read to lie
        /// between 0 and SkillMath.MaxLevel.
        /// </summary>
        public float VictimLevelAfter;

        public StolenSkillEntry(int type, string name, float victimLevelAfter)
        {
            Type = type;
            Name = name ?? string.Empty;
            VictimLevelAfter = victimLevelAfter;
        }

        /// <summary>The bare name.</summary>
        public override string ToString() => Name;
    }

    /// <summary>A decoded request packet.</summary>
    public sealed class StealRequest
    {
        public StealRequest(long deathId, int count, string killerName)
        {
            DeathId = deathId;
            Count = count;
            KillerName = killerName ?? string.Empty;
        }

        public long DeathId { get; }
        public int Count { get; }
        public string KillerName { get; }

        public override string ToString() =>
            $"StealRequest death {DeathIds.Format(DeathId)}: {Count} skill(s), killer {KillerName}";
    }

    /// <summary>A decoded result packet.</summary>
    public sealed class StealResult
    {
        public StealResult(long deathId, IReadOnlyList<StolenSkillEntry> skills)
        {
            DeathId = deathId;
            // A null list becomes empty, so Skills and ToString never see null.
            Skills = skills ?? new List<StolenSkillEntry>();
        }

        public long DeathId { get; }
        public IReadOnlyList<StolenSkillEntry> Skills { get; }

        public override string ToString() =>
            "StealResult death " + DeathIds.Format(DeathId) + ": " + (Skills.Count == 0 ? "none" : string.Join(",", Skills));
    }

    /// <summary>A decoded grant packet.</summary>
    public sealed class StealGrant
    {
        public StealGrant(long deathId, string victimName, IReadOnlyList<StolenSkillEntry> skills)
        {
            DeathId = deathId;
            VictimName = victimName ?? string.Empty;
            Skills = skills ?? new List<StolenSkillEntry>();
        }

        public long DeathId { get; }
        public string VictimName { get; }
        public IReadOnlyList<StolenSkillEntry> Skills { get; }

        public override string ToString() =>
            "StealGrant death " + DeathIds.Format(DeathId) + " from " + VictimName + ": " + (Skills.Count == 0 ? "none" : string.Join(",", Skills));
    }

    /// <summary>
    /// Binary format shared by the three steal handshake packets.  Every packet starts
    /// with a format version, its kind and the death identifier.
    ///
    /// Request: kind, deathId, count, killer name.
    /// Result:  kind, deathId, stolen skills.
    /// Grant:   kind, deathId, victim name, applied skills.
    /// </summary>
    public static class HandshakePackets
    {
        /// <summary>
        /// A reader rejects any packet whose first byte differs from this.
        /// </summary>
        public const byte FormatVersion = 1;

        /// <summary>The one limit every reader and every writer checks.</summary>
        public const int MaxEntries = 32;

        public const byte KindRequest = 1;
        public const byte KindResult = 2;
        public const byte KindGrant = 3;

        public static byte[] WriteRequest(long deathId, int count, string killerName)
        {
            // The count is sent as one byte and the reader accepts the same 1 to 32 range, so a
            // value rejected here would also be rejected there.
            if (count < 1 || count > MaxEntries)
            {
                throw new ArgumentOutOfRangeException(nameof(count));
            }
            return Write(KindRequest, deathId, writer =>
            {
                writer.Write((byte)count);
                writer.Write(killerName ?? string.Empty);
            });
        }

        public static StealRequest ReadRequest(byte[] data)
        {
            return Read(data, KindRequest, (reader, deathId) =>
            {
                // The name is read and clipped before the count is checked, so the whole body is
                // consumed even for a count that ends up rejected.
                int count = reader.ReadByte();
                string name = KillEventPacket.Clip(reader.ReadString());
                if (count < 1 || count > MaxEntries)
                {
                    return null;
                }
                return new StealRequest(deathId, count, name);
            });
        }

        public static byte[] WriteResult(long deathId, IList<StolenSkillEntry> skills)
        {
            // Runs before Write so a null or oversized list throws instead of producing a packet
            // the readers would refuse.
            CheckEntries(skills);
            return Write(KindResult, deathId, writer => WriteEntries(writer, skills));
        }

        public static StealResult ReadResult(byte[] data)
        {
            return Read(data, KindResult, (reader, deathId) =>
            {
                List<StolenSkillEntry> skills = ReadEntries(reader);
                return skills == null ? null : new StealResult(deathId, skills);
            });
        }

        public static byte[] WriteGrant(long deathId, string victimName, IList<StolenSkillEntry> skills)
        {
            CheckEntries(skills);
            return Write(KindGrant, deathId, writer =>
            {
                writer.Write(victimName ?? string.Empty);
                WriteEntries(writer, skills);
            });
        }

        public static StealGrant ReadGrant(byte[] data)
        {
            return Read(data, KindGrant, (reader, deathId) =>
            {
                string name = KillEventPacket.Clip(reader.ReadString());
                List<StolenSkillEntry> skills = ReadEntries(reader);
                return skills == null ? null : new StealGrant(deathId, name, skills);
            });
        }

        private static byte[] Write(byte kind, long deathId, Action<BinaryWriter> body)
        {
            // Readers treat 0 as no death and return null for it, so it is never written.
            if (deathId == 0)
            {
                throw new ArgumentException("DeathId must not be 0", nameof(deathId));
            }
            // BinaryWriter stores each string as a 7-bit encoded length prefix followed by its
            // UTF-8 bytes; the header is 1 version byte, 1 kind byte and 8 bytes of death id.
            using (MemoryStream stream = new MemoryStream())
            using (BinaryWriter writer = new BinaryWriter(stream, Encoding.UTF8))
            {
                writer.Write(FormatVersion);
                writer.Write(kind);
                writer.Write(deathId);
                body(writer);
                writer.Flush();
                // ToArray copies the bytes out before the stream is disposed.
                return stream.ToArray();
            }
        }

        private static T Read<T>(byte[] data, byte kind, Func<BinaryReader, long, T> body) where T : class
        {
            if (data == null || data.Length == 0)
            {
                return null;
            }
            // A truncated buffer ends in EndOfStreamException and a corrupt string length prefix
            // in FormatException; both turn into null below.
            try
            {
                using (MemoryStream stream = new MemoryStream(data, false))
                using (BinaryReader reader = new BinaryReader(stream, Encoding.UTF8))
                {
                    // Short-circuits: the kind byte is read only when the version matches.
                    if (reader.ReadByte() != FormatVersion || reader.ReadByte() != kind)
                    {
                        return null;
                    }
                    long deathId = reader.ReadInt64();
                    // Bytes left over after the body are not inspected.
                    return deathId == 0 ? null : body(reader, deathId);
                }
            }
            catch (EndOfStreamException)
            {
                return null;
            }
            catch (IOException)
            {
                return null;
            }
            catch (FormatException)
            {
                return null;
            }
        }

        private static void CheckEntries(IList<StolenSkillEntry> skills)
        {
            if (skills == null)
            {
                throw new ArgumentNullException(nameof(skills));
            }
            // For example 33 entries throws, since ReadEntries would return null for them.
            if (skills.Count > MaxEntries)
            {
                throw new ArgumentException($"At most {MaxEntries} skills per packet", nameof(skills));
            }
        }

        private static void WriteEntries(BinaryWriter writer, IList<StolenSkillEntry> skills)
        {
            // One count byte, then per entry a 4-byte type, the name and a 4-byte float level.
            writer.Write((byte)skills.Count);
            foreach (StolenSkillEntry skill in skills)
            {
                writer.Write(skill.Type);
                writer.Write(skill.Name ?? string.Empty);
                writer.Write(skill.VictimLevelAfter);
            }
        }

        private static List<StolenSkillEntry> ReadEntries(BinaryReader reader)
        {
            int count = reader.ReadByte();
            // Checked before allocating, so a count byte of up to 255 cannot size the list beyond
            // 32.
            if (count > MaxEntries)
            {
                return null;
            }
            var skills = new List<StolenSkillEntry>(count);
            var seen = new HashSet<int>();
            for (int i = 0; i < count; i++)
            {
                // All three fields are read before the checks, so validation sees a complete
                // entry.
                int type = reader.ReadInt32();
                string name = KillEventPacket.Clip(reader.ReadString());
                float after = reader.ReadSingle();
                // One bad entry fails the whole list: a tracker type (0 or 999), a type already
                // seen in this packet, a NaN level or a level outside 0 to 100 makes the packet
                // unreadable.
                if (!SkillMath.IsRealSkill(type) || !seen.Add(type) || float.IsNaN(after) || after < 0f || after > SkillMath.MaxLevel)
                {
                    return null;
                }
                skills.Add(new StolenSkillEntry(type, name, after));
            }
            return skills;
        }
    }
}
