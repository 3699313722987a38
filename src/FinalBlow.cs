namespace SkillSteal
{
    /// <summary>
    /// What dealt the killing hit; sent as one byte in the kill event, with the same values as
    /// Api.FinalBlow.
    /// </summary>
    public enum FinalBlow : byte
    {
        Player = 0,
        Mob = 1,
        Fall = 2,
        Environment = 3,
        Self = 4
    }
}
