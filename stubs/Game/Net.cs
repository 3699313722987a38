// Stand-in for the game's network and world data: ZNet (peers), ZDOs shared between the games of
// the example host, ZNetScene (one object per ZDO in each game), ZPackage and ZRoutedRpc, whose
// packages the host carries to the target game.
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

/// <summary>
/// StringExtensionMethods hashes the names that ZDOVars uses as keys. ZDOMan keeps ZDOs in a world
/// dictionary that the host hands in. ZNetScene makes one GameObject per ZDO, with components
/// chosen by its prefab name. ZNet holds the peers, and ZRoutedRpc passes ZPackage bytes to the
/// host and back to registered handlers.
/// </summary>
public static class StringExtensionMethods
{
    // A hash that is the same in every process, unlike string.GetHashCode.
    public static int GetStableHashCode(this string text)
    {
        unchecked
        {
            // The game's own GetStableHashCode uses another formula, so these hashes agree only
            // among these stubs, not with the game's keys.
            int hash = 5381;
            foreach (char c in text)
            {
                hash = hash * 33 ^ c;
            }
            return hash;
        }
    }
}

public static class Version
{
    /// <summary>
    /// This stub returns fixed text; the game's Version.CurrentVersion is a GameVersion value.
    /// </summary>
    public static string CurrentVersion => "stand-in";
}

public struct ZDOID : IEquatable<ZDOID>
{
    /// <summary>
    /// This stub uses a single long; the game's ZDOID pairs a user id with a per-user id, which
    /// CreateNewZDO imitates by folding the uid into this number.
    /// </summary>
    public long m_id;

    public ZDOID(long id) => m_id = id;

    public static ZDOID None => default;

    public bool IsNone() => m_id == 0;

    public bool Equals(ZDOID other) => m_id == other.m_id;

    public override bool Equals(object obj) => obj is ZDOID other && Equals(other);

    public override int GetHashCode() => m_id.GetHashCode();

    public override string ToString() => m_id.ToString();
}

public static class ZDOVars
{
    public static readonly int s_playerID = "playerID".GetStableHashCode();
    public static readonly int s_playerName = "playerName".GetStableHashCode();
    public static readonly int s_follow = "follow".GetStableHashCode();
    public static readonly int s_health = "health".GetStableHashCode();
    public static readonly int s_tamed = "tamed".GetStableHashCode();
    public static readonly int s_creator = "creator".GetStableHashCode();
    public static readonly int s_prefab = "prefab".GetStableHashCode();
    public static readonly int s_name = "name".GetStableHashCode();
    public static readonly int s_x = "x".GetStableHashCode();
    public static readonly int s_owner = "owner".GetStableHashCode();
}

// One object's data; the dictionary is shared by every game of the world.
public sealed class ZDO
{
    private readonly Dictionary<int, object> m_data;

    internal ZDO(ZDOID id, Dictionary<int, object> data)
    {
        m_uid = id;
        m_data = data;
    }

    public ZDOID m_uid;

    public long GetOwner() => GetLong(ZDOVars.s_owner, 0L);

    public void SetOwner(long uid) => Set(ZDOVars.s_owner, uid);

    public long GetLong(string name, long defaultValue) => GetLong(name.GetStableHashCode(), defaultValue);

    public long GetLong(int hash, long defaultValue) => m_data.TryGetValue(hash, out object value) ? (long)value : defaultValue;

    public string GetString(string name, string defaultValue) => GetString(name.GetStableHashCode(), defaultValue);

    public string GetString(int hash, string defaultValue) => m_data.TryGetValue(hash, out object value) ? (string)value : defaultValue;

    public float GetFloat(int hash, float defaultValue) => m_data.TryGetValue(hash, out object value) ? (float)value : defaultValue;

    public bool GetBool(int hash, bool defaultValue) => m_data.TryGetValue(hash, out object value) ? (bool)value : defaultValue;

    public void Set(string name, long value) => Set(name.GetStableHashCode(), value);

    public void Set(string name, string value) => Set(name.GetStableHashCode(), value);

    public void Set(int hash, object value) => m_data[hash] = value;
}

public sealed class ZDOMan
{
    public static ZDOMan instance;

    // The world's objects, by ZDO id: shared by every game of the example host.
    private readonly Dictionary<long, Dictionary<int, object>> m_world;
    private long m_nextId;

    internal ZDOMan(Dictionary<long, Dictionary<int, object>> world) => m_world = world;

    /// <summary>
    /// Each call returns a new ZDO wrapper, so two lookups of one id give different objects; the
    /// game's ZDOMan hands back its one stored ZDO instance.
    /// </summary>
    public ZDO GetZDO(ZDOID id) => m_world.TryGetValue(id.m_id, out var data) ? new ZDO(id, data) : null;

    internal ZDO CreateNewZDO(string prefab, string name, Vector3 position)
    {
        // Ids are unique across games: each game numbers its own under its uid.
        var id = new ZDOID(ZNet.GetUID() * 1000000 + ++m_nextId);
        m_world[id.m_id] = new Dictionary<int, object>();
        ZDO zdo = GetZDO(id);
        zdo.SetOwner(ZNet.GetUID());
        zdo.Set(ZDOVars.s_prefab, prefab);
        zdo.Set(ZDOVars.s_name, name);
        zdo.Set(ZDOVars.s_x, position.x);
        return zdo;
    }

    internal void DestroyZDO(ZDO zdo) => m_world.Remove(zdo.m_uid.m_id);

    internal IEnumerable<ZDOID> AllIds()
    {
        foreach (long id in new List<long>(m_world.Keys)) yield return new ZDOID(id);
    }
}

public class ZNetView : MonoBehaviour
{
    internal ZDO m_zdo;

    public bool IsValid() => m_zdo != null && ZDOMan.instance?.GetZDO(m_zdo.m_uid) != null;

    public ZDO GetZDO() => m_zdo;

    public bool IsOwner() => m_zdo != null && m_zdo.GetOwner() == ZNet.GetUID();
}

// Keeps one object in this game for each ZDO of the world, made from its prefab name.
public sealed class ZNetScene
{
    public static ZNetScene instance;

    private readonly Dictionary<ZDOID, GameObject> m_instances = new Dictionary<ZDOID, GameObject>();

    internal GameObject CreateObject(ZDO zdo)
    {
        var go = new GameObject(zdo.GetString(ZDOVars.s_name, ""));
        go.transform.position = new Vector3(zdo.GetFloat(ZDOVars.s_x, 0f), 0f, 0f);
        go.AddComponent<ZNetView>().m_zdo = zdo;
        go.AddComponent<Collider>();
        switch (zdo.GetString(ZDOVars.s_prefab, ""))
        {
            case "Player":
                Player.s_players.Add(go.AddComponent<Player>());
                break;
            case "Creature":
                go.AddComponent<Character>();
                go.AddComponent<Tameable>();
                break;
            case "Summon":
                go.AddComponent<Character>();
                go.AddComponent<Tameable>().m_unsummonDistance = 64f;
                break;
            case "Trap":
                go.AddComponent<Piece>();
                go.AddComponent<Aoe>();
                break;
            case "Turret":
                go.AddComponent<Piece>();
                go.AddComponent<Turret>();
                break;
        }
        m_instances[zdo.m_uid] = go;
        return go;
    }

    public GameObject FindInstance(ZDOID id) => m_instances.TryGetValue(id, out GameObject go) ? go : null;

    /// <summary>
    /// This stub only forgets the object; the game's ZNetScene.Destroy also destroys the GameObject
    /// and, for its owner, the ZDO.
    /// </summary>
    internal void Destroy(GameObject go)
    {
        ZDOID id = go.GetComponent<ZNetView>().m_zdo.m_uid;
        m_instances.Remove(id);
        Player.s_players.Remove(go.GetComponent<Player>());
    }

    // Makes objects for the other games' new ZDOs and drops those whose ZDO is gone.
    internal void Sync()
    {
        var live = new HashSet<ZDOID>();
        foreach (ZDOID id in ZDOMan.instance.AllIds())
        {
            live.Add(id);
            ZDO zdo = ZDOMan.instance.GetZDO(id);
            if (!m_instances.ContainsKey(id) && zdo.GetOwner() != ZNet.GetUID())
            {
                CreateObject(zdo);
            }
        }
        foreach (KeyValuePair<ZDOID, GameObject> pair in new List<KeyValuePair<ZDOID, GameObject>>(m_instances))
        {
            if (!live.Contains(pair.Key)) Destroy(pair.Value);
        }
    }
}

public class ZNetPeer
{
    public long m_uid;
    public string m_playerName;
    public ZDOID m_characterID;
}

public class ZNet
{
    public static ZNet instance;

    private static long s_uid;
    // Raised on the server when a player's game connects.
    internal static event Action<ZNetPeer> s_peerConnected;

    private readonly bool m_server;
    private readonly bool m_dedicated;
    private readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();

    internal ZNet(bool server, bool dedicated, long serverUid)
    {
        m_server = server;
        m_dedicated = dedicated;
        if (!server) m_peers.Add(new ZNetPeer { m_uid = serverUid, m_playerName = "" });
    }

    internal static void SetUID(long uid) => s_uid = uid;

    public static long GetUID() => s_uid;

    public bool IsServer() => m_server;

    public bool IsDedicated() => m_dedicated;

    public ZNetPeer GetServerPeer() => m_server ? null : m_peers[0];

    public List<ZNetPeer> GetPeers() => new List<ZNetPeer>(m_peers);

    public ZNetPeer GetPeer(long uid) => m_peers.Find(peer => peer.m_uid == uid);

    internal void AddPeer(ZNetPeer peer)
    {
        m_peers.Add(peer);
        s_peerConnected?.Invoke(peer);
    }

    internal void RemovePeer(long uid) => m_peers.RemoveAll(peer => peer.m_uid == uid);
}

public class ZPackage
{
    private readonly MemoryStream m_stream;
    private readonly BinaryWriter m_writer;
    private readonly BinaryReader m_reader;

    public ZPackage() : this(new byte[0]) { }

    public ZPackage(byte[] data)
    {
        m_stream = new MemoryStream();
        m_stream.Write(data, 0, data.Length);
        m_stream.Position = 0;
        m_writer = new BinaryWriter(m_stream);
        m_reader = new BinaryReader(m_stream);
    }

    public void Write(byte value) => m_writer.Write(value);
    public void Write(bool value) => m_writer.Write(value);
    public void Write(int value) => m_writer.Write(value);
    public void Write(long value) => m_writer.Write(value);
    public void Write(float value) => m_writer.Write(value);
    public void Write(string value) => m_writer.Write(value);

    public void Write(byte[] value)
    {
        m_writer.Write(value.Length);
        m_writer.Write(value);
    }

    public byte ReadByte() => m_reader.ReadByte();
    public bool ReadBool() => m_reader.ReadBoolean();
    public int ReadInt() => m_reader.ReadInt32();
    public long ReadLong() => m_reader.ReadInt64();
    public float ReadSingle() => m_reader.ReadSingle();
    public string ReadString() => m_reader.ReadString();
    public byte[] ReadByteArray() => m_reader.ReadBytes(m_reader.ReadInt32());

    public byte[] GetArray() => m_stream.ToArray();
}

// Routed calls to another game (or this one), by method name; the host carries them on the next frame.
public class ZRoutedRpc
{
    public static ZRoutedRpc instance;

    private static readonly Dictionary<string, Action<long, ZPackage>> s_handlers = new Dictionary<string, Action<long, ZPackage>>();
    // Hands a package to the host: target uid, method, bytes.
    internal static Action<long, string, byte[]> s_send;

    internal static void Register(string method, Action<long, ZPackage> handler) => s_handlers[method] = handler;

    public void InvokeRoutedRPC(long target, string method, ZPackage package) => s_send(target, method, package.GetArray());

    internal static void Deliver(long sender, string method, byte[] data)
    {
        if (instance != null && s_handlers.TryGetValue(method, out Action<long, ZPackage> handler))
        {
            handler(sender, new ZPackage(data));
        }
    }
}
