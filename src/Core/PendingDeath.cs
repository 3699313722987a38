/*
 * Holds one recorded player death: its id, the attacker credited with the kill and the clock time
 * it was recorded, with a one-line text for logs.
 */
namespace SkillSteal.Core
{
    /// <summary>
    /// A confirmed player death, its killer and the time it was recorded.
    /// </summary>
    public sealed class PendingDeath
    {
        public PendingDeath(long deathId, AttackerInfo killer, double time)
        {
            DeathId = deathId;
            Killer = killer;
            Time = time;
        }

        public long DeathId { get; }
        public AttackerInfo Killer { get; }

        /// <summary>Clock time of the death.</summary>
        public double Time { get; }

        public override string ToString() =>
            $"death {DeathIds.Format(DeathId)}, killer {Killer}, t={Time:0.0}";
    }
}
