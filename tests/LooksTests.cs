/*
 * Checks how bodies look and which gear lies beside them. Each case lands with seed 7 and reads
 * the things that look lists. Land returns everything, and Bodies narrows that to bodies with
 * Spread forced to 0. Gear removes the moon's scrap names so that only placed gear is left.
 * Settings go through Play's constructor into the config file before the session starts.
 */
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace CrewExpendable.Tests;

/// <summary>How the bodies look, and the gear found by them.</summary>
public class LooksTests
{
    static List<Play.Thing> Land(string moon, string settings, out Play play, int seed = 7)
    {
        play = new Play(settings, seed);
        play.Do("land " + moon);
        return play.Look();
    }

    static List<Play.Thing> Bodies(string moon, string settings) =>
        Land(moon, "Bodies.Spread = 0\n" + settings, out _).Where(t => t.Name == "Body").ToList();

    [Fact]
    public void KindsFollowTheMoonsMonsters()
    {
        // With plain draws and other deaths both off, every Rend body must take its kind from one
        // of the two listed monsters.
        var rend = Bodies("Rend", "Looks.PlainChance = 0\nLooks.OtherDeaths = 0\nLooks.DeathsByMonster = Girl=HeadBurst; Jester=Burnt");
        Assert.NotEmpty(rend);
        Assert.All(rend, b => Assert.Contains(b.Kind, new[] { "HeadBurst", "Burnt" }));
        // Neither monster is on Experimentation, so there every body is plain, unless the monsters don't matter:
        // then every kind is drawn alike.
        Assert.All(Bodies("Experimentation", "Looks.PlainChance = 0\nLooks.OtherDeaths = 0\nLooks.DeathsByMonster = Girl=HeadBurst"), b => Assert.Equal("plain", b.Kind));
        Assert.Contains("Spring Variant 1, PlayerRagdollElectrocuted Variant 1, ", new Play("Looks.MatchMonsters = false").Do("land Experimentation"));
        Assert.All(Bodies("Rend", "Looks.CausesOfDeath = false"), b => Assert.Equal("plain", b.Kind));
    }

    [Fact]
    public void SuitsFliesAndValuesFollowTheSettings()
    {
        var locked = Bodies("Titan", "Looks.LockedSuits = false\nLooks.FliesChance = 0\nBodies.MinValue = 7\nBodies.MaxValue = 9");
        // With LockedSuits off, only these two suits appear. The third run leaves it on and
        // expects more than two distinct suits.
        Assert.All(locked, b => Assert.Contains(b.Suit, new[] { "Orange suit", "Green suit" }));
        Assert.All(locked, b => Assert.Equal(0, b.Flies));
        Assert.All(locked, b => Assert.InRange(b.Value, 7, 9));
        var banned = Bodies("Titan", "Looks.LockedSuits = false\nLooks.BannedSuits = orangesuit\nLooks.FliesChance = 1\nLooks.HeavyFliesChance = 1");
        Assert.All(banned, b => Assert.Equal("Green suit", b.Suit));
        // Flies reads 2 when both chances are 1, 1 when heavy flies are off, and 0 when flies are
        // off.
        Assert.All(banned, b => Assert.Equal(2, b.Flies));
        var all = Bodies("Titan", "Looks.FliesChance = 1\nLooks.HeavyFliesChance = 0");
        Assert.True(all.Select(b => b.Suit).Distinct().Count() > 2);
        Assert.All(all, b => Assert.Equal(1, b.Flies));
    }

    /// <summary>
    /// Names counted as moon scrap, bodies or letters; any other name a look lists is taken as
    /// placed gear.
    /// </summary>
    static readonly string[] MoonScrap = { "Body", "Letter", "Brass bell", "Cash register", "Gold bar", "Large axle", "Magnifying glass", "Old sandwich", "V-type engine" };

    static List<string> Gear(List<Play.Thing> things) => things.Select(t => t.Name).Where(n => !MoonScrap.Contains(n)).ToList();

    /// <summary>
    /// ChanceOfOne 0 and ChanceOfFour 1 with no DistanceBonus make each body bring the most gear.
    /// That gives enough draws for the count comparison below.
    /// </summary>
    const string Plenty = "Bodies.Spread = 0\nGear.ChanceOfOne = 0\nGear.ChanceOfFour = 1\nGear.DistanceBonus = 0\n";

    [Fact]
    public void GearIsDrawnByTicketsFromTheList()
    {
        var things = Land("Titan", Plenty + "Gear.Prices = Shovel=250\nGear.MissingPrices = Ammo=500\nGear.ListMode = Whitelist\nGear.List = shovel; ammo; walkie-talkie", out var play);
        var gear = Gear(things);
        Assert.Equal(new[] { "Ammo", "Shovel", "Walkie-talkie" }, gear.Distinct().OrderBy(n => n));
        // The cheapest is drawn the most.
        Assert.True(gear.Count(n => n == "Walkie-talkie") > gear.Count(n => n == "Shovel") + gear.Count(n => n == "Ammo"));

        var table = new Play("Gear.Prices = Shovel=250\nGear.MissingPrices = Ammo=500").Do("land Rend");
        // Tickets fall as price rises: Shovel at $250 gets 4 and Ammo at $500 gets 2, halving when
        // the price doubles.
        Assert.Contains("Shovel $250 = 4", table);
        Assert.Contains("Ammo $500 = 2", table);
        // With no price, the scrap value it spawns with: (30 + 90) / 2 at 0.4 is $24.
        Assert.Contains("Shotgun $24 = 41", table);

        // ListMode is left at its Blacklist default, so the listed items are the ones left out,
        // and MaxCopies 1 means no name repeats.
        var black = Gear(Land("Titan", Plenty + "Gear.List = walkie-talkie; flashlight\nGear.MaxCopies = 1", out _));
        Assert.DoesNotContain("Walkie-talkie", black);
        Assert.DoesNotContain("Flashlight", black);
        Assert.Contains("Shovel", black);
        Assert.Equal(black.Distinct().Count(), black.Count);
    }

    [Fact]
    public void ChargeIsLowerFarFromTheEntrance()
    {
        // Both runs share seed 7 and every setting but FarChargeShare, so the same gear ids appear
        // and their charges can be compared id by id.
        Dictionary<ulong, int> Charges(string share) => Land("Titan", Plenty + "Gear.MaxCharge = 1\nGear.FarChargeShare = " + share, out _)
            .Where(t => t.Charge != null).ToDictionary(t => t.Id, t => t.Charge.Value);
        var near = Charges("1");
        var far = Charges("0");
        Assert.NotEmpty(near);
        Assert.Equal(near.Keys, far.Keys);
        // A far charge may exceed its near one by at most one point, which allows for rounding.
        Assert.All(far, f => Assert.True(f.Value <= near[f.Key] + 1));
        Assert.True(far.Values.Sum() < near.Values.Sum());
        // With the default MaxCharge every charge stays within 0 to 20.
        Assert.All(Land("Titan", Plenty, out _).Where(t => t.Charge != null), t => Assert.InRange(t.Charge.Value, 0, 20));
    }
}
