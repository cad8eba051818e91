namespace CrewExpendable;

using System.Collections.Generic;
using System.Linq;

/// <summary>
/// What you can tune about each moon. Every moon that spawns enemies and scrap gets two rows in
/// the settings - how many bodies compared with usual, and how many at most.
/// </summary>
internal static class Moons
{
    private class Own
    {
        public BepInEx.Configuration.ConfigEntry<float> Amount;
        public BepInEx.Configuration.ConfigEntry<int> Most;
    }
    private static readonly Dictionary<string, Own> own = new();

    public static void AddSettings()
    {
        var levels = StartOfRound.Instance?.levels;
        if (levels == null) return;

        // Levels that spawn no enemies and scrap get no rows, and moons already bound are skipped.
        // That lets repeat calls add only moons that turned up since.
        var moons = levels.Where(l => l != null && l.spawnEnemiesAndScrap && !own.ContainsKey(Name(l))).ToList();
        if (moons.Count == 0) return;
        var cfg = Plugin.C.Config;
        bool save = cfg.SaveOnConfigSet;
        // Saving per Bind is switched off so the file is written once, after the loop. The finally
        // restores the flag even if a Bind throws.
        cfg.SaveOnConfigSet = false;
        try
        {
            foreach (var l in moons)
            {
                string n = Name(l);
                // An empty name gets no rows. Two levels with the same setting name share one
                // pair.
                if (n == "" || own.ContainsKey(n)) continue;
                own[n] = new Own {
                    Amount = cfg.Bind("Moons", n + " amount", 1f,
                        new BepInEx.Configuration.ConfigDescription(
                            $"How many bodies {n} gets, compared with usual. 0 = none, 2 = twice as many.",
                            new BepInEx.Configuration.AcceptableValueRange<float>(0f, 10f))),
                    Most = cfg.Bind("Moons", n + " most", -1,
                        new BepInEx.Configuration.ConfigDescription(
                            $"The most bodies on {n}. -1 = the usual MaxBodies.",
                            new BepInEx.Configuration.AcceptableValueRange<int>(-1, 64))),
                };
            }
        }
        catch (System.Exception ex) { Plugin.Log.LogWarning("Couldn't make settings for every moon: " + ex.Message); }
        finally { cfg.SaveOnConfigSet = save; }
        if (save) cfg.Save();
    }

    private static string Name(SelectableLevel l) => GearTable.SettingName(l.PlanetName);

    /// <summary>The most bodies a day may spawn and the factor for how many, for this moon.</summary>
    public static (int, float) For(SelectableLevel level)
    {
        // Called on every lookup so a moon added after the first call still gets its rows before
        // they are read.
        AddSettings();
        int most = Plugin.C.MaxBodies.Value;
        // The factor is 1 + RiskBonus × RiskStep, then times the moon's amount. With RiskBonus 0.5
        // and a step of 2 that is 2, and an amount of 0.5 brings it back to 1.
        float risk = 1f + Plugin.C.RiskBonus.Value * GearTable.RiskStep(level.riskLevel);
        if (own.TryGetValue(Name(level), out var o))
        {
            // -1 keeps the global MaxBodies.
            if (o.Most.Value >= 0) most = o.Most.Value;
            risk *= o.Amount.Value;
        }
        return (most, risk);
    }

    /// <summary>
    /// Each unusual ragdoll kind with its weight for this moon - the share of the monsters
    /// inside, outside and by day that cause that kind of death, plus the weight for other deaths.
    /// </summary>
    public static List<(int Type, double Chance)> Deaths(SelectableLevel level)
    {
        var shares = new Dictionary<string, double>();
        foreach (var src in new[] { level.Enemies, level.OutsideEnemies, level.DaytimeEnemies })
        {
            var list = (src ?? new List<SpawnableEnemyWithRarity>())
                .Where(e => e?.enemyType != null && e.rarity > 0).ToList();
            // Each list is normalised on its own: rarities 30 and 10 give shares 0.75 and 0.25. A
            // monster in two lists adds both shares. An empty list has total 0, but then nothing
            // is divided.
            double total = list.Sum(e => (double)e.rarity);
            foreach (var e in list)
            {
                string n = GearTable.Norm(e.enemyType.enemyName);
                shares.TryGetValue(n, out double t);
                shares[n] = t + e.rarity / total;
            }
        }

        // Each pair is a monster name and a piece of a ragdoll name. A pair whose monster isn't on
        // this moon adds nothing.
        var leaves = GearTable.ReadPairs(Plugin.C.DeathsByMonster.Value);
        var kinds = StartOfRound.Instance.playerRagdolls;
        return Looks.Unusual().Select(k =>
        {
            string kind = GearTable.Norm(kinds[k].name);
            // With MatchMonsters off every unusual kind weighs 1. Otherwise the weight is
            // OtherDeaths plus the shares of the monsters paired with this kind.
            double w = !Plugin.C.MatchMonsters.Value ? 1.0
                : Plugin.C.OtherDeaths.Value + leaves.Where(p => kind.Contains(p.Item2) && shares.ContainsKey(p.Item1)).Sum(p => shares[p.Item1]);
            return (k, w);
        }).ToList();
    }
}
