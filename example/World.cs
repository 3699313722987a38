// The example host: a small world of games in one process. Each game (the server and each player)
// lives in its own AssemblyLoadContext with its own copy of the stubs and of SkillSteal.dll, and
// is reached only through framework types. The host carries RPC packages between the games, shares
// the world's object data, and steps every game frame by frame on one game clock.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Reflection.Metadata;
using System.Reflection.PortableExecutable;
using System.Runtime.Loader;

namespace ExampleHost;

public sealed class World : IDisposable
{
    public const double FrameSeconds = 0.1;
    private const float DefaultDamage = 10f;

    private readonly string _folder;
    // Plugin assemblies loaded into every game before SkillSteal.dll, such as PvPRespawnTimer.
    private readonly string[] _plugins;
    private readonly Action<string> _output;
    // The world's object data (ZDO values and owners), shared by every game.
    private readonly Dictionary<long, Dictionary<int, object>> _objects = new Dictionary<long, Dictionary<int, object>>();
    private readonly Dictionary<string, GameHandle> _games = new Dictionary<string, GameHandle>(StringComparer.OrdinalIgnoreCase);
    // Creatures and pieces by name: the game that owns each, and its ZDO id.
    private readonly Dictionary<string, (GameHandle Owner, long Id)> _things = new Dictionary<string, (GameHandle, long)>(StringComparer.OrdinalIgnoreCase);
    private List<(long Sender, long Target, string Method, byte[] Data)> _inFlight = new List<(long, long, string, byte[])>();
    private GameHandle _server;
    private double _time;
    private long _lastUid;

    public World(string folder, Action<string> output, params string[] plugins)
    {
        _folder = Path.GetFullPath(folder);
        _plugins = plugins;
        _output = output;
    }

    /// <summary>Runs one typed line, then the frames until nothing is in flight.</summary>
    public void Run(string line)
    {
        _output("> " + line);
        string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0 || words[0].StartsWith("#")) return;
        try
        {
            Do(words);
        }
        catch (Exception ex)
        {
            _output("! " + ex.Message);
        }
        Step();
        for (int i = 0; i < 100 && _inFlight.Count > 0; i++) Step();
    }

    public void Dispose()
    {
        foreach (GameHandle game in _games.Values)
        {
            if (game.InWorld) game.Call("leave", new object[0]);
            game.Call("quit", new object[0]);
        }
        _games.Clear();
    }

    private void Do(string[] words)
    {
        switch (words[0].ToLowerInvariant())
        {
            case "server" when words.Length == 1: Enter(Process("server", true), true); return;
            case "host" when words.Length == 2: Enter(Process(words[1], false), true); return;
            case "join" when words.Length == 2: Enter(Process(words[1], false), false); return;
            case "wait" when words.Length == 2:
                for (double s = 0; s < double.Parse(words[1], CultureInfo.InvariantCulture) - 1e-6; s += FrameSeconds) Step();
                return;
        }
        if (_things.TryGetValue(words[0], out var thing))
        {
            DoThing(thing.Owner, thing.Id, words);
            return;
        }
        GameHandle game = Game(words[0]);
        string verb = words.Length > 1 ? words[1].ToLowerInvariant() : "";
        if (!game.InWorld && verb != "set") throw new InvalidOperationException(game.Name + " is not in the world");
        switch (verb)
        {
            case "leave": Leave(game); return;
            case "set":
                _output(game.Call("set", new object[] { words[2], words[3] }) as string ?? "! no setting " + words[2]);
                return;
            case "hit": game.Call("hit", new object[] { Player(words[2]).CharacterId, Kind(words), Amount(words, 3) }); return;
            case "fall": game.Call("fall", new object[] { Amount(words, 2) }); return;
            case "tame":
            case "summon": _things[words[2]] = (game, (long)game.Call(verb, new object[] { words[2] })); return;
            case "build": _things[words[3]] = (game, (long)game.Call("build", new object[] { Prefab(words[2]), words[3] })); return;
            case "skillcap": game.Call("skillcap", new object[] { float.Parse(words[2], CultureInfo.InvariantCulture) }); return;
            default: game.Call("console", new object[] { string.Join(" ", words, 1, words.Length - 1) }); return;
        }
    }

    private void DoThing(GameHandle owner, long id, string[] words)
    {
        if (!owner.InWorld) throw new InvalidOperationException(words[0] + "'s game has left the world");
        switch (words[1].ToLowerInvariant())
        {
            case "follow": owner.Call("follow", new object[] { id, Player(words[2]).Name }); return;
            case "attack": owner.Call("attack", new object[] { id, Player(words[2]).CharacterId, Amount(words, 3) }); return;
            case "hit": owner.Call("trigger", new object[] { id, Player(words[2]).CharacterId, Amount(words, 3) }); return;
            default: throw new ArgumentException($"{words[0]} can follow, attack or hit");
        }
    }

    // A game process keeps running after it leaves the world, and can enter again.
    private GameHandle Process(string name, bool dedicated) => _games.TryGetValue(name, out GameHandle game) ? game : Boot(name, dedicated);

    private GameHandle Boot(string name, bool dedicated)
    {
        var context = new GameContext(Path.Combine(_folder, name), _plugins);
        long uid = ++_lastUid;
        var plugins = new List<Assembly>();
        foreach (string plugin in _plugins) plugins.Add(context.Load(plugin));
        plugins.Add(context.Load("SkillSteal"));
        Action<string> log = text => _output($"{name,-6} | {text}");
        Action<long, string, byte[]> send = (target, method, data) => _inFlight.Add((uid, target, method, data));
        var call = (Func<string, object[], object>)context.Load("Stubs").GetType("GameProcess").GetMethod("Boot").Invoke(null,
            new object[] { Path.Combine(_folder, name), dedicated, name, uid, 1000 + uid, log, send, plugins.ToArray() });
        var game = new GameHandle { Name = name, Uid = uid, Call = call };
        _games[name] = game;
        return game;
    }

    private void Enter(GameHandle game, bool server)
    {
        if (game.InWorld) throw new InvalidOperationException(game.Name + " is already in the world");
        if (server == (_server != null)) throw new InvalidOperationException(server ? "a server is running" : "start a server first: server, or host <name>");
        if (server) _server = game;
        game.CharacterId = (long)game.Call("enter", new object[] { server, _server.Uid, _objects, 100f * game.Uid });
        game.InWorld = true;
        if (!server) _server.Call("peer", new object[] { game.Uid, game.Name, game.CharacterId, true });
    }

    // When the server leaves, the world ends for every player.
    private void Leave(GameHandle game)
    {
        if (game == _server)
        {
            foreach (GameHandle other in _games.Values)
            {
                if (other != game && other.InWorld) Leave(other);
            }
            _server = null;
        }
        else
        {
            _server.Call("peer", new object[] { game.Uid, game.Name, 0L, false });
        }
        game.Call("leave", new object[0]);
        game.InWorld = false;
    }

    // One frame: every game updates, then the packages sent during the last frame arrive.
    private void Step()
    {
        _time += FrameSeconds;
        var arriving = _inFlight;
        _inFlight = new List<(long, long, string, byte[])>();
        foreach (GameHandle game in _games.Values) game.Call("frame", new object[] { (float)_time });
        foreach (var package in arriving)
        {
            foreach (GameHandle game in _games.Values)
            {
                if (game.Uid == package.Target && game.InWorld) game.Call("receive", new object[] { package.Sender, package.Method, package.Data });
            }
        }
    }

    private GameHandle Game(string name) =>
        _games.TryGetValue(name, out GameHandle game) ? game : throw new ArgumentException("no game or thing named " + name);

    private GameHandle Player(string name)
    {
        GameHandle game = Game(name);
        return game.InWorld && game.CharacterId != 0 ? game : throw new ArgumentException(name + " is not a player in the world");
    }

    private static string Prefab(string kind) => kind.ToLowerInvariant() switch
    {
        "trap" => "Trap",
        "turret" => "Turret",
        _ => throw new ArgumentException("a player can build a trap or a turret, not " + kind),
    };

    // "fire", "spirit" or "poison" after the victim's name; a plain hit otherwise.
    private static string Kind(string[] words) => words.Length > 3 && !float.TryParse(words[3], out _) ? words[3].ToLowerInvariant() : "";

    // The first number from that word on, or the default damage.
    private static float Amount(string[] words, int from)
    {
        for (int i = from; i < words.Length; i++)
        {
            if (float.TryParse(words[i], NumberStyles.Float, CultureInfo.InvariantCulture, out float amount)) return amount;
        }
        return DefaultDamage;
    }

    private sealed class GameHandle
    {
        public string Name;
        public long Uid;
        public long CharacterId;
        public bool InWorld;
        public Func<string, object[], object> Call;
    }

    // A game's own copy of the stubs and the plugins; Harmony and the framework stay shared.
    private sealed class GameContext : AssemblyLoadContext
    {
        private readonly string[] _plugins;

        public GameContext(string name, string[] plugins) : base(name) => _plugins = plugins;

        public Assembly Load(string name) => LoadFromAssemblyName(new AssemblyName(name));

        protected override Assembly Load(AssemblyName name) =>
            name.Name is "Stubs" or "SkillSteal" || Array.IndexOf(_plugins, name.Name) >= 0
                ? LoadOwnCopy(Path.Combine(AppContext.BaseDirectory, name.Name + ".dll"))
                : null;

        // Harmony finds a patch method by its module's id (UnpatchAll does), so each game's copy gets
        // an id of its own, as the copy in a separate game process would be found alone.
        private Assembly LoadOwnCopy(string path)
        {
            byte[] image = File.ReadAllBytes(path);
            using (var pe = new PEReader(new MemoryStream(image)))
            {
                MetadataReader metadata = pe.GetMetadataReader();
                byte[] mvid = metadata.GetGuid(metadata.GetModuleDefinition().Mvid).ToByteArray();
                Guid.NewGuid().ToByteArray().CopyTo(image, image.AsSpan().IndexOf(mvid));
            }
            return LoadFromStream(new MemoryStream(image));
        }
    }
}
