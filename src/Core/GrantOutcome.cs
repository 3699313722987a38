namespace SkillSteal.Core
{
    /// <summary>What became of the killer's share of a steal.</summary>
    public enum GrantOutcome
    {
        Granted,
        KillerOffline,
        NothingStolen
    }
}
