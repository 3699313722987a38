namespace SkillSteal.Api;

// How the killer hurt the victim, with the same values as the packet's source.
public enum KillSource : byte
{
    Direct,
    Tame,
    Summon,
    Trap,
    DamageOverTime,
}
