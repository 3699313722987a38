namespace SkillSteal.Core
{
    /// <summary>How the credited attacker hurt the victim; sent as one byte in the kill event.</summary>
    public enum AttackSource : byte
    {
        Direct,
        Tame,
        Summon,
        Trap,
        DamageOverTime
    }
}
