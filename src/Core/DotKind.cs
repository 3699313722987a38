namespace SkillSteal.Core
{
    /// <summary>The damage over time effects whose ticks can be credited.</summary>
    public enum DotKind
    {
        Fire,
        Spirit,
        Poison
    }
}
