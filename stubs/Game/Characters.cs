// Stand-in for the game's characters: Character and Player (health on the ZDO, the damage RPC on
// the owner's game, death through Player.OnDeath), HitData, SEMan with burning, spirit and poison
// effects that tick through ApplyDamage, Skills, and the tamed creatures, traps and turrets.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class HitData
{
    public enum HitType { Undefined, PlayerHit, EnemyHit, Fall, Self, Burning, Poisoned }

    public struct DamageTypes
    {
        public float m_damage;
        public float m_fire;
        public float m_spirit;
        public float m_poison;
    }

    public DamageTypes m_damage;
    public Vector3 m_point;
    public HitType m_hitType;
    public int m_statusEffectHash;
    public ZDOID m_attacker;

    public bool HaveAttacker() => !m_attacker.IsNone();

    public Character GetAttacker() => ZNetScene.instance?.FindInstance(m_attacker)?.GetComponent<Character>();

    internal void Write(ZPackage package)
    {
        package.Write(m_damage.m_damage);
        package.Write(m_damage.m_fire);
        package.Write(m_damage.m_spirit);
        package.Write(m_damage.m_poison);
        package.Write((int)m_hitType);
        package.Write(m_statusEffectHash);
        package.Write(m_attacker.m_id);
    }

    internal static HitData Read(ZPackage package)
    {
        var hit = new HitData();
        hit.m_damage.m_damage = package.ReadSingle();
        hit.m_damage.m_fire = package.ReadSingle();
        hit.m_damage.m_spirit = package.ReadSingle();
        hit.m_damage.m_poison = package.ReadSingle();
        hit.m_hitType = (HitType)package.ReadInt();
        hit.m_statusEffectHash = package.ReadInt();
        hit.m_attacker = new ZDOID(package.ReadLong());
        return hit;
    }
}

public class Character : MonoBehaviour
{
    /// <summary>
    /// Every character here has the same maximum of 100, unlike Valheim, where each character has
    /// its own maximum health.
    /// </summary>
    public const float MaxHealth = 100f;

    private HitData m_lastHit;
    private SEMan m_seman;

    protected ZDO Zdo => GetComponent<ZNetView>().GetZDO();

    public virtual bool IsPlayer() => false;

    public bool IsTamed() => Zdo.GetBool(ZDOVars.s_tamed, false);

    public float GetHealth() => Zdo.GetFloat(ZDOVars.s_health, MaxHealth);

    public bool IsDead() => GetHealth() <= 0f;

    public SEMan GetSEMan() => m_seman ??= new SEMan(this);

    public Vector3 GetCenterPoint() => transform.position;

    // Runs the damage RPC in the game that owns this character: here, or through ZRoutedRpc.
    public void Damage(HitData hit)
    {
        if (GetComponent<ZNetView>().IsOwner())
        {
            RPC_Damage(ZNet.GetUID(), hit);
            return;
        }
        var package = new ZPackage();
        package.Write(Zdo.m_uid.m_id);
        hit.Write(package);
        ZRoutedRpc.instance.InvokeRoutedRPC(Zdo.GetOwner(), "RPC_Damage", package);
    }

    internal static void OnRoutedDamage(long sender, ZPackage package)
    {
        GameObject go = ZNetScene.instance.FindInstance(new ZDOID(package.ReadLong()));
        go?.GetComponent<Character>()?.RPC_Damage(sender, HitData.Read(package));
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_Damage(long sender, HitData hit)
    {
        if (IsDead()) return;
        GetSEMan().OnDamaged(hit, hit.GetAttacker());
        ApplyDamage(hit, true, true);
    }

    // The hit's plain damage is taken at once; fire, spirit and poison start an effect that ticks.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ApplyDamage(HitData hit, bool showDamageText, bool triggerEffects)
    {
        if (IsDead() || (this is Player player && player.InGodMode())) return;
        m_lastHit = hit;
        if (triggerEffects)
        {
            AddDamageOverTime(SEMan.s_statusEffectBurning, HitData.HitType.Burning, hit.m_damage.m_fire, 0f, 0f);
            AddDamageOverTime(SEMan.s_statusEffectSpirit, HitData.HitType.Burning, 0f, hit.m_damage.m_spirit, 0f);
            AddDamageOverTime(SEMan.s_statusEffectPoison, HitData.HitType.Poisoned, 0f, 0f, hit.m_damage.m_poison);
        }
        float health = Math.Max(0f, GetHealth() - hit.m_damage.m_damage);
        Zdo.Set(ZDOVars.s_health, health);
        if (health <= 0f) OnDeath();
    }

    private void AddDamageOverTime(int hash, HitData.HitType type, float fire, float spirit, float poison)
    {
        float total = fire + spirit + poison;
        if (total <= 0f) return;
        var effect = new SE_DamageOverTime { m_tick = new HitData { m_hitType = type } };
        effect.m_tick.m_damage.m_fire = fire / SE_DamageOverTime.Ticks;
        effect.m_tick.m_damage.m_spirit = spirit / SE_DamageOverTime.Ticks;
        effect.m_tick.m_damage.m_poison = poison / SE_DamageOverTime.Ticks;
        effect.m_tick.m_damage.m_damage = total / SE_DamageOverTime.Ticks;
        GetSEMan().AddStatusEffect(hash, effect);
    }

    protected virtual void OnDeath() => Debug.Log(name + " died");
}

public class Player : Character
{
    public static Player m_localPlayer;
    internal static readonly List<Player> s_players = new List<Player>();

    internal bool m_godMode;

    public override bool IsPlayer() => true;

    public long GetPlayerID() => Zdo.GetLong(ZDOVars.s_playerID, 0L);

    public string GetPlayerName() => Zdo.GetString(ZDOVars.s_playerName, "");

    public Skills GetSkills() => Game.instance.GetPlayerProfile().m_skills;

    public bool InGodMode() => m_godMode;

    /// <summary>
    /// This stub returns a new list on each call, unlike Valheim, which returns its own s_players
    /// list.
    /// </summary>
    public static List<Player> GetAllPlayers() => new List<Player>(s_players);

    public static Player GetPlayer(long playerID) => s_players.Find(player => player.GetPlayerID() == playerID);

    public static Player GetClosestPlayer(Vector3 point, float maxRange)
    {
        Player closest = null;
        foreach (Player player in s_players)
        {
            float distance = Vector3.Distance(player.transform.position, point);
            if (distance <= maxRange && (closest == null || distance < Vector3.Distance(closest.transform.position, point)))
            {
                closest = player;
            }
        }
        return closest;
    }

    // The local player is removed at once and respawns after a delay; the ZDO stays with 0 health.
    protected override void OnDeath()
    {
        base.OnDeath();
        if (this != m_localPlayer) return;
        m_localPlayer = null;
        ZNetScene.instance.Destroy(gameObject);
        Game.instance.m_respawnAt = Time.time + Game.RespawnDelay;
    }
}

public class StatusEffect
{
    public string m_name = "";
    public float m_ttl;
    public float m_time;
    public Character m_character;

    public int NameHash() => m_name.GetStableHashCode();

    public virtual void UpdateStatusEffect(float dt) => m_time += dt;

    public bool IsDone() => m_ttl > 0f && m_time >= m_ttl;
}

// Burning, spirit and poison: one tick a second, through ApplyDamage(hit, false, false).
public class SE_DamageOverTime : StatusEffect
{
    public const int Ticks = 5;

    public HitData m_tick;
    private float m_nextTick = 1f;

    public SE_DamageOverTime() => m_ttl = Ticks;

    public override void UpdateStatusEffect(float dt)
    {
        base.UpdateStatusEffect(dt);
        while (m_time >= m_nextTick - 0.001f && m_nextTick <= Ticks)
        {
            m_nextTick += 1f;
            m_character.ApplyDamage(m_tick, false, false);
        }
    }
}

public class SEMan
{
    public static readonly int s_statusEffectBurning = "Burning".GetStableHashCode();
    public static readonly int s_statusEffectSpirit = "Spirit".GetStableHashCode();
    public static readonly int s_statusEffectPoison = "Poison".GetStableHashCode();

    private readonly Character m_character;
    private readonly Dictionary<int, StatusEffect> m_statusEffects = new Dictionary<int, StatusEffect>();

    public SEMan(Character character) => m_character = character;

    /// <summary>
    /// This body is empty in the stub, unlike Valheim, where each active status effect is told of
    /// the hit.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDamaged(HitData hit, Character attacker) { }

    public void AddStatusEffect(int hash, StatusEffect effect)
    {
        effect.m_character = m_character;
        m_statusEffects[hash] = effect;
    }

    public StatusEffect GetStatusEffect(int hash) => m_statusEffects.TryGetValue(hash, out StatusEffect effect) ? effect : null;

    public bool HaveStatusEffect(int hash) => m_statusEffects.ContainsKey(hash);

    internal void Update(float dt)
    {
        foreach (KeyValuePair<int, StatusEffect> pair in new List<KeyValuePair<int, StatusEffect>>(m_statusEffects))
        {
            pair.Value.UpdateStatusEffect(dt);
            if (pair.Value.IsDone()) m_statusEffects.Remove(pair.Key);
        }
    }
}

public class Skills
{
    public enum SkillType
    {
        None = 0,
        /// <summary>
        /// These values are numbered without the game's magic skills, so Unarmed, Pickaxes and
        /// WoodCutting are 9, 10 and 11 here. In Valheim, ElementalMagic and BloodMagic come first
        /// and Unarmed is 11.
        /// </summary>
        Swords = 1, Knives, Clubs, Polearms, Spears, Blocking, Axes, Bows, Unarmed, Pickaxes, WoodCutting,
        Jump = 100, Sneak, Run, Swim,
        All = 999
    }

    public class SkillDef
    {
        public SkillType m_skill;
        public Sprite m_icon = new Sprite();
    }

    public class Skill
    {
        public SkillDef m_info;
        public float m_level;
        public float m_accumulator;
    }

    public bool m_useSkillCap;
    public float m_totalSkillCap = 1000f;

    private readonly List<Skill> m_skillData = new List<Skill>();

    public List<Skill> GetSkillList() => new List<Skill>(m_skillData);

    // Every named type but None and All is a skill of this game.
    private SkillDef GetSkillDef(SkillType type) =>
        type != SkillType.None && type != SkillType.All && Enum.IsDefined(type) ? new SkillDef { m_skill = type } : null;

    private Skill GetSkill(SkillType type)
    {
        Skill skill = m_skillData.Find(s => s.m_info.m_skill == type);
        if (skill == null)
        {
            skill = new Skill { m_info = GetSkillDef(type) };
            m_skillData.Add(skill);
        }
        return skill;
    }

    // With the cap on, the other skills give up whole levels evenly, as many as the total needs to
    // fit the cap again.
    private void RebalanceSkills(SkillType raised)
    {
        float total = 0f;
        var others = new List<Skill>();
        foreach (Skill skill in m_skillData)
        {
            total += skill.m_level;
            if (skill.m_info.m_skill != raised && skill.m_level > 0f) others.Add(skill);
        }
        if (total <= m_totalSkillCap || others.Count == 0) return;
        float cut = (float)Math.Ceiling((total - m_totalSkillCap) / others.Count);
        foreach (Skill skill in others) skill.m_level -= Math.Min(skill.m_level, cut);
    }

    // The console's raiseskill: whole levels, and the fraction of the amount fills the bar.
    public void CheatRaiseSkill(string name, float value)
    {
        if (!Enum.TryParse(name, true, out SkillType type) || GetSkillDef(type) == null)
        {
            Debug.Log("Unknown skill " + name);
            return;
        }
        Skill skill = GetSkill(type);
        skill.m_level = Math.Clamp(skill.m_level + (float)Math.Floor(value), 0f, 100f);
        float fraction = value - (float)Math.Floor(value);
        skill.m_accumulator = fraction * (float)(Math.Pow(Math.Floor(skill.m_level + 1f), 1.5) * 0.5 + 0.5);
        Debug.Log($"Skill {type} raised to {skill.m_level}");
    }
}

public class Tameable : MonoBehaviour
{
    public float m_unsummonDistance;
    public float m_unsummonOnOwnerLogoutSeconds;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Tame() => GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_tamed, true);
}

public class Piece : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetCreator(long uid) => GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_creator, uid);

    public long GetCreator() => GetComponent<ZNetView>().GetZDO().GetLong(ZDOVars.s_creator, 0L);
}

public class Fireplace : MonoBehaviour { }

// A trap's area of effect: it hurts the character it touches.
public class Aoe : MonoBehaviour
{
    private Character m_owner;
    public float m_damage;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool OnHit(Collider collider, Vector3 hitPoint)
    {
        Character character = collider.GetComponent<Character>();
        if (character == null || character == m_owner) return false;
        var hit = new HitData { m_point = hitPoint };
        hit.m_damage.m_damage = m_damage;
        character.Damage(hit);
        return true;
    }
}

public class Turret : MonoBehaviour
{
    private GameObject m_lastProjectile;
    public Character m_target;
    public float m_damage;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShootProjectile()
    {
        m_lastProjectile = new GameObject(name + " bolt");
        m_lastProjectile.AddComponent<Projectile>().m_damage = m_damage;
    }

    // The bolt just fired reaches the target.
    internal void Fire()
    {
        ShootProjectile();
        m_lastProjectile.GetComponent<Projectile>().OnHit(m_target.GetComponent<Collider>(), m_target.transform.position);
    }
}

public class Projectile : MonoBehaviour
{
    public float m_damage;

    public static GameObject FindHitObject(Collider collider) => collider.gameObject;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnHit(Collider collider, Vector3 hitPoint)
    {
        var hit = new HitData { m_point = hitPoint };
        hit.m_damage.m_damage = m_damage;
        FindHitObject(collider).GetComponent<Character>()?.Damage(hit);
    }
}
