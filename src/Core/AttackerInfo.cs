/*
 * Holds an immutable record of who hit a player, by which route and at what clock time; With
 * re-stamps the same attacker with a new source and time.
 */
namespace SkillSteal.Core
{
    /// <summary>
    /// Who attacked a player, how, and when. An empty name reads as "Unknown".
    /// </summary>
    public sealed class AttackerInfo
    {
        public AttackerInfo(long playerId, string name, AttackSource source, double time)
        {
            PlayerId = playerId;
            // A null name is also replaced with "Unknown".
            Name = string.IsNullOrEmpty(name) ? "Unknown" : name;
            Source = source;
            Time = time;
        }

        public long PlayerId { get; }
        public string Name { get; }
        public AttackSource Source { get; }
        public double Time { get; }

        /// <summary>
        /// Keeps PlayerId and Name, so a damage-over-time owner taken from the ledger is reported
        /// as that player with the new source and time.
        /// </summary>
        public AttackerInfo With(AttackSource source, double time)
        {
            return new AttackerInfo(PlayerId, Name, source, time);
        }

        public override string ToString()
        {
            // Time prints to one decimal, so 12.34 shows as "t=12.3".
            return $"{Name} ({PlayerId}, {Source}, t={Time:0.0})";
        }
    }
}
