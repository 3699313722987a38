// The example host's start: reads typed lines from the terminal or a piped file, one world per run.
using System;
using System.Linq;

namespace ExampleHost;

public static class Program
{
    public static int Main(string[] args)
    {
        if (args.Length < 1)
        {
            Console.Error.WriteLine("Usage: ExampleHost <world folder> [--pvprt]");
            return 2;
        }
        using var world = args.Contains("--pvprt") ? new World(args[0], Console.WriteLine, "PvPRespawnTimer") : new World(args[0], Console.WriteLine);
        string line;
        while ((line = Console.ReadLine()) != null)
        {
            world.Run(line);
        }
        return 0;
    }
}
