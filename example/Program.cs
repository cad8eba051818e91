using System;
using System.Collections.Generic;
using System.Linq;

namespace Example;

/// <summary>
/// dotnet run --project example -- [--dir DIR] [--mods A,B] [--seed N] [other arguments], then one
/// command a line on standard input.
/// </summary>
public static class Program
{
    public static int Main(string[] args)
    {
        string dir = "game", mods = "";
        int seed = 1;
        for (int i = 0; i + 1 < args.Length; i++)
        {
            if (args[i] == "--dir") dir = args[++i];
            else if (args[i] == "--mods") mods = args[++i];
            else if (args[i] == "--seed") seed = int.Parse(args[++i]);
        }
        var session = new Session(dir, mods.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries), seed);
        Console.Write(session.Output());
        if (session.SelfTest) { session.RunToQuit(); Console.Write(session.Output()); return 0; }
        string line;
        while (!session.Quit && (line = Console.ReadLine()) != null)
        {
            if (line.Trim() == "") continue;
            Console.WriteLine("> " + line.Trim());
            Console.Write(session.Do(line.Trim()));
        }
        return 0;
    }
}
