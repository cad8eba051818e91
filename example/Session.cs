using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Example;

/// <summary>
/// The host's game, and the second player's once one joins, each a World of its own; the session
/// carries the network bytes between them and steps them frame by frame in turn.
/// </summary>
public class Session
{
    public const float Frame = 0.02f;
    readonly World host;
    public bool Quit { get; private set; }
    public bool SelfTest => Environment.GetCommandLineArgs().Contains("--ce-selftest");

    public Session(string dir, string[] mods, int seed)
    {
        host = new World(Path.GetFullPath(dir), mods, seed, SelfTest);
    }

    /// <summary>What the host's game printed since it was last asked.</summary>
    public string Output() => host.Output();

    /// <summary>One command; what it printed comes back.</summary>
    public string Do(string command)
    {
        if (command == "quit") { Quit = true; return ""; }
        host.Do(command);
        return host.Output();
    }

    /// <summary>Steps the game until it quits by itself.</summary>
    public void RunToQuit()
    {
        while (!host.Quitting) host.Step(Frame);
        Quit = true;
    }
}
