/*
 * Drives the example game the way a user would. A Play owns a temp folder, writes config lines
 * into it before opening a Session, keeps the start output, and passes typed commands through. The
 * static helpers parse the text that comes back. Things turns each look line into a Thing whose
 * properties pull fields from the rest of the line; Screen, Doors, Client and Host cut out other
 * parts of the output. Reusing Dir starts a later session on the same config and save files.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Example;

namespace CrewExpendable.Tests;

/// <summary>A game run the way a user runs the example: a folder, settings in its config file, typed commands.</summary>
public class Play
{
    public readonly string Dir;
    public readonly Session Session;
    public readonly string Started;

    public Play(string settings = null, int seed = 7, string mods = "", string dir = null)
    {
        // Without dir each Play gets a fresh folder, so tests never share config or save files.
        Dir = dir ?? Path.Combine(Path.GetTempPath(), "ce-" + Guid.NewGuid().ToString("N"));
        // Settings must be written before the Session is created for it to read them.
        if (settings != null) Settings(Dir, settings);
        // mods is a comma list; an empty string gives no mods.
        Session = new Session(Dir, mods.Split(',', StringSplitOptions.RemoveEmptyEntries), seed);
        // Output is read once right after opening, so Started holds only what the session printed
        // on start.
        Started = Session.Output();
    }

    public static string ConfigPath(string dir, string guid = "solnebex.crewexpendable") => Path.Combine(dir, "BepInEx", "config", guid + ".cfg");

    /// <summary>Lines such as "Bodies.MaxBodies = 0", written into the config file of the mod with this GUID.</summary>
    public static void Settings(string dir, string settings, string guid = "solnebex.crewexpendable")
    {
        var path = ConfigPath(dir, guid);
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        // An existing file is edited rather than replaced, so lines the mod wrote earlier stay.
        var text = File.Exists(path) ? File.ReadAllText(path) : "";
        foreach (var line in settings.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            // The lazy groups split at the first dot and at " = ": "Moons.85 Rend most = 0" gives
            // section Moons, key "85 Rend most" and value "0".
            var m = Regex.Match(line, @"^(.+?)\.(.+?) = (.*)$");
            string section = m.Groups[1].Value, key = m.Groups[2].Value, value = m.Groups[3].Value;
            var old = new Regex($@"(?m)^{Regex.Escape(key)} = .*$");
            int at = text.IndexOf($"[{section}]", StringComparison.Ordinal);
            // The key is replaced only when its first match after the section header comes before
            // the next header. Otherwise a new section block with the key is appended at the end.
            if (at >= 0 && old.Match(text, at) is { Success: true } o && text.IndexOf("\n[", at + 1, StringComparison.Ordinal) is var end && (end < 0 || o.Index < end))
                text = text[..o.Index] + $"{key} = {value}" + text[(o.Index + o.Length)..];
            else text += $"\n[{section}]\n{key} = {value}\n";
        }
        File.WriteAllText(path, text);
    }

    public string Do(string command) => Session.Do(command);

    /// <summary>The second player's lines of some output, without their mark.</summary>
    public static string Client(string output) => string.Join("\n", output.Split('\n').Where(l => l.StartsWith("[player 2] ")).Select(l => l[11..]));

    /// <summary>The host's lines of some output.</summary>
    public static string Host(string output) => string.Join("\n", output.Split('\n').Where(l => !l.StartsWith("[player 2] ")));

    public record Thing(ulong Id, string Name, int Value, float X, float Y, float Z, string Rest)
    {
        public string Kind => Field("kind");
        public string Suit => Field("suit");
        public string Design => Field("design");
        public int Flies => int.Parse(Field("flies"));
        public string Cosmetics => Field("cosmetics");
        /// <summary>
        /// Null for things whose line has no charge field.
        /// </summary>
        public int? Charge => Regex.Match(Rest, @"charge (\d+) ?%") is { Success: true } m ? int.Parse(m.Groups[1].Value) : null;
        /// <summary>
        /// A field is the text after its name up to the next comma; a missing field gives an empty
        /// string.
        /// </summary>
        string Field(string name) => Regex.Match(Rest, name + @" ([^,]+)").Groups[1].Value;
        /// <summary>
        /// Takes the middle of the three sizes after "parts over".
        /// </summary>
        public float Tall => float.Parse(Regex.Match(Rest, @"parts over [\d.]+ x ([\d.]+) x").Groups[1].Value, CultureInfo.InvariantCulture);
        /// <summary>
        /// Both overloads measure on X and Z only, ignoring height.
        /// </summary>
        public float Distance(Thing o) => MathF.Sqrt((X - o.X) * (X - o.X) + (Z - o.Z) * (Z - o.Z));
        public float Distance((float x, float y, float z) p) => MathF.Sqrt((X - p.x) * (X - p.x) + (Z - p.z) * (Z - p.z));
    }

    static float F(string s) => float.Parse(s, CultureInfo.InvariantCulture);

    /// <summary>Every item that `look` lists.</summary>
    public static List<Thing> Things(string look) => Regex.Matches(look,
            @"(?m)^  #(\d+) (.+?)(?: \$(\d+))? at \((-?[\d.]+), (-?[\d.]+), (-?[\d.]+)\)(.*)$")
        .Select(m => new Thing(ulong.Parse(m.Groups[1].Value), m.Groups[2].Value, m.Groups[3].Success ? int.Parse(m.Groups[3].Value) : 0,
            F(m.Groups[4].Value), F(m.Groups[5].Value), F(m.Groups[6].Value), m.Groups[7].Value)).ToList();

    public List<Thing> Look() => Things(Do("look"));
    public Thing Item(ulong id) => Look().Single(t => t.Id == id);
    public List<Thing> Letters() => Look().Where(t => t.Name == "Letter").ToList();

    /// <summary>What came on the screen in this output, each shown text whole.</summary>
    public static List<string> Screen(string output) => Regex.Matches(output, @"(?m)^\[screen\] (.*(?:\n {9}.*)*)")
        .Select(m => m.Groups[1].Value.Replace("\n         ", "\n")).ToList();

    /// <summary>Picks the item up and leaves it in the ship.</summary>
    public void Ship(ulong id) { Do($"grab {id}"); Do("drop ship"); }
    /// <summary>
    /// Only things with a kind field count, which leaves out bodies whose line carries none.
    /// </summary>
    public List<Thing> Bodies() => Look().Where(t => t.Name == "Body" && t.Rest.Contains("kind")).ToList();

    /// <summary>The doors inside, by name: "main entrance", "fire exit 1", ...</summary>
    public static Dictionary<string, (float, float, float)> Doors(string look) => Regex.Matches(look,
            @"(main entrance|fire exit \d) \((-?[\d.]+), (-?[\d.]+), (-?[\d.]+)\)")
        .ToDictionary(m => m.Groups[1].Value, m => (F(m.Groups[2].Value), F(m.Groups[3].Value), F(m.Groups[4].Value)));
}
