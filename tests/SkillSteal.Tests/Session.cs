using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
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

    public string File(string game, string path) => System.IO.File.ReadAllText(Path.Combine(Folder, game, "BepInEx", path));

    public void Dispose()
    {
        _world.Dispose();
        Directory.Delete(Folder, true);
    }
}
