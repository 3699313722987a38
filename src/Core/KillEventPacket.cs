/*
 * Carries one kill event, built from a death and its credited attacker, and converts it to bytes
 * and back. ToBytes writes a version byte and then every field in a fixed order, and FromBytes
 * must read them in exactly that order. Unlike the handshake packets there is no kind byte.
 * FromBytes returns null rather than throwing for any input it cannot decode. Clip, which it
 * applies to both names, is also used by the handshake readers.
 */
using System;
using System.IO;
using System.Text;

namespace SkillSteal.Core
{
    /// <summary>
    /// Versioned, UTF-8 binary encoding of one kill event.
    /// </summary>
    public sealed class KillEventPacket
    {
        /// <summary>
        /// FromBytes rejects any other first byte, so a layout change needs a new value here.
        /// </summary>
        public const byte FormatVersion = 1;

        /// <summary>Names are clipped to this many characters, byte streams are not trusted.</summary>
        public const int MaxNameLength = 64;

        /// <summary>Identifier of the death this event belongs to.</summary>
        public long DeathId { get; set; }

        public long VictimId { get; set; }
        public string VictimName { get; set; } = string.Empty;

        public long KillerId { get; set; }
        public string KillerName { get; set; } = string.Empty;

        public AttackSource Source { get; set; }
        public FinalBlow FinalBlow { get; set; }

        /// <summary>Position of the victim.</summary>
        public float X { get; set; }

        public float Y { get; set; }
        public float Z { get; set; }

        /// <summary>Milliseconds since the Unix epoch.</summary>
        public long UnixTimeMs { get; set; }

        public static KillEventPacket FromDeath(long deathId, long victimId, string victimName, AttackerInfo killer, FinalBlow finalBlow, float x, float y, float z, long unixTimeMs)
        {
            // The killer supplies the id, name and source, so a missing killer is refused.
            if (killer == null)
            {
                throw new ArgumentNullException(nameof(killer));
            }
            return new KillEventPacket
            {
                DeathId = deathId,
                VictimId = victimId,
                VictimName = victimName ?? string.Empty,
                KillerId = killer.PlayerId,
                KillerName = killer.Name ?? string.Empty,
                Source = killer.Source,
                FinalBlow = finalBlow,
                X = x,
                Y = y,
                Z = z,
                UnixTimeMs = unixTimeMs
            };
        }

        public byte[] ToBytes()
        {
            using (MemoryStream stream = new MemoryStream())
            using (BinaryWriter writer = new BinaryWriter(stream, Encoding.UTF8))
            {
                writer.Write(FormatVersion);
                // Layout after the version: 8-byte DeathId and VictimId, victim name, 8-byte
                // KillerId, killer name, two enum bytes, three 4-byte floats and the 8-byte time.
                writer.Write(DeathId);
                writer.Write(VictimId);
                // Names are written at full length; only the reader clips them.
                writer.Write(VictimName ?? string.Empty);
                writer.Write(KillerId);
                writer.Write(KillerName ?? string.Empty);
                // Each enum is sent as one byte, and the cast keeps only its low 8 bits.
                writer.Write((byte)Source);
                writer.Write((byte)FinalBlow);
                writer.Write(X);
                writer.Write(Y);
                writer.Write(Z);
                writer.Write(UnixTimeMs);
                writer.Flush();
                return stream.ToArray();
            }
        }

        /// <summary>
        /// Null for a packet that is too short, carries another format version, enum values
        /// that do not exist or a zero death id, so a bad packet is dropped instead of throwing.
        /// </summary>
        public static KillEventPacket FromBytes(byte[] data)
        {
            if (data == null || data.Length == 0)
            {
                return null;
            }
            // Short data surfaces as EndOfStreamException and a bad string length as
            // FormatException; each maps to null.
            try
            {
                using (MemoryStream stream = new MemoryStream(data, false))
                using (BinaryReader reader = new BinaryReader(stream, Encoding.UTF8))
                {
                    if (reader.ReadByte() != FormatVersion)
                    {
                        return null;
                    }
                    var packet = new KillEventPacket
                    {
                        DeathId = reader.ReadInt64(),
                        VictimId = reader.ReadInt64(),
                        VictimName = Clip(reader.ReadString()),
                        KillerId = reader.ReadInt64(),
                        KillerName = Clip(reader.ReadString())
                    };
                    // Read as raw bytes and checked with Enum.IsDefined before casting, so an
                    // unknown value drops the packet.
                    byte source = reader.ReadByte();
                    byte finalBlow = reader.ReadByte();
                    if (!Enum.IsDefined(typeof(AttackSource), source) || !Enum.IsDefined(typeof(FinalBlow), finalBlow))
                    {
                        return null;
                    }
                    packet.Source = (AttackSource)source;
                    packet.FinalBlow = (FinalBlow)finalBlow;
                    packet.X = reader.ReadSingle();
                    packet.Y = reader.ReadSingle();
                    packet.Z = reader.ReadSingle();
                    packet.UnixTimeMs = reader.ReadInt64();
                    // A zero death id is rejected only at the end, after the whole body was read;
                    // a packet written by ToBytes with DeathId 0 therefore never decodes.
                    return packet.DeathId == 0 ? null : packet;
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

        public static string Clip(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return string.Empty;
            }
            // Cuts at 64 UTF-16 characters, e.g. a 70-character name keeps its first 64; null and
            // empty both become the empty string.
            return value.Length <= MaxNameLength ? value : value.Substring(0, MaxNameLength);
        }

        public override string ToString() => $"death {DeathIds.Format(DeathId)}: {VictimName} ({VictimId}) killed, credit {KillerName} ({KillerId}, {Source}), final blow {FinalBlow}";
    }
}
