namespace SkillSteal.Core
{
    /// <summary>Which mod's settings the combat rules were read from.</summary>
    public enum CombatSettingsSource
    {
        SkillSteal,
        PvPRespawnTimer
    }
}
