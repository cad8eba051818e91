using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using HarmonyLib;
using Newtonsoft.Json;
using UnityEngine;
using Random = System.Random;

namespace CrewExpendable;

/// <summary>
/// Turns item prices into lottery tickets so cheaper gear is drawn more often, with rows kept in
/// one fixed order.
/// </summary>
internal class GearTable
{
    public readonly List<Row> Rows;
    public readonly long Total;
    private const int SeedBits = 27;

    public GearTable(IEnumerable<(string Name, float Price)> items, float scale)
    {
        // Free or nameless items are dropped, and names that normalize alike keep only their first
        // entry. Rows are sorted by name so the same roll lands on the same row on every client.
        Rows = items.Where(i => i.Price > 0 && Norm(i.Name) != "")
            .GroupBy(i => Norm(i.Name)).Select(g => g.First()).OrderBy(i => i.Name, StringComparer.OrdinalIgnoreCase)
            .Select(i => new Row { Name = i.Name, Price = i.Price, Tickets = TicketsFor(i.Price, scale) }).ToList();
        // Total covers every row; a draw limited by `allowed` sums its own subset instead.
        Total = Rows.Sum(r => r.Tickets);
    }

    // The tickets a price buys from a `scale` jar: never fewer than one, never more than a million.
    public static int TicketsFor(float price, float scale) =>
        (int)Math.Max(1, Math.Min(1000000, Math.Floor(scale / price)));

    // A weighted pick from whatever is allowed. null when nothing allowed has tickets.
    public string Draw(Random rng, Func<string, bool> allowed = null)
    {
        var rows = allowed == null ? Rows : Rows.Where(r => allowed(r.Name)).ToList();
        long total = rows.Sum(r => r.Tickets);
        if (total <= 0) return null;
        // Roll is in [0, total). With tickets 3 and 1, rolls 0 to 2 take the first row and roll 3
        // takes the second.
        long roll = (long)(rng.NextDouble() * total);
        foreach (var r in rows) if ((roll -= r.Tickets) < 0) return r.Name;
        return rows[rows.Count - 1].Name;       // floating point: past the end, the last ticket wins
    }

    // 0 for none, else the 1-based row of the odds list the roll landed in. bonus moves the odds from
    // (1 - bonus) times them near to (1 + bonus) times them far.
    public static int Pieces(Random rng, float[] chances, float distance, float bonus)
    {
        // Bonus 0.5 gives 0.5 times the odds at distance 0 and 1.5 times them at distance 1.
        double mult = 1 - bonus + 2 * bonus * Clamp01(distance);
        double total = chances.Sum() * mult;
        // Chances 0.4 and 0.3 at mult 1.5 sum to 1.05, so mult is divided by 1.05 and "none" can
        // no longer come up.
        if (total > 1) mult /= total;           // odds summing past one are scaled back to one
        double roll = rng.NextDouble();
        for (int i = 0; i < chances.Length; i++) if ((roll -= chances[i] * mult) < 0) return i + 1;
        return 0;
    }

    // A random charge up to max, scaled toward farShare times that the farther the distance.
    public static float Charge(Random rng, float max, float farShare, float distance) =>
        (float)rng.NextDouble() * max * (1 + (farShare - 1) * Clamp01(distance));

    // How many bodies: none when max or amount is 0, up to max as size goes from `small` to `large` along
    // `curve`, swung either way by up to `spread` times max.
    public static int Bodies(Random rng, int size, int small, int large, int max, float curve, float spread,
        float amount = 1)
    {
        if (max <= 0 || amount <= 0) return 0;
        // When large isn't above small this becomes a step: no bodies below large, the full amount
        // at or past it.
        float t = large <= small ? (size >= large ? 1 : 0) : Clamp01((float)(size - small) / (large - small));
        // Size halfway with curve 2 gives t² = 0.25, so 2 of a max of 8 before the swing.
        double u = Math.Min(max, Math.Pow(t, curve) * max * amount);
        // The swing lies in [-spread × max, spread × max). The result is rounded and then held to
        // 0..max.
        double d = (rng.NextDouble() * 2 - 1) * spread * max;
        return Math.Max(0, Math.Min(max, (int)Math.Round(u + d)));
    }

    public static int RiskStep(string risk)
    {
        // The rung's place on this ladder, 0 for D up to 7 for S+++, case and spaces ignored.
        int i = Array.IndexOf(new[] { "D", "C", "B", "A", "S", "S+", "S++", "S+++" }, (risk ?? "").Trim().ToUpperInvariant());
        return Math.Max(0, i);                  // unknown rungs count as the lowest
    }

    // The moon as it's written in the lists, which needn't be the name the game knows it by. Control
    // characters and config punctuation can't be part of one.
    public static string SettingName(string moon) =>
        new string((moon ?? "").Where(ch => !char.IsControl(ch) && "=\"'[]\\".IndexOf(ch) < 0).ToArray()).Trim();

    // Every pair of names, '=' between them and ';' apart, both normalized.
    public static List<(string, string)> ReadPairs(string list) =>
        (list ?? "").Split(';').Select(p => p.Split('=')).Where(p => p.Length == 2)
            .Select(p => (Norm(p[0]), Norm(p[1]))).Where(p => p.Item1 != "" && p.Item2 != "").ToList();

    // Which body a landing body rises as: 0 for the plain crewmate with chance `plain`, otherwise one of
    // the kinds by weight.
    public static int PickKind(Random rng, double plain, List<(int Kind, double Chance)> kinds)
    {
        // Both numbers are drawn every time, so the draws that follow don't shift with the
        // outcome.
        bool castsPlain = rng.NextDouble() < plain;
        double roll = rng.NextDouble() * kinds.Sum(k => k.Chance);      // rolled either way, so the draws stay in step
        if (castsPlain) return 0;
        foreach (var k in kinds) if ((roll -= k.Chance) < 0) return k.Kind;
        return 0;
    }

    // The body kind kept in a seed's top bits as kind + 1; 0 there means none, read back as -1.
    public static int SeedWithKind(int seed, int kind) =>
        seed & 0x7FFFFFF | (kind >= 0 && kind < 15 ? kind + 1 : 0) << SeedBits;

    /// <summary>
    /// A seed built without a kind reads back as -1.
    /// </summary>
    public static int KindInSeed(int seed) => (seed >> SeedBits & 15) - 1;

    public static float Clamp01(float v) => v < 0 ? 0 : v > 1 ? 1 : v;

    // Only letters and digits, lower-cased, so 'Hazard Black' matches 'hazardblack'.
    public static string Norm(string s) => new string((s ?? "").ToLowerInvariant().Where(char.IsLetterOrDigit).ToArray());
    /// <summary>
    /// The normalized names in a ';' list, empty ones dropped.
    /// </summary>
    public static HashSet<string> Names(string list) => new(
        (list ?? "").Split(';').Select(Norm).Where(n => n != ""));

    // What an item costs, by normalized name.
    public static Dictionary<string, float> ReadPrices(string list)
    {
        var prices = new Dictionary<string, float>();
        foreach (var p in (list ?? "").Split(';'))
        {
            // The last '=' splits name from price, and eq > 0 demands a name. Only plain decimals
            // parse, with no sign, exponent or grouping. A later entry for the same name replaces
            // an earlier one.
            int eq = p.LastIndexOf('=');
            if (eq > 0 && float.TryParse(p.Substring(eq + 1).Trim(), System.Globalization.NumberStyles.AllowDecimalPoint,
                System.Globalization.CultureInfo.InvariantCulture, out var price) && price > 0)
                prices[Norm(p.Substring(0, eq))] = price;
        }
        return prices;
    }

    public class Row
    {
        public string Name;
        public float Price;
        public int Tickets;
    }
}

/// <summary>
/// The letters found this save. The host keeps and saves them, and clients hold a copy the host
/// sends.
/// </summary>
internal static class LetterLog
{
    // One letter, kept as it was read -- the Text, with the day and moon that went on the paper with it,
    // and the Key it was printed under. A Key of 0 never matches another.
    public class Entry { public string Text; public string Moon; public int Day; public int Key; }

    // Kept in the game's ES3 save file, under its own key.
    private const string SaveKey = "CrewExpendable.Letters";
    /// <summary>
    /// Past this many, the oldest letters are dropped.
    /// </summary>
    private const int Most = 500;
    // Only the host's log is a save's; everyone else asks for it until it comes.
    private static bool synced;

    public static void Begin()
    {
        All = new();
        synced = false;
        // Only the host reads the save file; a client starts empty and waits for the host's copy.
        if (Net.IsHost) { Load(); return; }
        StartOfRound.Instance.StartCoroutine(AskUntilSynced());
    }

    // Joining is the only thing that brings the host's log, and joining fails sometimes -- so keep asking,
    // quietly, until one comes, and no more.
    private static IEnumerator AskUntilSynced()
    {
        // Stops once a copy arrives, the round is gone, or this player has become host.
        while (!synced && StartOfRound.Instance != null && !Net.IsHost)
        {
            Net.AskLog();
            yield return new WaitForSeconds(3);
        }
    }

    // From the save that's open.
    internal static void Load()
    {
        All = new();
        try
        {
            string file = GameNetworkManager.Instance.currentSaveFileName;
            if (ES3.KeyExists(SaveKey, file))
                All = JsonConvert.DeserializeObject<List<Entry>>(ES3.Load<string>(SaveKey, file)) ?? new();
        }
        catch (Exception e) { Plugin.Log.LogWarning("Couldn't load the letters saved on the terminal: " + e.Message); }
        // The letters already kept are passed to Words.StartUsed by their keys; a key ByKey can't
        // find passes null.
        Words.StartUsed(All.Select(e => Words.Text.ByKey(e.Key)?.Id));
    }

    public static void Add(Entry e, bool old)
    {
        // Only the host keeps letters, only with KeepOnTerminal on, and never an empty one.
        if (!Net.IsHost || !Plugin.C.KeepOnTerminal.Value || string.IsNullOrEmpty(e.Text)) return;
        // the same letter from the same day and moon is kept once; an old one is skipped as well when its
        // text or its key is already kept.
        if (All.Any(a => a.Text == e.Text && a.Day == e.Day && a.Moon == e.Moon
            || old && (a.Text == e.Text || (e.Key != 0 && a.Key == e.Key)))) return;
        // Added and trimmed before saving, so the file holds the log as it is now.
        Got(e);
        try
        {
            ES3.Save(SaveKey, JsonConvert.SerializeObject(All), GameNetworkManager.Instance.currentSaveFileName);
        }
        catch (Exception ex) { Plugin.Log.LogWarning("Couldn't save the letters on the terminal: " + ex.Message); }
        // Clients are sent the letter even when the save failed.
        Net.SendLetter(e);
    }

    // A letter joining the log -- on the host's, and on every client's as it comes. Keeps only the newest.
    public static void Got(Entry e)
    {
        All.Add(e);
        // At 501 letters the one at index 0 goes.
        if (All.Count > Most) All.RemoveRange(0, All.Count - Most);
        HUDManager.Instance?.DisplayGlobalNotification("Letter saved to the terminal: LETTERS");
    }

    // The host's whole log, as it comes to a client.
    public static void Sync(List<Entry> all)
    {
        // Replaces the log whole, and a missing list counts as empty.
        All = all ?? new();
        synced = true;
    }

    // The terminal's page for the log -- the list of letters, one kept in full, or it says there aren't
    // any.
    internal static string Page(string which)
    {
        if (All.Count == 0)
            return "LETTERS\n\nNone yet. Crews leave letters by their bodies.\nRead one, and it's saved here.";
        if (which != "")
        {
            // Numbers are 1-based, oldest first, matching the numbers on the list page.
            if (!int.TryParse(which, out int n) || n < 1 || n > All.Count)
                return "There's no letter " + which + ". Type LETTERS for the list.";
            var e = All[n - 1];
            return $"LETTER {n}\nFound on {e.Moon}, day {e.Day}\n\n{e.Text}\n\nType LETTERS for the list.";
        }

        var page = new StringBuilder("LETTERS\n\nType LETTERS and a number to read one.\n\n");
        // newest first: the one just found is the one on the top line again.
        for (int i = All.Count - 1; i >= 0; i--)
        {
            // the first line of the letter's last paragraph.
            string last = All[i].Text.Split(new[] { "\n\n" }, StringSplitOptions.None).Last().Split('\n')[0];
            // Anything longer than 32 characters is cut to 30 plus "...", so a line is never more
            // than 33.
            if (last.Length > 32) last = last.Substring(0, 30).TrimEnd() + "...";
            page.Append(i + 1).Append(". ").Append(All[i].Moon).Append(", day ").Append(All[i].Day)
                .Append("\n   ").Append(last).Append("\n\n");
        }
        return page.ToString().TrimEnd();
    }

    public static List<Entry> All = new();

    // The help page gets a line for LETTERS when the terminal starts, and LETTERS opens the log with its
    // own page.
    [HarmonyPatch(typeof(Terminal))]
    internal static class TerminalPatch
    {
        [HarmonyPostfix, HarmonyPatch("Start")]
        static void AddToHelp(Terminal __instance)
        {
            var help = __instance.terminalNodes?.allKeywords?
                .FirstOrDefault(k => k != null && k.word == "help")?.specialKeywordResult;
            // Start can run more than once, so an existing line isn't added twice.
            if (help == null || help.displayText.Contains(">LETTERS")) return;
            const string line = ">LETTERS\nLetters you've found by other crews' bodies.\n\n";
            // The line goes just before the route placeholder when the page has one, otherwise at
            // the end.
            int spot = help.displayText.IndexOf("[numberOfItemsOnRoute]");
            help.displayText = spot >= 0 ? help.displayText.Insert(spot, line)
                : help.displayText.TrimEnd('\n') + "\n\n" + line;
        }

        [HarmonyPrefix, HarmonyPatch("ParsePlayerSentence")]
        static bool Parse(Terminal __instance, ref TerminalNode __result)
        {
            var screen = __instance.screenText?.text;
            // textAdded is how much the player typed at the end of the screen. Without a valid
            // amount the game's own parser handles it.
            if (screen == null || __instance.textAdded <= 0 || screen.Length < __instance.textAdded) return true;
            // inside one of the game's own pages the prompt is a menu's, not a terminal's, and a number
            // there has a meaning of its own.
            if (__instance.currentNode != null && __instance.currentNode.overrideOptions) return true;
            // Split at the first space only, so "letters 3" gives the word and the number.
            var typed = screen.Substring(screen.Length - __instance.textAdded).Trim().ToLowerInvariant().Split(new[] { ' ' }, 2);
            if (typed[0] != "letters" && typed[0] != "letter") return true;

            __result = ScriptableObject.CreateInstance<TerminalNode>();
            __result.displayText = Page(typed.Length > 1 ? typed[1].Trim() : "") + "\n\n";
            __result.clearPreviousText = true;
            __result.maxCharactersToType = 35;
            // The game's parser is skipped for this command.
            return false;
        }
    }
}
