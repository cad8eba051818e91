/*
 * Checks what a run shows right after start and landing: the mod's load line and its generated
 * config file, the per-moon rows, how many bodies a moon gets, how far they keep from doors and
 * from each other, and that the seed alone fixes placement. Each test builds a fresh Play in its
 * own temp folder and writes settings before the session starts. It then types land and look and
 * reads the parsed things back. Passing an earlier Play's Dir carries its config file into the
 * next run.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace CrewExpendable.Tests;

/// <summary>Starting the game with the mod, its settings, and the bodies placed on landing.</summary>
public class LandingTests
{
    [Fact]
    public void LoadsWithEverySettingInItsFile()
    {
        var play = new Play();
        Assert.Contains("[Info   :Crew Expendable] Crew Expendable 0.1.1 loaded", play.Started);
        var cfg = File.ReadAllText(Play.ConfigPath(play.Dir));
        Assert.Contains("## The most bodies on one moon, in the largest interiors. 0 = none.\n# Setting type: Int32\n# Default value: 16\n# Acceptable value range: From 0 to 64\nMaxBodies = 16", cfg);
        Assert.Contains("# Acceptable values: Blacklist, Whitelist\nListMode = Blacklist", cfg);
        // Every setting's entry in the file carries one "# Setting type" line, so this counts the
        // settings the mod wrote.
        Assert.Equal(84, cfg.Split('\n').Count(l => l.StartsWith("# Setting type")));

        // Out of range comes back clamped on the next start, and an enum is read by name.
        Play.Settings(play.Dir, "Bodies.MaxBodies = 500\nGear.ListMode = Whitelist");
        // Reusing Dir makes a second session read the file edited just above; the clamped value
        // shows only in the file that this session writes back.
        var again = new Play(dir: play.Dir);
        cfg = File.ReadAllText(Play.ConfigPath(again.Dir));
        Assert.Contains("MaxBodies = 64", cfg);
        Assert.Contains("ListMode = Whitelist", cfg);
    }

    [Fact]
    public void EachMoonHasItsOwnRows()
    {
        // Rows for all three moons are still generated at amount 1, while the line written before
        // the first start keeps Rend's most at 0.
        var play = new Play("Moons.85 Rend most = 0");
        var cfg = File.ReadAllText(Play.ConfigPath(play.Dir));
        foreach (var moon in new[] { "41 Experimentation", "85 Rend", "8 Titan" })
            Assert.Contains($"{moon} amount = 1", cfg);
        Assert.DoesNotContain("Gordion", cfg);
        Assert.Contains("0 bodies wanted", play.Do("land Rend"));
        Assert.Empty(play.Bodies());
        // A second session on the same folder keeps Rend's zero but lands on Titan by its number
        // 8, and Titan still gets bodies.
        var titan = new Play(dir: play.Dir);
        titan.Do("land 8");
        Assert.NotEmpty(titan.Bodies());
    }

    [Fact]
    public void MoreBodiesInLargerAndRiskierInteriors()
    {
        int Count(string moon, string settings = null)
        {
            // Spread is held at 0 in every run, leaving the moon and RiskBonus as the only
            // differences between counts.
            var play = new Play(settings ?? "Bodies.Spread = 0");
            play.Do("land " + moon);
            return play.Bodies().Count;
        }
        int small = Count("Experimentation"), large = Count("Titan");
        // Experimentation must get at least one body, and Titan at least four more than
        // Experimentation.
        Assert.InRange(small, 1, large - 4);
        Assert.True(Count("Experimentation", "Bodies.Spread = 0\nBodies.RiskBonus = 2") > small);
        Assert.Equal(0, Count("Titan", "Bodies.MaxBodies = 0"));
    }

    [Fact]
    public void BodiesKeepTheirDistances()
    {
        var play = new Play("Bodies.Spacing = 15\nBodies.MinFromMainEntrance = 30\nBodies.MinFromFireExits = 20");
        play.Do("land Titan");
        var look = play.Do("look");
        var bodies = Play.Things(look).Where(t => t.Name == "Body").ToList();
        var doors = Play.Doors(look);
        Assert.NotEmpty(bodies);
        // Each bound is 0.1 under the configured 30, 20 and 15, leaving room for the rounding of
        // printed coordinates. Distance measures on X and Z only.
        Assert.All(bodies, b => Assert.True(b.Distance(doors["main entrance"]) >= 29.9f));
        Assert.All(bodies, b => Assert.True(b.Distance(doors["fire exit 1"]) >= 19.9f && b.Distance(doors["fire exit 2"]) >= 19.9f));
        Assert.All(bodies, b => Assert.All(bodies.Where(o => o != b), o => Assert.True(b.Distance(o) >= 14.9f)));
    }

    [Fact]
    public void TheSeedDecidesThePlacement()
    {
        string Placement(int seed)
        {
            var play = new Play(seed: seed);
            play.Do("land Rend");
            return string.Join("\n", play.Bodies().Select(b => $"{b.X} {b.Z} {b.Kind} {b.Suit} {b.Value}"));
        }
        Assert.Equal(Placement(7), Placement(7));
        Assert.NotEqual(Placement(7), Placement(8));
    }
}
