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
    readonly string dir;
    readonly string[] mods;
    readonly int seed;
    World client;
    public bool Quit { get; private set; }
    public bool SelfTest => Environment.GetCommandLineArgs().Contains("--ce-selftest");

    public Session(string dir, string[] mods, int seed)
    {
        this.dir = Path.GetFullPath(dir);
        this.mods = mods;
        this.seed = seed;
        host = new World(this.dir, mods, seed, SelfTest);
    }

    /// <summary>What the games printed since they were last asked; the second player's lines marked.</summary>
    public string Output() => host.Output() + (client == null ? "" : string.Concat(client.Output().TrimEnd('\n').Split('\n').Where(l => l != "").Select(l => "[player 2] " + l + "\n")));

    /// <summary>One command; what it printed comes back.</summary>
    public string Do(string command)
    {
        if (command == "quit") { Quit = true; return ""; }
        if (command == "join") Join();
        else if (command.StartsWith("client ")) { if (client == null) return "Nobody has joined.\n"; client.Do(command[7..]); }
        else host.Do(command);
        return Output();
    }

    /// <summary>A second player's game starts, joins the host's and is brought where the host is.</summary>
    void Join()
    {
        if (client != null) return;
        client = new World(Path.Combine(dir, "player2"), mods, seed, false, 1);
        host.Tick = client.Tick = Step;
        host.Connect(1);
        for (int i = 0; i < 150; i++) Step();
    }

    /// <summary>One frame of both games, with what each sent carried to the other.</summary>
    void Step()
    {
        host.Step(Frame);
        foreach (var (to, kind, bytes) in host.Take()) client?.Receive(0, kind, bytes);
        if (client == null) return;
        client.Step(Frame);
        foreach (var (to, kind, bytes) in client.Take()) if (to == 0) host.Receive(1, kind, bytes);
    }

    /// <summary>Steps the game until it quits by itself.</summary>
    public void RunToQuit()
    {
        while (!host.Quitting) host.Step(Frame);
        Quit = true;
    }
}
