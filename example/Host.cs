/*
 * Runs one player's game. The constructor points logging, save paths and the scene registry at the
 * given directory, starts the plugins and mods, loads the menu, then hosts or joins. A caller then
 * drives it with Do for each typed line, Step or Wait for frames, and Take, Receive and Connect to
 * pass network messages between two such games. Log lines, HUD messages and on-screen texts all go
 * into one writer that Output drains, and the other part of Host adds the player's commands behind
 * Do's built-in ones.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using CrewExpendable;
using GameNetcodeStuff;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Example;

/// <summary>
/// One player's game, inside its World: starts the game with the plugins, then does what each typed
/// command says the way the game would, and keeps what came on the console, the HUD and the screen.
/// </summary>
public partial class Host
{
    /// <summary>
    /// Collects everything this game reports, Unity's debug output included.
    /// </summary>
    readonly StringWriter screen = new();
    /// <summary>
    /// Text last seen on each on-screen TMP_Text, so Step reports only what is new, changed or
    /// closed.
    /// </summary>
    readonly Dictionary<TMP_Text, string> showing = new();
    /// <summary>
    /// How many HUD messages were already written, as an index into HUDManager.Shown.
    /// </summary>
    int hudSeen;

    public bool Quitting => Application.isQuitting;
    static StartOfRound Sor => StartOfRound.Instance;
    static RoundManager Rm => RoundManager.Instance;
    static PlayerControllerB Me => Sor.localPlayerController;

    /// <summary>One frame of the whole session, when there is one; else this game steps alone.</summary>
    public Action Tick;

    public Host(string dir, string[] mods, int seed, bool selfTest, ulong client)
    {
        // Redirected first so anything logged during start-up lands on screen.
        Debug.Output = screen;
        Directory.CreateDirectory(dir);
        // Root and persistent data both point at dir, so a later Host on the same dir finds the
        // save there.
        Paths.GameRootPath = dir;
        Application.persistentDataPath = dir;
        Content.Register(seed);
        // The two library plugins start first, then the named mods; an unknown mod name throws
        // when this sequence is read.
        Chainloader.Start(new[] { typeof(LethalLib.Plugin), typeof(CrewExpendable.Plugin) }.Concat(Mods(mods)));
        if (selfTest) { SceneManager.LoadScene("InitScene"); return; }
        SceneManager.LoadScene("MainMenu");
        // A non-zero client id joins as that client and runs one frame; id 0 hosts instead.
        if (client != 0) { GameNetworkManager.Instance.StartClient(client); Step(Session.Frame); return; }
        GameNetworkManager.Instance.StartHost();
        Wait(0.1f);
        int kept = UnityEngine.Object.FindObjectsOfType<GrabbableObject>().Count(g => g.isInShipRoom);
        if (kept > 0) screen.WriteLine($"The ship holds {kept} items from the save.");
    }

    public string Output()
    {
        var s = screen.ToString();
        // Clearing after reading makes each call return only what came since the last one.
        screen.GetStringBuilder().Clear();
        return s;
    }

    /// <summary>One frame, then whatever came on the HUD or the screen.</summary>
    public void Step(float dt)
    {
        Frames.Step(dt);
        var hud = HUDManager.Instance;
        // Messages past hudSeen are written once, with newlines shown as slashes.
        if (hud != null) for (; hudSeen < hud.Shown.Count; hudSeen++) screen.WriteLine("[HUD] " + hud.Shown[hudSeen].Replace("\n", " / "));
        var now = UnityEngine.Object.FindObjectsOfType<TMP_Text>().Where(t => t.GetComponentInParent<Canvas>() != null && t.text != "").ToList();
        foreach (var t in now.Where(t => !showing.TryGetValue(t, out var was) || was != t.text))
            screen.WriteLine("[screen] " + t.text.Replace("\n", "\n         "));
        // ToList fixes the closed texts before showing is cleared and refilled with what is on
        // screen now.
        foreach (var t in showing.Keys.Where(t => !now.Contains(t)).ToList()) screen.WriteLine("[screen closed]");
        showing.Clear();
        foreach (var t in now) showing[t] = t.text;
    }

    void Wait(float seconds)
    {
        // Frames of Session.Frame until the time reaches seconds; the tolerance stops an extra
        // frame when float rounding leaves the sum just short. With a 0.1 s frame, Wait(0.5) runs
        // five frames and Wait(0) none. With Tick set, each frame steps the whole session.
        for (float t = 0; t < seconds - 1e-4f; t += Session.Frame)
            if (Tick != null) Tick(); else Step(Session.Frame);
    }

    /// <summary>The bytes this game has for the other's, taken.</summary>
    public List<(ulong, string, byte[])> Take()
    {
        var nm = NetworkManager.Singleton;
        // Copied before clearing, so each message is handed over exactly once.
        var out_ = nm.Outbox.ToList();
        nm.Outbox.Clear();
        return out_;
    }

    public void Receive(ulong from, string kind, byte[] bytes) => NetworkManager.Singleton.Receive(from, kind, bytes);

    /// <summary>A second player's game joins this one.</summary>
    public void Connect(ulong client) => NetworkManager.Singleton.Connect(client);

    public void Do(string line)
    {
        // An empty line leaves no words, so words[0] throws IndexOutOfRangeException, which the
        // catch reports.
        var words = line.Split(' ', 2, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        string arg = words.Length > 1 ? words[1] : "";
        try
        {
            switch (words[0])
            {
                case "land": Land(arg); break;
                case "look": Look(); break;
                // Invariant culture parses wait 0.5 the same in any locale.
                case "wait": Wait(float.Parse(arg, System.Globalization.CultureInfo.InvariantCulture)); break;
                default: Extra(words[0], arg); break;
            }
        }
        catch (Exception e) when (e is FormatException or IndexOutOfRangeException or ArgumentException or InvalidOperationException)
        {
            // Only these input errors become Can't do that; any other exception reaches the
            // caller.
            screen.WriteLine($"Can't do that: {e.Message}");
        }
    }

    partial void Commands(string command, string arg, ref bool done);

    void Extra(string command, string arg)
    {
        // If no Commands body is defined, the call is dropped and done stays false, so every extra
        // word is unknown.
        bool done = false;
        Commands(command, arg, ref done);
        if (!done) screen.WriteLine($"Unknown command: {command}");
    }

    // A mod by name, or by name@version.
    static IEnumerable<Type> Mods(string[] names) => names.Select(n => typeof(MoreCompany.MainClass).Assembly.GetTypes()
        .Where(t => t.GetCustomAttributes(typeof(BepInPlugin), false).FirstOrDefault() is BepInPlugin p && t.Namespace == n.Split('@')[0]
            && (!n.Contains('@') || p.Version.ToString() == n.Split('@')[1]))
        .OrderBy(t => ((BepInPlugin)t.GetCustomAttributes(typeof(BepInPlugin), false)[0]).Version).FirstOrDefault()
        ?? throw new ArgumentException("no such mod: " + n));

    void Land(string moon)
    {
        // Planet number or scene name first, so land 85 finds 85 Rend at index 1; failing that,
        // any case-insensitive part of the name, so land ren finds it too.
        int id = Array.FindIndex(Sor.levels, l => l.PlanetName.Split(' ')[0] == moon || l.sceneName == moon);
        if (id < 0) id = Array.FindIndex(Sor.levels, l => l.PlanetName.Contains(moon, StringComparison.OrdinalIgnoreCase));
        if (id < 0) { screen.WriteLine($"No moon called {moon}: {string.Join(", ", Sor.levels.Select(l => l.PlanetName))}"); return; }
        if (!Sor.inShipPhase) { screen.WriteLine("The ship has landed already; leave first."); return; }
        Sor.ChangeLevelServerRpc(id, UnityEngine.Object.FindObjectOfType<Terminal>().groupCredits);
        screen.WriteLine($"Routing to {Sor.levels[id].PlanetName}, landing with seed {Sor.overrideSeedNumber}");
        Sor.StartGameServerRpc();
        // Ten seconds of frames let the landing finish before rooms and scrap are reported.
        Wait(10);
        screen.WriteLine($"Landed on {Sor.currentLevel.PlanetName}: {Rm.insideAINodes.Length} rooms inside, scrap total ${Rm.totalScrapValueInLevel}");
    }

    static string At(Vector3 p) => $"({p.x:0.00}, {p.y:0.00}, {p.z:0.00})";

    // How far the pose's parts spread: across, up and along.
    static string Size(float[] pose)
    {
        // Seven floats per part, the first three read as its position; under seven there is no
        // part to measure.
        if (pose == null || pose.Length < 7) return "none";
        // Integer division drops trailing floats, so 15 floats give two parts.
        var parts = Enumerable.Range(0, pose.Length / 7).Select(i => new Vector3(pose[i * 7], pose[i * 7 + 1], pose[i * 7 + 2])).ToList();
        var lo = parts.Aggregate(Vector3.Min);
        var hi = parts.Aggregate(Vector3.Max);
        return $"{pose.Length / 7} parts over {hi.x - lo.x:0.0} x {hi.y - lo.y:0.0} x {hi.z - lo.z:0.0} m";
    }

    void Look()
    {
        screen.WriteLine($"On {(Sor.inShipPhase ? "the ship, in orbit over " : "")}{Sor.currentLevel.PlanetName}, day {Sor.gameStats.daysSpent}; you are at {At(Me.transform.position)}{(Me.currentlyHeldObjectServer != null ? $", holding #{Me.currentlyHeldObjectServer.NetworkObjectId}" : "")}");
        // Only spawned items, ordered by network id so the listing is stable.
        var items = UnityEngine.Object.FindObjectsOfType<GrabbableObject>().Where(g => g.IsSpawned).OrderBy(g => g.NetworkObjectId).ToList();
        screen.WriteLine($"{items.Count} items:");
        foreach (var g in items) screen.WriteLine("  " + Describe(g));
        var enemies = Rm.SpawnedEnemies.Where(e => e != null && e.IsSpawned).ToList();
        screen.WriteLine($"{enemies.Count} enemies:");
        foreach (var e in enemies)
        {
            var raised = e.GetComponent<RaisedLook>();
            // RaisedLook without a Look shows as raised with its look left to another mod; missing
            // suit or design prints as a dash.
            var look = raised == null ? "" : raised.Look == null ? ", raised (its look left to Mirage)"
                : $", raised: suit {raised.Look.Suit ?? "-"}, design {raised.Look.Tailor ?? "-"}, cosmetics {Count(raised.Look.Cosmetics)}";
            if (e is MaskedPlayerEnemy m)
                look += $", wearing {m.rendererLOD0?.sharedMaterial?.name} and {m.GetComponentsInChildren<MoreCompany.Cosmetics.CosmeticInstance>().Length} cosmetics"
                    + (m.GetComponent<Mirage.MimicPlayer>() is { } voice ? $", voice {(voice.mimickingPlayer != null ? "of " + voice.mimickingPlayer.playerUsername : "silent")}" : "");
            screen.WriteLine($"  #{e.NetworkObjectId} {e.enemyType.enemyName} at {At(e.transform.position)}{(e.isEnemyDead ? ", dead" : "")}{look}");
        }
        // Only exits on the inside are listed, id 0 as the main entrance.
        var doors = UnityEngine.Object.FindObjectsOfType<EntranceTeleport>().Where(d => !d.isEntranceToBuilding).OrderBy(d => d.entranceId).ToList();
        if (doors.Count > 0) screen.WriteLine("doors: " + string.Join(", ", doors.Select(d => $"{(d.entranceId == 0 ? "main entrance" : "fire exit " + d.entranceId)} {At(d.entrancePoint.position)}")));
        var vents = Rm.allEnemyVents.Where(v => v != null).ToList();
        screen.WriteLine($"{vents.Count} vents: " + string.Join(", ", vents.Select(v => $"{At(v.transform.position)} {(v.occupied ? v.enemyType.enemyName : "free")}")));
    }

    static string Count(List<string> cosmetics) => cosmetics == null || cosmetics.Count == 0 ? "none" : string.Join("+", cosmetics);

    static string Describe(GrabbableObject g)
    {
        // Held is checked before in-ship, so an item held inside the ship reads (held).
        var s = $"#{g.NetworkObjectId} {g.itemProperties.itemName}{(g.itemProperties.isScrap ? $" ${g.scrapValue}" : "")} at {At(g.transform.position)}"
            + (g.isHeld ? " (held)" : g.isInShipRoom ? " (in the ship)" : "");
        // Kind indexes Sor.playerRagdolls and the prefab name is cut down, so PlayerRagdollBurnt
        // Variant reads Burnt and plain PlayerRagdoll reads plain.
        if (g is CrewBody b && b.Look is { } l)
            s += $": kind {Sor.playerRagdolls[l.Kind].name.Replace("PlayerRagdoll", "").Replace(" Variant", "") switch { "" => "plain", var k => k }}, suit {l.Suit ?? "-"}, design {l.Tailor ?? "-"}, flies {l.Flies}, cosmetics {Count(l.Cosmetics)}, pose {Size(l.Pose)}";
        if (g.GetComponent<Remnants.Behaviours.BodySuitBehaviour>() is { } theirs) s += $": Remnants' body, suit {RemnantsMod.LookOf(theirs).Suit}";
        // Charge shows only when the item needs a battery and has one, as a whole percentage.
        if (g.itemProperties.requiresBattery && g.insertedBattery != null) s += $", charge {g.insertedBattery.charge:P0}";
        return s;
    }
}
