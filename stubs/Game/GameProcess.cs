// Stand-in for one game process as the example host runs it: it boots BepInEx with the plugins,
// enters and leaves the world, runs frames, takes the packages the host carries, console lines,
// setting changes and the few things a player does in the world. Only framework types cross to
// the host: Boot returns one delegate that takes a verb and its arguments.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using UnityEngine;

/// <summary>
/// Boot wires the process before Chainloader.Load runs the plugins: log output, the host's send
/// callback, the damage RPC handler, this game's uid, BepInEx paths and, off a dedicated server, a
/// player profile. Call dispatches each verb and casts its arguments by position, so a wrong count
/// or type throws. The world verbs use the singletons that Enter creates and Leave nulls, so they
/// need an enter first. Hit, fall, skillcap and the spawning verbs also need a living local player.
/// Frame sets Time.time and syncs the scene before Chainloader.SendAll("Update"), then runs
/// Game.Update.
/// </summary>
public static class GameProcess
{
    private static bool s_dedicated;
    private static Terminal s_terminal;

    public static Func<string, object[], object> Boot(string folder, bool dedicated, string playerName, long uid, long playerId,
        Action<string> log, Action<long, string, byte[]> send, Assembly[] plugins)
    {
        UnityEngine.Debug.s_sink = log;
        ZRoutedRpc.s_send = send;
        ZRoutedRpc.Register("RPC_Damage", Character.OnRoutedDamage);
        ZNet.SetUID(uid);
        s_dedicated = dedicated;
        Paths.BepInExRootPath = Path.Combine(folder, "BepInEx");
        Paths.ProcessName = dedicated ? "dedicated_server" : "game";
        Game.s_profile = dedicated ? null : new PlayerProfile(playerId, playerName);
        Chainloader.Load(plugins);
        return Call;
    }

    private static object Call(string verb, object[] args)
    {
        switch (verb)
        {
            case "enter": return Enter((bool)args[0], (long)args[1], (Dictionary<long, Dictionary<int, object>>)args[2], (float)args[3]);
            case "peer": return Peer((long)args[0], (string)args[1], (long)args[2], (bool)args[3]);
            case "leave": return Leave();
            case "frame": return Frame((float)args[0]);
            case "receive": ZRoutedRpc.Deliver((long)args[0], (string)args[1], (byte[])args[2]); return null;
            case "console": s_terminal.TryRunCommand((string)args[0]); return null;
            case "set": return Set((string)args[0], (string)args[1]);
            case "quit": Chainloader.SendAll("OnDestroy"); return null;
            case "hit": return Strike((long)args[0], Id(Local()), HitData.HitType.PlayerHit, (string)args[1], (float)args[2]);
            case "fall": return Fall((float)args[0]);
            case "tame": return Tame(Spawn("Creature", (string)args[0]));
            case "summon": return Summon(Spawn("Summon", (string)args[0]));
            case "build": return Build((string)args[0], (string)args[1]);
            case "follow": Find((long)args[0]).GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_follow, (string)args[1]); return null;
            case "attack": return Strike((long)args[1], new ZDOID((long)args[0]), HitData.HitType.EnemyHit, "", (float)args[2]);
            case "trigger": return Trigger((long)args[0], (long)args[1], (float)args[2]);
            case "skillcap": return SkillCap((float)args[0]);
            default: throw new ArgumentException("Unknown verb " + verb);
        }
    }

    // Returns the id of the local player's character ZDO, 0 on a dedicated server.
    private static object Enter(bool server, long serverUid, Dictionary<long, Dictionary<int, object>> world, float spawnX)
    {
        ZNet.instance = new ZNet(server, s_dedicated, serverUid);
        ZDOMan.instance = new ZDOMan(world);
        ZNetScene.instance = new ZNetScene();
        ZRoutedRpc.instance = new ZRoutedRpc();
        var main = new GameObject("_GameMain");
        Game.instance = main.AddComponent<Game>();
        Game.instance.m_spawnX = spawnX;
        MessageHud.instance = main.AddComponent<MessageHud>();
        s_terminal = main.AddComponent<Terminal>();
        ZNetScene.instance.Sync();
        return s_dedicated ? 0L : Id(Game.instance.SpawnPlayer()).m_id;
    }

    private static object Peer(long uid, string name, long characterId, bool joined)
    {
        if (joined) ZNet.instance.AddPeer(new ZNetPeer { m_uid = uid, m_playerName = name, m_characterID = new ZDOID(characterId) });
        else ZNet.instance.RemovePeer(uid);
        return null;
    }

    // Back to the main menu: the Game is destroyed and the player's character leaves the world.
    private static object Leave()
    {
        Game.instance.OnDestroy();
        if (Game.s_profile != null)
        {
            ZDO character = ZDOMan.instance.GetZDO(Game.s_profile.m_characterID);
            if (character != null) ZDOMan.instance.DestroyZDO(character);
            Game.s_profile.m_characterID = ZDOID.None;
        }
        Player.m_localPlayer = null;
        Player.s_players.Clear();
        ZNet.instance = null;
        ZDOMan.instance = null;
        ZNetScene.instance = null;
        ZRoutedRpc.instance = null;
        MessageHud.instance = null;
        UnityEngine.Debug.Log("Left the world");
        return null;
    }

    private static object Frame(float time)
    {
        float dt = time - Time.time;
        Time.time = time;
        ZNetScene.instance?.Sync();
        Chainloader.SendAll("Update");
        Game.instance?.Update(dt);
        return null;
    }

    // "[plugin guid/]key": the first setting of that name, in plugin load order.
    private static object Set(string key, string value)
    {
        int slash = key.IndexOf('/');
        string guid = slash > 0 ? key.Substring(0, slash) : null;
        key = key.Substring(slash + 1);
        foreach (PluginInfo info in Chainloader.PluginInfos.Values)
        {
            if (guid != null && info.Metadata.GUID != guid) continue;
            foreach (ConfigEntryBase entry in info.Instance.Config.Entries)
            {
                if (entry.Definition.Key != key) continue;
                entry.SetSerializedValue(value);
                return $"{info.Metadata.Name}: {key} = {entry.GetSerializedValue()}";
            }
        }
        return null;
    }

    private static GameObject Find(long id) => ZNetScene.instance.FindInstance(new ZDOID(id));

    private static Player Local() => Player.m_localPlayer ?? throw new InvalidOperationException("no living local player");

    private static ZDOID Id(Component component) => component.GetComponent<ZNetView>().GetZDO().m_uid;

    // A hit by a player or a creature: plain damage, or fire, spirit or poison.
    private static object Strike(long target, ZDOID attacker, HitData.HitType type, string kind, float amount)
    {
        var hit = new HitData { m_hitType = type, m_attacker = attacker };
        switch (kind)
        {
            case "fire": hit.m_damage.m_fire = amount; break;
            case "spirit": hit.m_damage.m_spirit = amount; break;
            case "poison": hit.m_damage.m_poison = amount; break;
            default: hit.m_damage.m_damage = amount; break;
        }
        Find(target).GetComponent<Character>().Damage(hit);
        return null;
    }

    private static object Fall(float amount)
    {
        var hit = new HitData { m_hitType = HitData.HitType.Fall };
        hit.m_damage.m_damage = amount;
        Local().Damage(hit);
        return null;
    }

    // A new object of this game beside the local player.
    private static GameObject Spawn(string prefab, string name)
    {
        Vector3 at = Local().transform.position;
        ZDO zdo = ZDOMan.instance.CreateNewZDO(prefab, name, new Vector3(at.x + 1f, 0f, 0f));
        return ZNetScene.instance.CreateObject(zdo);
    }

    private static long Tame(GameObject creature)
    {
        creature.GetComponent<Tameable>().Tame();
        return Id(creature.transform).m_id;
    }

    private static long Summon(GameObject creature)
    {
        ZDO zdo = creature.GetComponent<ZNetView>().GetZDO();
        zdo.Set(ZDOVars.s_tamed, true);
        zdo.Set(ZDOVars.s_follow, Player.m_localPlayer.GetPlayerName());
        return zdo.m_uid.m_id;
    }

    private static object Build(string prefab, string name)
    {
        GameObject piece = Spawn(prefab, name);
        piece.GetComponent<Piece>().SetCreator(Player.m_localPlayer.GetPlayerID());
        return Id(piece.transform).m_id;
    }

    // The game's total skill cap, on for the local player's skills.
    private static object SkillCap(float total)
    {
        Skills skills = Local().GetSkills();
        skills.m_useSkillCap = true;
        skills.m_totalSkillCap = total;
        return null;
    }

    private static object Trigger(long piece, long target, float amount)
    {
        GameObject victim = Find(target);
        Aoe aoe = Find(piece).GetComponent<Aoe>();
        if (aoe != null)
        {
            aoe.m_damage = amount;
            aoe.OnHit(victim.GetComponent<Collider>(), victim.transform.position);
            return null;
        }
        Turret turret = Find(piece).GetComponent<Turret>();
        turret.m_target = victim.GetComponent<Character>();
        turret.m_damage = amount;
        turret.Fire();
        return null;
    }
}
