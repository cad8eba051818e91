/*
 * Checks the ties to other mods. Each mod is switched on by the mods string passed to Play, and
 * each landing is on Titan with Spread 0. Landed makes the temp folder itself, so another mod's
 * config file, named by that mod's GUID, can be written there before the session starts. Raise
 * sets a mimic on a body, waits, and returns the events plus the look that follows. Count sorts a
 * look into our bodies, the other mod's bodies, our gear and their store-named scrap, and the
 * Remnants tests compare those counts across settings.
 */
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace CrewExpendable.Tests;

/// <summary>The ties to the other mods, each installed through the example's --mods.</summary>
public class ModsTests
{
    static Play Landed(string mods, string settings = null, string moon = "Titan", (string, string) other = default)
    {
        // The folder is chosen here rather than in Play so that the other mod's settings can be
        // written into it first; Play then reuses it through dir.
        var dir = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "ce-" + System.Guid.NewGuid().ToString("N"));
        // A default tuple leaves Item1 null, so no other mod's file is written.
        if (other.Item1 != null) Play.Settings(dir, other.Item2, other.Item1);
        // A null settings string concatenates as empty, leaving just the Spread line.
        var play = new Play("Bodies.Spread = 0\n" + settings, mods: mods, dir: dir);
        play.Do("land " + moon);
        return play;
    }

    /// <summary>
    /// Chance 1 and Delay 1 make a mimic raise the body within the wait 8 that Raise types.
    /// </summary>
    const string Sure = "Mimics.Chance = 1\nMimics.Delay = 1\n";

    static string Raise(Play play, Play.Thing body)
    {
        play.Do($"mimic {body.Id}");
        return play.Do("wait 8") + play.Do("look");
    }

    [Fact]
    public void MoreCompanyDressesBodies()
    {
        var play = Landed("MoreCompany", Sure + "Looks.CosmeticsChance = 1\nLooks.MaxCosmetics = 2",
            other: ("me.swipez.melonloader.morecompany", "Cosmetics.Disabled Cosmetics = hat.cap,tail.cat"));
        var bodies = play.Bodies();
        // Cosmetics come joined by '+', so one or two parts checks MaxCosmetics 2.
        Assert.All(bodies, b => Assert.InRange(b.Cosmetics.Split('+').Length, 1, 2));
        // Names disabled in the other mod's own config must never be put on a body.
        Assert.DoesNotContain(bodies, b => b.Cosmetics.Contains("hat.cap") || b.Cosmetics.Contains("tail.cat"));
        // Bodies of the HeadBurst, HeadGone or Spring kinds get no cosmetic whose name contains
        // "hat.".
        Assert.DoesNotContain(bodies, b => b.Kind is "HeadBurst" or "HeadGone" or "Spring" && b.Cosmetics.Contains("hat."));
        var body = bodies.First(b => b.Kind is "plain" or "Burnt" or "Scratched" or "Electrocuted");
        var n = body.Cosmetics.Split('+').Length;
        // The raised one must wear the body's suit with spaces dropped, and as many cosmetics as
        // the body had.
        Assert.Contains($"cosmetics {body.Cosmetics}, wearing {body.Suit.Replace(" ", "")} and {n} cosmetics", Raise(play, body));
        // Without the mod there are no cosmetics even at chance 1; with the mod, chance 0 also
        // gives none.
        Assert.All(Landed("", "Looks.CosmeticsChance = 1").Bodies(), b => Assert.Equal("none", b.Cosmetics));
        Assert.All(Landed("MoreCompany", "Looks.CosmeticsChance = 0").Bodies(), b => Assert.Equal("none", b.Cosmetics));
    }

    [Fact]
    public void SuitTailorDesignsBodies()
    {
        var play = Landed("SuitTailor", "Looks.SuitTailorChance = 1\nLooks.SavedSuits = false");
        // The notice may come in the start output, the look or the log file, so all three are
        // searched.
        Assert.Contains("Using Suit Tailor 0.2.1's suits on bodies", play.Started + play.Do("look") + System.IO.File.ReadAllText(System.IO.Path.Combine(play.Dir, "BepInEx", "LogOutput.log")));
        var bodies = play.Bodies();
        // Fresh designs read as two lowercase words joined by a hyphen, and the "Tailored Suit"
        // never shows as the suit name.
        Assert.All(bodies, b => Assert.Matches("^[a-z]+-[a-z]+$", b.Design));
        Assert.DoesNotContain(bodies, b => b.Suit == "Tailored Suit");
        // Five hundred saved designs, each prefixed "saved:", go into the other mod's config so
        // that at least one body draws from them while SavedSuits stays on.
        var saved = ("solnebex.suittailor", "Designs.Saved = " + string.Join("; ", Enumerable.Range(0, 500).Select(i => "saved:" + i)));
        Assert.Contains(Landed("SuitTailor", "Looks.SuitTailorChance = 1", other: saved).Bodies(), b => b.Design.StartsWith("saved:"));
        Assert.DoesNotContain(Landed("SuitTailor", "Looks.SuitTailorChance = 1\nLooks.SavedSuits = false", other: saved).Bodies(), b => b.Design.StartsWith("saved:"));
        // "-" is the Design shown when no design was drawn.
        Assert.All(Landed("SuitTailor", "Looks.SuitTailorChance = 0").Bodies(), b => Assert.Equal("-", b.Design));
    }

    [Fact]
    public void CompanyRnDGearIsFound()
    {
        // Whitelist limits the draw to these four items, and ChanceOfFour 1 brings plenty of them.
        const string Plenty = "Gear.ChanceOfOne = 0\nGear.ChanceOfFour = 1\nGear.ListMode = Whitelist\nGear.List = Scare Horn; Arc Rifle; Freeze Ray; Shotgun\n";
        var all = Landed("CompanyRnD", Plenty + "Gear.CompanyRnDGear = All");
        // With All, the other mod's items join the ticket table at their prices. The Shotgun is
        // listed at $640 here, against the $24 it has in the None run below.
        Assert.Contains("Arc Rifle $350 = 2, Freeze Ray $800 = 1, Scare Horn $90 = 11, Shotgun $640 = 1", all.Started + all.Do("look") + System.IO.File.ReadAllText(System.IO.Path.Combine(all.Dir, "BepInEx", "LogOutput.log")));
        var gear = all.Look().Where(t => t.Name is "Scare Horn" or "Arc Rifle" or "Freeze Ray").ToList();
        Assert.Contains(gear, t => t.Name == "Scare Horn");
        // The Scare Horn is found at full charge of 100, the others at 20 or less.
        Assert.All(gear, t => Assert.True(t.Name == "Scare Horn" ? t.Charge == 100 : t.Charge <= 20));

        // With no CompanyRnDGear line the three new items stay out while the Shotgun still comes;
        // with None the Shotgun's table row matches the one in LooksTests.
        var unlocked = Landed("CompanyRnD", Plenty).Look();
        Assert.DoesNotContain(unlocked, t => t.Name is "Scare Horn" or "Arc Rifle" or "Freeze Ray");
        Assert.Contains(unlocked, t => t.Name == "Shotgun");
        Assert.Contains("Shotgun $24 = 41", System.IO.File.ReadAllText(System.IO.Path.Combine(Landed("CompanyRnD", Plenty + "Gear.CompanyRnDGear = None").Dir, "BepInEx", "LogOutput.log")));
    }

    /// <summary>
    /// Picks a body of one of these kinds, which Raise can turn into a mimic without
    /// RaiseDamagedBodies.
    /// </summary>
    static Play.Thing Whole(Play p) => p.Bodies().First(b => b.Kind is "plain" or "Burnt" or "Scratched" or "Electrocuted");

    [Fact]
    public void MirageSettingsDecideRaising()
    {
        var mirage = Landed("Mirage", Sure);
        var raised = Raise(mirage, Whole(mirage));
        // By default the raised one's look is left to Mirage; it wears the default suit with no
        // cosmetics and speaks with a player's voice.
        Assert.Contains("raised (its look left to Mirage), wearing Orangesuit and 0 cosmetics, voice of Player #0", raised);

        // With looks from this mod and voices off, the raised one copies the body's suit and stays
        // silent.
        var own = Landed("Mirage", Sure + "Mirage.LooksFrom = CrewExpendable\nMirage.Voices = false");
        var body = Whole(own);
        Assert.Contains($"raised: suit {body.Suit}, design -, cosmetics none, wearing {body.Suit.Replace(" ", "")} and 0 cosmetics, voice silent", Raise(own, body));

        // The var pattern always matches; it only names the Play so that Whole takes its body from
        // the same landing.
        Assert.DoesNotContain("raised", Raise(Landed("Mirage", Sure + "Mirage.RaiseBodies = false") is var off ? off : null, Whole(off)));
        // Mirage's own limit of one masked spawn blocks the raise unless UseMiragesLimit is off.
        var limit = ("qwbarch.Mirage", "Masked.MaxMaskedSpawns = 1");
        Assert.DoesNotContain("raised", Raise(Landed("Mirage", Sure, other: limit) is var full ? full : null, Whole(full)));
        Assert.Contains("raised", Raise(Landed("Mirage", Sure + "Mirage.UseMiragesLimit = false", other: limit) is var past ? past : null, Whole(past)));
    }

    /// <summary>
    /// Store item names; a priced copy of one of these counts as the other mod's gear.
    /// </summary>
    static readonly string[] Store = { "Walkie-talkie", "Flashlight", "Shovel", "Lockpicker", "Pro-flashlight", "Boombox", "Spray paint", "Zap gun", "Jetpack", "Extension ladder" };

    // Bodies (ours, theirs) and gear (ours, none of it scrap; theirs, scrap copies of store gear).
    static (int ours, int theirs, int ourGear, int theirGear) Count(Play play)
    {
        var look = play.Do("look");
        var things = Play.Things(look);
        // Our bodies carry a kind field and theirs the "Remnants' body" tag. Our gear is
        // valueless, and Letters, also valueless, are left out of that count.
        return (things.Count(t => t.Rest.Contains("kind ")), things.Count(t => t.Rest.Contains("Remnants' body")),
            things.Count(t => t.Value == 0 && t.Name != "Letter"), things.Count(t => t.Value > 0 && Store.Contains(t.Name)));
    }

    [Fact]
    public void RemnantsSettingsDecideWhoseBodiesAndGear()
    {
        const string Gear = "Gear.ChanceOfOne = 1\n";
        var both = Count(Landed("Remnants", Gear));
        // The tuple is passed as the failure message, so a failing run shows all four counts.
        Assert.True(both.ours > 0 && both.theirs > 0 && both.ourGear > 0 && both.theirGear > 0, both.ToString());
        var ours = Count(Landed("Remnants", Gear + "Remnants.Bodies = CrewExpendable\nRemnants.Gear = CrewExpendable"));
        Assert.True(ours.ours > 0 && ours.theirs == 0 && ours.theirGear == 0, ours.ToString());
        var theirs = Count(Landed("Remnants", Gear + "Remnants.Bodies = Remnants\nRemnants.Gear = Remnants"));
        Assert.True(theirs.ours == 0 && theirs.theirs > 0 && theirs.ourGear == 0 && theirs.theirGear > 0, theirs.ToString());
        // Their bodies without their gear go where ours would, and ours bring the gear.
        var placed = Count(Landed("Remnants", Gear + "Remnants.Bodies = Remnants\nRemnants.Gear = CrewExpendable"));
        // More than four of their bodies shows that they took the places ours would have had.
        Assert.True(placed.ours == 0 && placed.theirs > 4 && placed.ourGear > 0 && placed.theirGear == 0, placed.ToString());
    }

    [Fact]
    public void RemnantsBodiesGetLettersAndRise()
    {
        const string Theirs = "Remnants.Bodies = Remnants\nRemnants.Gear = Remnants\nFound letters.Chance = 1\n";
        // Letters appear beside their bodies only while LettersByTheirBodies stays on.
        Assert.NotEmpty(Landed("Remnants", Theirs).Letters());
        Assert.Empty(Landed("Remnants", Theirs + "Remnants.LettersByTheirBodies = false").Letters());

        string Rise(string settings)
        {
            var play = Landed("Remnants", Theirs + Sure + "Mimics.RaiseDamagedBodies = true\n" + settings);
            var body = play.Look().First(t => t.Rest.Contains("Remnants' body"));
            var after = Raise(play, body);
            // A raise counts only when the body's id is gone from the look; otherwise Rise returns
            // null.
            return Play.Things(after).Any(t => t.Id == body.Id) ? null : after;
        }
        Assert.Contains("raised: suit ", Rise(""));
        Assert.Null(Rise("Remnants.MimicsRaiseTheirBodies = false"));
    }

    [Fact]
    public void RemnantsBodiesBringFamilyLetters()
    {
        string Sell(string settings)
        {
            var play = Landed("Remnants", "Remnants.Bodies = Remnants\nRemnants.Gear = Remnants\n" + settings);
            var body = play.Look().First(t => t.Rest.Contains("Remnants' body"));
            // The body goes into the ship, then to Gordion, onto the desk, and is sold; the sale
            // output is returned.
            play.Ship(body.Id);
            play.Do("leave");
            play.Do("land Gordion");
            play.Do($"grab {body.Id}");
            play.Do("desk");
            return play.Do("sell");
        }
        // A family letter shows in the sale output as a line starting "- Their ".
        Assert.Contains("- Their ", Sell(""));
        Assert.DoesNotContain("- Their ", Sell("Remnants.FamilyLettersForTheirBodies = false"));
    }

    [Fact]
    public void ALaterRemnantsRunsAsUsual()
    {
        // The @ suffix asks for that version of the mod. A version other than the targeted one is
        // reported at start, and its bodies are still placed as usual.
        var play = Landed("Remnants@1.5.0");
        Assert.Contains("This version of Remnants (1.5.0) is different from the one these settings were made for (1.4.4)", play.Started);
        var (ours, theirs, _, _) = Count(play);
        Assert.True(ours > 0 && theirs > 0);
    }

    [Fact]
    public void GeneralImprovementsTotalLeavesOutPlacedGear()
    {
        // Play is built directly here, so Spread keeps its default; the whitelist lets only the
        // two weapons be placed.
        var play = new Play("Gear.ChanceOfOne = 1\nGear.ListMode = Whitelist\nGear.List = Shotgun; Kitchen knife", mods: "GeneralImprovements");
        var landing = play.Do("land Titan") + play.Do("look");
        var things = Play.Things(landing);
        // Reads the total from the last "Scrap found" line across the start and landing output.
        var total = int.Parse(Regex.Matches(play.Started + landing, @"Scrap found: \$0 of \$(\d+)").Last().Groups[1].Value);
        var moonScrap = things.Where(t => t.Value > 0 && t.Name is not ("Body" or "Shotgun" or "Kitchen knife")).Sum(t => t.Value);
        Assert.Contains(things, t => t.Name is "Shotgun" or "Kitchen knife");
        // The total must equal the moon's own scrap alone, leaving bodies and placed gear out.
        Assert.Equal(moonScrap, total);
        var gear = things.First(t => t.Name is "Shotgun" or "Kitchen knife");
        // Picking up placed gear reports no scrap, while picking up the gold bar afterwards
        // reports its value.
        Assert.DoesNotContain("Scrap found: $", play.Do($"grab {gear.Id}"));
        Assert.Contains("Scrap found: $" + things.First(t => t.Name == "Gold bar").Value, play.Do("drop") + play.Do($"grab {things.First(t => t.Name == "Gold bar").Id}"));
    }
}
