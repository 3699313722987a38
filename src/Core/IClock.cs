namespace SkillSteal.Core
{
    /// <summary>A source of the current time, in seconds.</summary>
    public interface IClock
    {
        double Now { get; }
    }
}
