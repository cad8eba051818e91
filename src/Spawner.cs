/*
 * Places bodies, notes and gear in a moon's interior after each landing, on the host only. The
 * landing postfix bumps Landing and starts Run, which waits two seconds and calls Place. Place
 * measures the floor, asks GearTable how many bodies to place, and scores navmesh spots in Spots
 * by walking distance to the doors. It then draws weighted spots with Pick until the target is
 * met. Each spot gets one of this mod's bodies or goes to Remnants, and may also get a note and
 * gear from the table that Table and Found build. Chosen and Charges are static state that Place,
 * SpawnGear and SetCharge share.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;

namespace CrewExpendable;

internal static class Spawner
{
    /// <summary>
    /// A candidate spot holds its navmesh position and walked distances to the main and fire doors.
    /// Fire is NaN when there are no fire doors. Far is Main scaled to 0..1 against the farthest
    /// spot, and Weight is what Pick draws by.
    /// </summary>
    class Spot { public Vector3 At; public float Main, Fire, Far; public double Weight; }

    /// <summary>
    /// Incremented once per landing before placement, and passed to every note spawned on that
    /// landing.
    /// </summary>
    internal static int Landing;

    static IEnumerator Run()
    {
        yield return new WaitForSeconds(2f);
        // The catch turns any failure in Place into a log line, so nothing is placed and the error
        // doesn't escape the coroutine.
        try { Place(); }
        catch (System.Exception e) { Plugin.Log.LogError("Couldn't place bodies on this moon: " + e); }
    }

    internal static void Place()
    {
        var c = Plugin.C;
        var rm = RoundManager.Instance;
        // The generator is seeded from the map seed. The same seed repeats the same placement only
        // while every rng call below stays in the same order.
        var rng = new System.Random(StartOfRound.Instance.randomMapSeed ^ 0x43524557);

        var nodes = (rm.insideAINodes ?? new GameObject[0]).Where(n => n != null)
            .Select(n => n.transform.position).ToList();
        int area = Floor(nodes.Count);

        var level = StartOfRound.Instance.currentLevel;
        var (cap, factor) = Moons.For(level);
        int target = GearTable.Bodies(rng, area, c.SmallInterior.Value, c.LargeInterior.Value,
            cap, c.SizeCurve.Value, c.Spread.Value, factor);

        Plugin.Log.LogInfo($"{StartOfRound.Instance.currentLevel?.PlanetName}: {area} m2 of floor inside, risk {level.riskLevel}, {factor:0.##}x the usual number, at most {cap}: {target} bodies wanted");
        // The body count is logged before this check. With no AI nodes there is nowhere to place
        // anything.
        if (nodes.Count == 0) return;

        Parts p = RemnantsMod.Parts;
        bool gearByTheirs = p.GearByTheirs && target > 0;
        // Place stops here unless there are spots of ours to fill, or Remnants bodies still need
        // our gear or our letters.
        if (target == 0 || !p.UsePlaces)
            if (!gearByTheirs && (!p.TheirBodies || !c.RemnantsLetters.Value)) return;

        var spots = Spots(nodes);
        // The list `spots` is edited below and `Remnants` still wants their ones, so keep this.
        var allSpots = spots.ToList();
        var theirs = new List<Vector3>();
        // These are the Remnants bodies present before RemnantsMod.Place runs below. Only these
        // get gear in the second loop, so the ones placed at our spots get only the gear given in
        // the first loop.
        var before = RemnantsMod.Bodies().Select(b => b.NetworkObjectId).ToList();
        // Charges is reset on each placement.
        Charges.Clear();

        var deaths = Moons.Deaths(level);
        if (deaths.Count > 0)
            Plugin.Log.LogInfo("Kinds of body here, besides the plain one: " + string.Join(", ",
                deaths.Select(d => $"{StartOfRound.Instance.playerRagdolls[d.Type].name} {d.Chance:0.###}")));
        var table = Table();
        var copies = new Dictionary<string, int>();
        // These are the chances of a spot getting one to four pieces of gear, passed to
        // GearTable.Pieces.
        var chances = new[] { c.One.Value, c.Two.Value, c.Three.Value, c.Four.Value };
        int bodies = 0;
        int gear = 0;
        int notes = 0;

        // Remnants spots count toward target too. The loop ends when the target is met, no spot is
        // left, or Pick finds no weight left.
        while (p.UsePlaces && bodies + theirs.Count < target && spots.Count > 0)
        {
            var s = Pick(rng, spots);
            if (s == null) break;
            // This removes the picked spot and every spot closer than Spacing in a straight line,
            // so no two picked spots are nearer than that.
            spots.RemoveAll(o => o == s || Vector3.Distance(o.At, s.At) < c.Spacing.Value);

            // A spot handed to Remnants still counts toward the target, and gets our gear only
            // when OurGear is set.
            if (p.TheirsHere(rng.NextDouble()))
            { theirs.Add(s.At); if (p.OurGear) Loot(s); continue; }

            // A reversed MinValue and MaxValue still work. Next's upper bound is exclusive, hence
            // hi + 1: settings 80 and 40 give values from 40 to 80.
            int lo = System.Math.Min(c.MinValue.Value, c.MaxValue.Value);
            int hi = System.Math.Max(c.MinValue.Value, c.MaxValue.Value);
            // Arguments run left to right, drawing the seed, then the kind, then the value.
            var body = CrewBody.Spawn(s.At, GearTable.SeedWithKind(rng.Next(),
                GearTable.PickKind(rng, c.PlainChance.Value, deaths)), rng.Next(lo, hi + 1));
            bodies++;

            // A note is placed near the body and tied to it.
            if (rng.NextDouble() < c.NoteChance.Value)
            { CrewNote.Spawn(Beside(rng, s.At), body, Landing); notes++; }

            // This stops after the body went through its own rolls: `Loot` takes the rng too,
            // and doing it first would've moved everything after it.
            if (p.OurGear) Loot(s);
        }

        // All spots given to Remnants are handed over in one call after the loop.
        RemnantsMod.Place(theirs);

        int theirsHere = 0;
        foreach (var b in RemnantsMod.Bodies().Where(RemnantsMod.OnMoon))
        {
            theirsHere++;
            // A body within 4 units of the navmesh is snapped onto it; otherwise its own position
            // is used.
            bool onMesh = NavMesh.SamplePosition(b.transform.position, out var hit, 4f, NavMesh.AllAreas);
            var at = onMesh ? hit.position : b.transform.position;
            if (c.RemnantsLetters.Value && rng.NextDouble() < c.NoteChance.Value)
            { CrewNote.Spawn(Beside(rng, at), null, Landing); notes++; }
            // Gear here uses the Far of the nearest scored spot, or 0.5 when no spot was scored.
            // Squared distance is enough for finding the nearest.
            if (gearByTheirs && before.Contains(b.NetworkObjectId))
                Loot(new Spot { At = at, Far = allSpots.Count == 0 ? 0.5f
                    : allSpots.OrderBy(o => (o.At - at).sqrMagnitude).First().Far });
        }

        if (RemnantsMod.Installed)
            Plugin.Log.LogInfo($"Remnants (bodies: {c.RemnantsBodies.Value}, gear: {c.RemnantsGear.Value}): {theirsHere} of its bodies here, {theirs.Count} of them where ours would be");
        Plugin.Log.LogInfo($"Placed {bodies} bodies with {notes} notes and {gear} pieces of gear: " +
            string.Join(", ", copies.OrderBy(k => k.Key).Select(k => $"{k.Key} x{k.Value}")));

        // Loot is local so it shares rng, table, copies and the gear count. It draws up to Pieces
        // items, skipping names that have reached MaxCopies (0 means no limit). It stops when the
        // table returns nothing, and only a spawn that succeeds counts.
        void Loot(Spot s)
        {
            for (int g = GearTable.Pieces(rng, chances, s.Far, c.FarBonus.Value); g > 0; g--)
            {
                var name = table.Draw(rng, i => c.MaxCopies.Value == 0
                    || !copies.TryGetValue(i, out int n) || n < c.MaxCopies.Value);
                if (name == null) break;
                if (SpawnGear(rng, name, s.At, s.Far)) { copies.TryGetValue(name, out int n); copies[name] = n + 1; gear++; }
            }
        }
    }

    internal static int Floor(int nodes)
    {
        // Floor sums the areas of navmesh triangles whose three corners all lie below y = -80,
        // each as half the length of its cross product. Under 100 it falls back to 18 per node, so
        // 40 nodes give 720.
        var t = NavMesh.CalculateTriangulation();
        double area = 0;
        for (int i = 0; i + 2 < t.indices.Length; i += 3)
        {
            var a = t.vertices[t.indices[i]];
            var b = t.vertices[t.indices[i + 1]];
            var d = t.vertices[t.indices[i + 2]];
            if (a.y < -80 && b.y < -80 && d.y < -80) area += Vector3.Cross(b - a, d - a).magnitude / 2;
        }
        return area >= 100 ? (int)area : nodes * 18;
    }

    static List<Spot> Spots(List<Vector3> nodes)
    {
        var c = Plugin.C;
        // Only doors with isEntranceToBuilding false are used. entranceId 0 counts as main and any
        // other id as fire. With no main door, the fire doors stand in for it; with no doors at
        // all, Main is 0 for every spot.
        var doors = UnityEngine.Object.FindObjectsOfType<EntranceTeleport>().Where(d => d != null && !d.isEntranceToBuilding).ToList();
        Vector3 Door(EntranceTeleport d) => d.entrancePoint != null ? d.entrancePoint.position : d.transform.position;
        var main = doors.Where(d => d.entranceId == 0).Select(Door).ToList();
        var fire = doors.Where(d => d.entranceId != 0).Select(Door).ToList();
        if (main.Count == 0) Plugin.Log.LogWarning("No main entrance found inside; its distances don't count on this moon");
        if (main.Count == 0 && fire.Count > 0) main = fire;

        var raw = new List<Spot>();
        foreach (var n in nodes)
        {
            // Nodes more than 4 units from the navmesh are dropped.
            if (!NavMesh.SamplePosition(n, out var hit, 4f, NavMesh.AllAreas)) continue;
            float m = main.Count == 0 ? 0 : Walk(hit.position, main);
            float f = fire.Count == 0 ? float.NaN : Walk(hit.position, fire);
            if (float.IsInfinity(m)) continue;       // off the network entirely
            if (main.Count > 0 && m < c.MinFromMain.Value) continue;
            // A NaN or infinite fire distance fails this comparison, so such spots are kept.
            if (f < c.MinFromFire.Value) continue;
            raw.Add(new Spot { At = hit.position, Main = m, Fire = f });
        }
        if (raw.Count == 0)
        { Plugin.Log.LogWarning("Nowhere in this interior fits the distance settings; no bodies here"); return raw; }

        // The 0.01 floor stops a division by zero when every spot is at distance 0.
        float maxM = Mathf.Max(0.01f, raw.Max(s => s.Main));
        var withFire = raw.Where(s => !float.IsNaN(s.Fire) && !float.IsInfinity(s.Fire)).ToList();
        float maxF = withFire.Count == 0 ? 0 : Mathf.Max(0.01f, withFire.Max(s => s.Fire));

        foreach (var s in raw)
        {
            s.Far = s.Main / maxM;
            // An unreachable fire door counts as farthest (1). As an example, with NearMain 1,
            // FarMain 3 and Far 0.5, the main factor is 2. With no fire doors the fire factor is
            // 1, so Weight is 2.
            float fd = float.IsInfinity(s.Fire) ? 1 : s.Fire / Mathf.Max(0.01f, maxF);
            s.Weight = Mathf.Lerp(c.NearMain.Value, c.FarMain.Value, s.Far)
                     * (float.IsNaN(s.Fire) ? 1 : Mathf.Lerp(c.NearFire.Value, c.FarFire.Value, fd));
        }
        return raw;
    }

    // The length of the shortest path through the network, out to whichever of the doors is nearer;
    // infinity when nothing reaches one.
    static float Walk(Vector3 from, List<Vector3> to)
    {
        float best = float.PositiveInfinity;
        var p = new NavMeshPath();
        foreach (var t in to)
        {
            // A door is snapped to the navmesh within 5 units. A door that can't be snapped, or
            // isn't reached by a complete path, is skipped. The length is the sum of the straight
            // legs between path corners.
            if (!NavMesh.SamplePosition(t, out var near, 5f, NavMesh.AllAreas)) continue;
            if (!NavMesh.CalculatePath(from, near.position, NavMesh.AllAreas, p)) continue;
            if (p.status != NavMeshPathStatus.PathComplete) continue;
            float d = 0;
            for (int i = 1; i < p.corners.Length; i++) d += Vector3.Distance(p.corners[i - 1], p.corners[i]);
            best = Mathf.Min(best, d);
        }
        // With a mineshaft elevator the path can't be walked; measure it in the air.
        if (float.IsInfinity(best) && Object.FindObjectOfType<MineshaftElevatorController>() != null)
            best = to.Min(t => Vector3.Distance(from, t));
        return best;
    }

    static Spot Pick(System.Random rng, List<Spot> spots)
    {
        // Pick subtracts weights from a uniform point in [0, total) until it goes negative:
        // weights 1 and 3 with r = 2.5 give the second spot. It returns null when the total weight
        // isn't positive.
        double total = spots.Sum(s => s.Weight);
        if (total <= 0) return null;
        double r = rng.NextDouble() * total;
        foreach (var s in spots) if ((r -= s.Weight) < 0) return s;
        // Float rounding can run past the end: pick the last spot with any weight.
        return spots.Last(s => s.Weight > 0);
    }

    /// <summary>
    /// Chosen maps normalized names to the items in this landing's table. SpawnGear and TestGear
    /// can spawn only what is in here.
    /// </summary>
    internal static readonly Dictionary<string, Item> Chosen = new Dictionary<string, Item>();

    public static GearTable Table()
    {
        var list = new List<(string, float)>();
        Chosen.Clear();
        // Found runs lazily, so its own Chosen check sees entries added by this loop. The first
        // item for each normalized name wins.
        foreach (var (it, price) in Found())
        {
            var k = GearTable.Norm(it.itemName);
            if (k == "" || Chosen.ContainsKey(k)) continue;
            Chosen[k] = it;
            list.Add((it.itemName, price));
        }
        var table = new GearTable(list, Plugin.C.TicketScale.Value);
        Plugin.Log.LogInfo($"Gear table ({table.Rows.Count} items, {table.Total} tickets): "
            + string.Join(", ", table.Rows.Select(r => $"{r.Name} ${r.Price:0} = {r.Tickets}")));
        return table;
    }

    static IEnumerable<(Item, float)> Found()
    {
        var c = Plugin.C;
        var all = StartOfRound.Instance.allItemsList.itemsList;
        var prices = GearTable.ReadPrices(c.Prices.Value);
        var missing = GearTable.ReadPrices(c.MissingPrices.Value);
        var list = GearTable.Names(c.List.Value);
        var extra = GearTable.Names(c.Extra.Value);
        var forSale = GameObject.FindObjectOfType<Terminal>()?.buyableItemsList ?? new Item[0];
        var rnd = CompanyRnDMod.Gear();
        // Terminal items that act while carried come first. Then come catalog items known to
        // Company RnD or named in Extra, with active items first and then those that have a value.
        // This order decides which item wins a shared name.
        foreach (var it in forSale.Where(i => i != null && UsedWhileCarried(i))
                .Concat(all.Where(i => i != null && (rnd.ContainsKey(i.itemName) || extra.Contains(GearTable.Norm(i.itemName))))
                    .OrderByDescending(UsedWhileCarried).ThenByDescending(i => i.creditsWorth > 0 || i.maxValue > 0)))
        {
            var key = GearTable.Norm(it.itemName);
            if (Chosen.ContainsKey(key) || it.spawnPrefab == null || it == CrewBody.Item || it == CrewNote.Item) continue;
            // An item passes when being in List matches the mode: listed for Whitelist, unlisted
            // otherwise.
            if (list.Contains(key) != (c.Mode.Value == ListMode.Whitelist)) continue;
            // A configured price, then Company RnD's, then the terminal's, then the scrap value range.
            float unit = prices.TryGetValue(key, out float configured) ? configured
                : rnd.TryGetValue(it.itemName, out int rndPrice) && rndPrice > 0 ? rndPrice
                : it.creditsWorth > 0 ? it.creditsWorth
                : (it.minValue + it.maxValue) / 2f * RoundManager.Instance.scrapValueMultiplier;
            // MissingPrices applies only when nothing above gave a positive price.
            if (unit <= 0 && missing.TryGetValue(key, out float missingPrice)) unit = missingPrice;
            if (unit <= 0)
                Plugin.Log.LogWarning($"{it.itemName} has no price or value, so it can't be found. Add one to MissingPrices, like {it.itemName}=60");
            else yield return (it, unit);
        }
    }

    static bool UsedWhileCarried(Item i)
    {
        // This is true when the prefab's GrabbableObject type has an ItemActivate(bool, bool)
        // declared by a type other than GrabbableObject or PhysicsProp.
        var g = i.spawnPrefab != null ? i.spawnPrefab.GetComponent<GrabbableObject>() : null;
        if (g == null) return false;
        var m = g.GetType().GetMethod("ItemActivate", new[] { typeof(bool), typeof(bool) });
        return m != null && m.DeclaringType != typeof(GrabbableObject) && m.DeclaringType != typeof(PhysicsProp);
    }

    static Vector3 Beside(System.Random rng, Vector3 body)
    {
        // The point is 0.7 to 1.5 units away at a random angle, snapped to the navmesh within 1.5,
        // or the body's own spot if that fails. Exactly two numbers are drawn either way.
        double a = rng.NextDouble() * System.Math.PI * 2, d = 0.7 + rng.NextDouble() * 0.8;
        if (!NavMesh.SamplePosition(body + new Vector3(
            (float)(System.Math.Cos(a) * d), 0, (float)(System.Math.Sin(a) * d)),
            out var hit, 1.5f, NavMesh.AllAreas)) return body;
        return hit.position;
    }

    internal static bool TestGear(string name, Vector3 at)
        => SpawnGear(new System.Random(1), name, at, 0);

    static bool SpawnGear(System.Random rng, string name, Vector3 at, float far)
    {
        var c = Plugin.C;
        if (!Chosen.TryGetValue(GearTable.Norm(name), out var it) || it == null || it.spawnPrefab == null)
            return false;
        var pos = Beside(rng, at);
        try
        {
            var go = Object.Instantiate(it.spawnPrefab, pos + Vector3.up * 0.3f, Quaternion.identity,
                RoundManager.Instance.spawnedScrapContainer);
            var g = go.GetComponent<GrabbableObject>();
            g.fallTime = 0;
            go.GetComponent<NetworkObject>().Spawn();
            if (it.isScrap)
            {
                // A maxValue below minValue collapses to minValue. The roll is scaled and kept at
                // least 1: a roll of 40 with a multiplier of 1.2 gives 48.
                int value = System.Math.Max(1, (int)(rng.Next(it.minValue, System.Math.Max(it.minValue, it.maxValue) + 1) * RoundManager.Instance.scrapValueMultiplier));
                g.SetScrapValue(value);
                Uncounted.Mark(g);
                Net.SendValue(g, value);
            }
            // The charge is set one second later by the coroutine, and only for items Company RnD
            // reports as having one.
            if (it.requiresBattery && CompanyRnDMod.HasCharge(it.itemName))
            {
                StartOfRound.Instance.StartCoroutine(SetCharge(g, GearTable.Charge(
                    rng, c.MaxCharge.Value, c.FarCharge.Value, far)));
            }
            return true;
        }
        catch (System.Exception e)
        {
            Plugin.Log.LogWarning($"Couldn't place {name}: {e.Message}");
            return false;
        }
    }

    internal static readonly Dictionary<GrabbableObject, float> Charges = new Dictionary<GrabbableObject, float>();

    static IEnumerator SetCharge(GrabbableObject g, float charge)
    {
        yield return new WaitForSeconds(1f);
        // SetCharge gives up if the item is gone, not spawned or already held. A charge of 0.01 or
        // less makes an empty battery. The sync sends a percentage, so 0.456 goes out as 46.
        if (g == null || !g.IsSpawned || g.isHeld) yield break;
        g.insertedBattery = new Battery(charge <= 0.01f, charge);
        Charges[g] = charge;
        g.SyncBatteryServerRpc(Mathf.RoundToInt(charge * 100));
    }

    [HarmonyPatch(typeof(RoundManager), "GeneratedFloorPostProcessing")]
    internal static class LandingPatch
    {
        [HarmonyPriority(Priority.Last)]
        static void Postfix()
        {
            Landing++;
            Words.Promised = null;
            Words.Sold = false;
            Raise.NewLanding();
            if (Net.IsHost) StartOfRound.Instance.StartCoroutine(Run());
        }
    }
}
