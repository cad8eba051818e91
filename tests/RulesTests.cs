/*
 * Tests the mod's rules directly on objects built in this process, with no game running. One test
 * checks that the lore text loads and that every line produces text. The other builds a round by
 * hand, with four ragdoll kinds and a level whose enemies carry weights, and reads Moons.Deaths
 * under different settings. Settings puts a new Cfg into the static Plugin.C, so tests that change
 * settings hold gate.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using CrewExpendable;
using UnityEngine;
using Xunit;

namespace CrewExpendable.Tests;

/// <summary>The mod's own rules, on a round made by hand.</summary>
public class RulesTests
{
    /// <summary>
    /// Plugin.C is static, so a test that replaces or edits it holds this lock for its whole run.
    /// </summary>
    static readonly object gate = new();

    static Cfg Settings()
    {
        // A new file name on every call keeps earlier settings out, and false tells BepInEx not to
        // save the file when it is created.
        var c = new Cfg(new ConfigFile(Path.Combine(Path.GetTempPath(), $"ce-{System.Guid.NewGuid():N}.cfg"), false));
        Plugin.C = c;
        return c;
    }

    static EnemyType Enemy(string name) { var e = ScriptableObject.CreateInstance<EnemyType>(); e.enemyName = name; return e; }

    [Fact]
    public void LoreLoadsAndEveryLineFormats()
    {
        var lore = Words.Text;
        Assert.NotEmpty(lore.Notes);
        // Every note id is unique.
        Assert.Equal(lore.Notes.Count, lore.Notes.Select(n => n.Id).Distinct().Count());
        Assert.All(new[] { "canon", "gap", "theory" }, b => Assert.Contains(lore.Notes, n => n.Basis == b));
        Assert.All(lore.Notes, n => Assert.Same(n, lore.ByKey(LoreText.Key(n.Id))));
        var rng = new System.Random(1);
        // These loops run once per hint or warning, all drawing from one Random seeded with 1, so
        // the results can be repeated.
        foreach (var _ in lore.ScrapHints)
            Assert.Contains("Gold bar", lore.ScrapHint(rng, "Gold bar", LoreText.Where(20, -5, 0)));
        foreach (var _ in lore.AnyWarning) Assert.Contains("Thumper", lore.Warning(rng, "Thumper"));
        Assert.Contains("mask", string.Join(" ", lore.Warnings["Masked"]).ToLowerInvariant());
        // Asks for 5 letters, and the filter accepts every note.
        var letters = lore.PickLetters(rng, 5, 0.5, b => true);
        Assert.Equal(5, letters.Count);
        Assert.All(letters, l => Assert.Contains("\n\n- Their ", l));
    }

    [Fact]
    public void DeathSharesFollowTheMoonsMonsters()
    {
        lock (gate)
        {
            var c = Settings();
            var holder = new GameObject("round");
            var sor = holder.AddComponent<StartOfRound>();
            // These four kinds go into playerRagdolls in this order, indexes 0 to 3, and each gets
            // 8 Rigidbody bones.
            foreach (var name in new[] { "PlayerRagdoll", "RagdollHeadBurst", "RagdollSpring", "RagdollMask" })
            {
                var kind = new GameObject(name);
                kind.AddComponent<DeadBodyInfo>();
                kind.AddComponent<SkinnedMeshRenderer>();
                for (int i = 0; i < 8; i++) new GameObject("bone").AddComponent<Rigidbody>().transform.SetParent(kind.transform);
                sor.playerRagdolls.Add(kind);
            }
            var level = ScriptableObject.CreateInstance<SelectableLevel>();
            level.Enemies = new() { new(Enemy("Girl"), 30), new(Enemy("Masked"), 10) };
            level.OutsideEnemies = new() { new(Enemy("Spring"), 5) };

            // The level has inside enemies Girl at 30 and Masked at 10, and the outside enemy
            // Spring at 5.
            var deaths = Moons.Deaths(level);
            // The mask kind is never a whole body; the other two follow their monsters' shares.
            Assert.Equal(new[] { 1, 2 }, deaths.Select(d => d.Type));
            // Chances are compared to 5 decimal places.
            Assert.Equal(0.02 + 0.75, deaths[0].Chance, 5);
            Assert.Equal(0.02 + 1.0, deaths[1].Chance, 5);

            // With MatchMonsters off, every kind left gets a chance of 1.0, and with Variants also
            // off there are none.
            c.MatchMonsters.Value = false;
            Assert.All(Moons.Deaths(level), d => Assert.Equal(1.0, d.Chance));
            c.Variants.Value = false;
            Assert.Empty(Moons.Deaths(level));
            Object.DestroyImmediate(holder);
        }
    }
}
