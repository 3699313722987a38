namespace SkillSteal.Core
{
    /// <summary>The three banners: a lost level, a gained level, and a gain at the maximum.</summary>
    public enum BannerKind
    {
        Lose,
        Gain,
        Capped
    }
}
