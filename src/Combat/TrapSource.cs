namespace SkillSteal.Combat;

// The player who built a trap or turret, credited for its hits.
internal struct TrapSource
{
    public long CreatorId;
    public string CreatorName;
}
