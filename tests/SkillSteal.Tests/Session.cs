using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using ExampleHost;

namespace SkillSteal.Tests;

// Typed lines through the example host, as its start command runs them, with the output kept.
public sealed class Session : IDisposable
{
    private readonly string[] _plugins;
    private World _world;

    public Session(params string[] plugins)
    {
        _plugins = plugins;
        _world = new World(Folder, Output.Add, plugins);
    }

    public string Folder { get; } = Path.Combine(Path.GetTempPath(), "sksteal-" + Guid.NewGuid().ToString("N"));
    public List<string> Output { get; } = new List<string>();

    // The output of these lines alone.
    public string Run(params string[] lines)
    {
        int from = Output.Count;
        foreach (string line in lines) _world.Run(line);
        return string.Join("\n", Output.Skip(from));
    }

    // Ends the host's run and starts a new one on the same world folder.
    public void Restart()
    {
        _world.Dispose();
        _world = new World(Folder, Output.Add, _plugins);
    }

    // A package that arrives in that game as if the game with uid `sender` had sent it (uids count from 1 in start order).
    public string Deliver(string game, long sender, string method, byte[] payload)
    {
        var games = (System.Collections.IDictionary)typeof(World).GetField("_games", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(_world);
        object handle = games[game];
        var call = (Func<string, object[], object>)handle.GetType().GetField("Call").GetValue(handle);
        var package = new byte[4 + payload.Length];
        BitConverter.GetBytes(payload.Length).CopyTo(package, 0);
        payload.CopyTo(package, 4);
        int from = Output.Count;
        call("receive", new object[] { sender, method, package });
        _world.Run("wait 0"); // the frames until nothing is in flight
        return string.Join("\n", Output.Skip(from));
    }

    public string File(string game, string path) => System.IO.File.ReadAllText(Path.Combine(Folder, game, "BepInEx", path));

    public void Dispose()
    {
        _world.Dispose();
        Directory.Delete(Folder, true);
    }
}
