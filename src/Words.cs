/*
 * Writes note and letter text from an embedded lore file, joining an optional hint with a lore
 * passage filtered by the config. The hint is either a monster warning or the place of the most
 * valuable scrap inside. Warn can promise a monster, and two RoundManager patches then steer the
 * next vent assignment to it and clear the promise once it lands. The sale patches flag a server
 * sale; when the credits receipt shows, letters are picked for the bodies sold and sent.
 * ShowLetters displays them after the receipt animation. All of this shares static state: rng,
 * used, Promised, picking, Sold and receiptAt.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using HarmonyLib;
using Newtonsoft.Json;
using UnityEngine;
using Object = UnityEngine.Object;

namespace CrewExpendable;

internal static class Words
{
    static readonly System.Random rng = new();
    /// <summary>
    /// Parsed once from the embedded resource on first access, then cached.
    /// </summary>
    static LoreText text;

    public static LoreText Text
    {
        get
        {
            if (text != null) return text;
            using var stream = typeof(Words).Assembly.GetManifestResourceStream("CrewExpendable.lore.json");
            using var reader = new StreamReader(stream);
            return text = JsonConvert.DeserializeObject<LoreText>(reader.ReadToEnd());
        }
    }

    /// <summary>
    /// Ids already used, passed to PickNote.
    /// </summary>
    static readonly HashSet<string> used = [];

    /// <summary>
    /// Replaces the whole set and skips null ids.
    /// </summary>
    public static void StartUsed(IEnumerable<string> ids)
    {
        used.Clear();
        foreach (var id in ids) if (id != null) used.Add(id);
    }

    /// <summary>
    /// The master Lore switch gates everything. Any basis other than "canon" or "gap" falls under
    /// LoreTheory.
    /// </summary>
    static bool Allowed(string basis) =>
        Plugin.C.Lore.Value && (basis == "canon" ? Plugin.C.LoreCanon.Value
            : basis == "gap" ? Plugin.C.LoreGap.Value
            : Plugin.C.LoreTheory.Value);

    public static string WriteNote(bool fresh, bool hints, bool old, ref int key)
    {
        var parts = new List<string>();
        // At most one hint. With chance WarningChance a warning is tried first; otherwise a scrap
        // hint is tried, falling back to a warning. With chance 0.3 and a roll of 0.2, Warn runs
        // first; if it returns null, ScrapHint and then Warn are tried.
        if (hints)
        {
            var warn = rng.NextDouble() < Plugin.C.WarningChance.Value ? Warn() : null;
            if ((warn ?? ScrapHint() ?? Warn()) is { } hint) parts.Add(hint);
        }

        LoreText.Note note = null;
        // A saved key is reused. An old note without a key gets no new lore. A new note always
        // tries lore when there is no hint, and otherwise does so with chance LoreNoteChance.
        if (key != 0)
            note = Text.ByKey(key);
        else if (!old && (parts.Count == 0 || rng.NextDouble() < Plugin.C.LoreNoteChance.Value))
            note = Text.PickNote(rng, Here(fresh), Allowed, used);

        // A keyed note whose basis is now disallowed is dropped, and the key is left as it was.
        if (note != null && Allowed(note.Basis))
        {
            parts.Add(note.Text);
            key = LoreText.Key(note.Id);
        }
        // Starts with "(" so that ReadAndKeep keeps nothing from it.
        if (parts.Count == 0) parts.Add("(The rest is too smudged to read.)");
        return string.Join("\n\n", parts);
    }

    /// <summary>
    /// Describes the current scene, freshness, scrap inside, and the monsters with rarity above 0
    /// from both the inside and outside lists.
    /// </summary>
    static LoreText.Place Here(bool fresh)
    {
        var level = StartOfRound.Instance.currentLevel;
        return new()
        {
            Moon = level.sceneName,
            Fresh = fresh,
            Scrap = [.. Inside().Select(g => g.itemProperties.itemName)],
            Monsters = [.. level.Enemies.Concat(level.OutsideEnemies)
                .Where(e => e?.enemyType != null && e.rarity > 0)
                .Select(e => e.enemyType.enemyName)],
        };
    }

    /// <summary>
    /// Scrap counts as inside when it lies within 30 units of any inside AI node, compared as
    /// squared distances (under 900). With no nodes the list is empty.
    /// </summary>
    static List<GrabbableObject> Inside()
    {
        var nodes = (RoundManager.Instance.insideAINodes ?? []).Where(n => n != null)
            .Select(n => n.transform.position).ToList();
        return
        [.. Object.FindObjectsOfType<GrabbableObject>().Where(g =>
                g != null && g.itemProperties != null && g.itemProperties.isScrap
                && g is not CrewBody && !RemnantsMod.IsBody(g) && g is not RagdollGrabbableObject
                && !g.isHeld && !g.isHeldByEnemy && !g.isInShipRoom && !g.isInElevator
                && !g.deactivated && g.scrapValue > 0
                && nodes.Any(n => (n - g.transform.position).sqrMagnitude < 30f * 30f)),
        ];
    }

    // The most valuable scrap inside, expressed relative to the main entrance.
    static string ScrapHint()
    {
        var scrap = Inside().OrderByDescending(g => g.scrapValue).FirstOrDefault();
        if (scrap == null) return null;

        // The main entrance's inside side: id 0, not the entrance to the building.
        var door = Object.FindObjectsOfType<EntranceTeleport>()
            .FirstOrDefault(d => d != null && !d.isEntranceToBuilding && d.entranceId == 0);
        if (door == null) return null;

        var portal = door.entrancePoint != null ? door.entrancePoint : door.transform;
        // Rotating by the inverse of the door's yaw puts z ahead, x right and y up from the door.
        // With the door facing world +x and scrap 10 units further along +x, z is 10 and x is 0.
        var rel = Quaternion.Inverse(Quaternion.Euler(0f, portal.eulerAngles.y, 0f))
            * (scrap.transform.position - portal.position);
        return Text.ScrapHint(rng, scrap.itemProperties.itemName, LoreText.Where(rel.z, rel.x, rel.y));
    }

    // A monster waiting in a vent is named first; then one already promised; otherwise one is
    // rolled from the moon's roster and promised to the next vent assignment.
    internal static EnemyType Promised;

    static bool picking;

    internal static bool Sold;

    static float receiptAt = -100f;

    static string Warn()
    {
        var rm = RoundManager.Instance;
        var level = rm.currentLevel;
        var vents = (rm.allEnemyVents ?? []).Where(v => v != null).ToList();
        var safe = GearTable.Names(Plugin.C.NotDangerous.Value);

        bool Dangerous(EnemyType e) => e != null && !safe.Contains(GearTable.Norm(e.enemyName));
        // A kind can come when none of it has spawned yet, and either this is the first spawning
        // or its spawned count does not exceed the number waiting in vents.
        bool CanCome(EnemyType e) =>
            !rm.SpawnedEnemies.Any(s => s != null && Mirage.SameKind(s.enemyType, e))
            && (rm.firstTimeSpawningEnemies || e.numberSpawned <= vents.Count(v => v.occupied && v.enemyType == e));

        // The dangerous monster due soonest is named first.
        var waiting = vents.Where(v => v.occupied && Dangerous(v.enemyType) && CanCome(v.enemyType))
            .OrderBy(v => v.spawnTime).FirstOrDefault();
        if (waiting != null) return Text.Warning(rng, waiting.enemyType.enemyName);

        // A promise that can no longer come yields no warning and no new roll.
        if (Promised != null)
            return CanCome(Promised) ? Text.Warning(rng, Promised.enemyName) : null;

        // && binds tighter than ||. The first test is therefore "neither spawning nor first-time
        // spawning". Rolling is also skipped when inside spawns are capped, every vent is full,
        // the power is 0, or more than 70% of the day has passed.
        if (!rm.isSpawningEnemies && !rm.firstTimeSpawningEnemies || rm.cannotSpawnMoreInsideEnemies
            || vents.All(v => v.occupied) || level.maxEnemyPowerCount <= 0
            || TimeOfDay.Instance.normalizedTimeOfDay > 0.7f)
            return null;

        var candidates = new List<SpawnableEnemyWithRarity>();
        for (int i = 0; i < level.Enemies.Count; i++)
        {
            var e = level.Enemies[i];
            if (e?.enemyType == null || e.rarity <= 0 || !Dangerous(e.enemyType) || !CanCome(e.enemyType)) continue;
            if (Mirage.PicksMimics && e.enemyType.enemyPrefab != null
                && e.enemyType.enemyPrefab.GetComponent<MaskedPlayerEnemy>() != null) continue;
            // During an enemy rush, only the rush's index is eligible.
            if (rm.enemyRushIndex != -1 && rm.enemyRushIndex != i) continue;
            if (!rm.InsideEnemyCannotBeSpawned(i, rm.currentEnemyPower)) candidates.Add(e);
        }
        if (candidates.Count == 0) return null;

        // A weighted pick. With rarities 10 and 30 and a roll of 25, 25-10 is 15 and is kept;
        // 15-30 is -15, so the second is picked.
        int roll = rng.Next(candidates.Sum(e => e.rarity));
        var pick = candidates.First(e => (roll -= e.rarity) < 0).enemyType;
        Promised = pick;
        Plugin.Log.LogInfo($"A note warns about {pick.enemyName}: the next monster picked to come in will be one");
        return Text.Warning(rng, pick.enemyName);
    }

    // Letters go up once the sale's receipt has had its moment on screen.
    public static IEnumerator ShowLetters(List<string> letters, float seconds)
    {
        // Waits up to 20 seconds for a receipt time within the last 20 seconds.
        float end = Time.time + 20f;
        while (Time.time - receiptAt > 20f && Time.time < end) yield return null;

        var anim = HUDManager.Instance?.moneyRewardsAnimator;
        // Then, within 15 seconds of the receipt, waits until at least 3 seconds have passed and
        // the money animation has settled, either looping or finished.
        while (anim != null && Time.time - receiptAt < 15f)
        {
            var state = anim.GetCurrentAnimatorStateInfo(0);
            if (Time.time - receiptAt > 3f && !anim.IsInTransition(0) && (state.loop || state.normalizedTime >= 1f))
                break;
            yield return null;
        }

        yield return new WaitForSeconds(0.5f);
        // Each letter stays up for the given seconds, with 0.7 seconds between letters.
        foreach (var letter in letters)
        {
            Paper.Letter.Show(letter);
            yield return new WaitForSeconds(seconds);
            Paper.Letter.Hide();
            yield return new WaitForSeconds(0.7f);
        }
    }

    // Done only when vent assignment actually succeeded: the next named monster is the prophecy.
    [HarmonyPatch(typeof(RoundManager), nameof(RoundManager.AssignRandomEnemyToVent))]
    internal static class AssignPatch
    {
        /// <summary>
        /// Picking is true only while a promise exists, via Unity's object truthiness.
        /// </summary>
        static void Prefix() => picking = Promised;
        static void Postfix(EnemyVent vent, bool __result)
        {
            // The promise clears only when the vent actually received the promised kind.
            if (__result && Promised && vent && vent.enemyType == Promised) Promised = null;
        }
        /// <summary>
        /// Runs even if assignment throws, so picking never stays set.
        /// </summary>
        static void Finalizer() => picking = false;
    }

    // Force Promised only while AssignRandomEnemyToVent is selecting; if it can't be spawned
    // now, the normal roll stands.
    [HarmonyPatch(typeof(RoundManager), nameof(RoundManager.GetRandomWeightedIndex))]
    internal static class PickPatch
    {
        static void Postfix(RoundManager __instance, int[] weights, ref int __result)
        {
            if (!picking || !Promised) return;
            var roster = __instance.currentLevel.Enemies;
            int want = roster.FindIndex(e => e != null && e.enemyType == Promised);
            // Overrides only rolls whose weights line up with the inside roster, and only when the
            // promised enemy fits the current power.
            if (want >= 0 && weights != null && weights.Length == roster.Count
                && !__instance.InsideEnemyCannotBeSpawned(want, __instance.currentEnemyPower))
                __result = want;
        }
    }

    [HarmonyPatch(typeof(DepositItemsDesk), nameof(DepositItemsDesk.SellItemsOnServer))]
    internal static class SalePatch
    {
        static void Prefix(DepositItemsDesk __instance)
        {
            // Only the server flags a sale.
            if (__instance.IsServer) Sold = true;
        }
    }

    [HarmonyPatch(typeof(HUDManager), nameof(HUDManager.DisplayCreditsEarning))]
    internal static class ReceiptPatch
    {
        /// <summary>
        /// Records the receipt time on every machine, for ShowLetters.
        /// </summary>
        static void Prefix() => receiptAt = Time.time;

        static void Postfix(GrabbableObject[] objectsSold)
        {
            // The flag is consumed by the first receipt after a sale.
            bool sold = Sold;
            Sold = false;
            if (!sold || !Net.IsHost || !Plugin.C.Letters.Value || objectsSold == null) return;
            // Counts this mod's bodies, plus Remnants bodies when RemnantsFamily is on.
            int bodies = objectsSold.Count(g =>
                g is CrewBody || Plugin.C.RemnantsFamily.Value && RemnantsMod.IsBody(g));
            if (bodies == 0) return;
            // Sends at most MaxLetters letters, one per body sold.
            Net.SendLetters(
                Text.PickLetters(rng, Mathf.Min(bodies, Plugin.C.MaxLetters.Value),
                    Plugin.C.LoreLetterChance.Value, Allowed),
                Plugin.C.LetterSeconds.Value);
        }
    }
}
