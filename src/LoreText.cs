namespace CrewExpendable;

using System.Collections.Generic;
using System.Linq;

/// <summary>
/// What the notes, the letters, and the warnings say, picked so that they fit the day: this
/// moon, its scrap and its monsters.
/// </summary>
internal class LoreText
{
    /// <summary>
    /// A line can be about something - this moon, this kind of scrap, this kind of monster, this
    /// kind of bodies. It only turns up where everything it asks for is there.
    /// </summary>
    public class Note
    {
        public string Id;
        public string Basis;
        public int Rarity = 1;                   // 1 is common; higher is rarer
        public string Text;

        // what it's about - a line with one of these asks for things that are here
        public string Moon;                      // this moon only
        public string Scrap;                     // a kind of scrap, e.g. "clipboard"
        public string Monster;                   // a kind of monster, e.g. "Flowerman"
        /// <summary>
        /// Fits checks only the value "fresh"; any other value asks for nothing.
        /// </summary>
        public string Body;                      // "fresh" - only where the bodies are fresh
    }

    /// <summary>A note by its key, or nothing when the key is 0 or no note has it.</summary>
    public Note ByKey(int key)
    {
        if (key == 0) return null;
        return Notes.FirstOrDefault(note => Key(note.Id) == key);
    }

    /// <summary>
    /// A line that fits this place, weighted by rarity, with lines about something specific
    /// twice as likely. 'used' holds what's handed out so far, so no two bodies say the same
    /// until every fitting line has been used; then they start over.
    /// </summary>
    public Note PickNote(System.Random rng, Place p,
                         System.Func<string, bool> basis, HashSet<string> used)
    {
        var fits = this.Notes.Where(n => basis(n.Basis) && Fits(n, p)).ToList();
        var left = fits.Where(n => !used.Contains(n.Id)).ToList();

        // Weight 6 for rarity 1 or below, 3 for rarity 2, 1 for anything rarer, doubled when the
        // line names a moon, scrap or monster. A Body ask alone does not double it. A rarity-2
        // moon line weighs 6, the same as a plain common line.
        int Weight(Note n) => (n.Rarity <= 1 ? 6 : n.Rarity == 2 ? 3 : 1) * (n.Moon != null || n.Scrap != null || n.Monster != null ? 2 : 1);

        // Only this place's fitting ids are cleared from 'used', so ids handed out for other
        // places stay marked.
        if (left.Count == 0) foreach (var n in fits) used.Remove(n.Id);
        if (left.Count == 0) left = fits;
        // A roll in 0..sum-1, walked down by each weight until it goes below zero. With weights 6
        // and 2, rolls 0-5 pick the first and 6-7 the second. When nothing fits the loop never
        // runs and the result is null.
        int total = left.Count == 0 ? 0 : rng.Next(left.Sum(Weight));
        foreach (var n in left) { if ((total -= Weight(n)) < 0) { used.Add(n.Id); return n; } }
        return null;
    }

    /// <summary>
    /// A note's id as a key that fits in 31 bits. 0 is no note, so it never comes out that way.
    /// ByKey reads it back.
    /// </summary>
    public static int Key(string id)
    {
        uint h = 2166136261u;                    // FNV-1a, the same answer on every machine and in every build
        foreach (char c in id) { h = (h ^ c) * 16777619u; }
        // The sign bit is masked off and the low bit forced on, so every key is a positive odd
        // number and never 0. Two ids can still share a key, and ByKey then returns the first in
        // Notes.
        return unchecked((int)h & int.MaxValue) | 1;
    }

    /// <summary>Says where a place is from the main entrance, to the nearest five metres.</summary>
    internal static int Nearest5(float v) => (int)System.Math.Round(System.Math.Abs(v) / 5f) * 5;
    public static string Where(float ahead, float right, float up)
    {
        var parts = new List<string>();
        if (Nearest5(ahead) > 0) parts.Add($"{Nearest5(ahead)} m {(ahead > 0 ? "ahead" : "back behind you")}");
        if (Nearest5(right) > 0) parts.Add($"{Nearest5(right)} m to the {(right > 0 ? "right" : "left")}");
        if (System.Math.Abs(up) >= 2.5f) parts.Add($"{Nearest5(up)} m {(up > 0 ? "up" : "down")}");
        if (parts.Count == 0) return "it's right by the main entrance";
        return "coming in the main entrance, about " + string.Join(", ", parts);
    }

    /// <summary>A letter's words, for one basis.</summary>
    public class Letter
    {
        public string Basis;
        public string Text;
    }

    /// <summary>
    /// Two kinds: plain letters, which fit anywhere, and lore letters, which are about a basis.
    /// </summary>
    public class LetterSet
    {
        public List<string> Plain = new();
        public List<Letter> Lore = new();
    }

    /// <summary>
    /// What the day has that a line may ask for: this moon, whether the bodies are fresh, and
    /// the scrap and monsters here.
    /// </summary>
    public class Place
    {
        public string Moon;
        public bool Fresh;
        public HashSet<string> Scrap = new();
        public HashSet<string> Monsters = new();
    }

    public List<Note> Notes = new();
    public LetterSet Letters = new();
    public List<string> Relations = new();
    public List<string> ScrapHints = new();
    public Dictionary<string, List<string>> Warnings = new();
    public List<string> AnyWarning = new();

    /// <summary>A line fits when everything it asks for is there - no asks, it fits any day.</summary>
    public static bool Fits(Note n, Place p) =>
        (n.Moon == null || n.Moon == p.Moon)
        && (n.Scrap == null || p.Scrap.Contains(n.Scrap))
        && (n.Monster == null || p.Monsters.Contains(n.Monster))
        && (n.Body != "fresh" || p.Fresh);

    /// <summary>
    /// Up to 'count' letters, each signed by a relation. Each one is a lore letter with the
    /// chance 'loreChance', if any lore letter fits 'basis', else a plain one. Both pools are
    /// shuffled first and only repeat once they run out.
    /// </summary>
    public List<string> PickLetters(System.Random rng,
        int count, double loreChance, System.Func<string, bool> basis)
    {
        var plain = Shuffle(rng, Letters.Plain);
        var lore = Shuffle(rng, this.Letters.Lore.Where(l => basis(l.Basis)).Select(l => l.Text));
        var letters = new List<string>();
        int i = 0, b = 0;
        for (int n = 0; n < count; n++)
        {
            bool pickLore = rng.NextDouble() < loreChance && lore.Count > 0;
            // With no lore chosen and no plain letters there is nothing to give, so fewer than
            // 'count' may come back.
            if (!pickLore && plain.Count == 0) break;
            // The counters run past the pool size and wrap, so a pool repeats in its shuffled
            // order only after every entry has been used.
            string text = pickLore ? lore[b++ % lore.Count] : plain[i++ % plain.Count];
            letters.Add(text + "\n\n- Their " + Any(rng, this.Relations));
        }
        return letters;
    }

    /// <summary>A warning about a monster - its own lines if it has any, else a general one with its name.</summary>
    public string Warning(System.Random rng, string enemyName) =>
        this.Warnings.TryGetValue(enemyName, out var lines) && lines.Count > 0
            ? Any(rng, lines)
            : string.Format(Any(rng, this.AnyWarning), enemyName);

    /// <summary>A hint about a piece of scrap and where it is.</summary>
    public string ScrapHint(System.Random rng, string item, string where) =>
        string.Format(Any(rng, this.ScrapHints), item, where);

    /// <summary>
    /// The list must hold at least one item: rng.Next(0) gives 0 and indexing an empty list throws.
    /// </summary>
    private static T Any<T>(System.Random rng, List<T> list) => list[rng.Next(list.Count)];

    /// <summary>
    /// Sorted on a random key per item. OrderBy is stable, so equal keys keep their input order.
    /// </summary>
    private static List<string> Shuffle(System.Random rng, IEnumerable<string> list) =>
        list.Select(t => (t, n: rng.Next())).OrderBy(x => x.n).Select(x => x.t).ToList();
}
