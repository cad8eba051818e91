/*
 * Checks what a player does with what was placed: carrying and dropping bodies, gear and letters,
 * reading found letters, the terminal's letter list, selling at Gordion, mimics raising bodies,
 * and the ship's save. Landed starts a fresh Play on Rend with seed 7. SellAtTheCompany and Raised
 * wrap the longer command sequences and return their output, and Raised returns null when no raise
 * happened. Items are followed by id across commands, so each check reads the look again after
 * acting.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace CrewExpendable.Tests;

/// <summary>The player's own part: carrying, reading, the terminal, selling, mimics and the save.</summary>
public class PlayerTests
{
    static Play Landed(string settings = null, string moon = "Rend")
    {
        var play = new Play(settings);
        play.Do("land " + moon);
        return play;
    }

    [Fact]
    public void BodiesAndGearAreCarriedAndLaidDown()
    {
        var play = Landed();
        var body = play.Bodies().First();
        var gear = play.Look().First(t => t.Charge != null);
        // The held mark may show in either the grab reply or the look that follows.
        Assert.Contains("(held)", play.Do($"grab {body.Id}") + play.Do("look"));
        var dropped = play.Do("drop");
        var down = play.Item(body.Id);
        Assert.DoesNotContain("(held)", dropped);
        Assert.Equal(body.Value, down.Value);
        // A body dropped on the moon stands more than 1 tall.
        Assert.True(down.Tall > 1, down.Rest);
        play.Ship(gear.Id);
        Assert.Contains("(in the ship)", play.Item(gear.Id).Rest);
        var letter = play.Letters().First();
        play.Ship(letter.Id);
        // LetterHeight sets a letter 4 cm above where it falls: its vertical offset is -3 cm.
        Assert.Equal(0.01f, play.Item(letter.Id).Y, 3);

        play.Ship(body.Id);
        play.Do("leave");
        play.Do("land Gordion");
        play.Do($"grab {body.Id}");
        play.Do("desk");
        // On the desk the body is under 0.5 tall, against more than 1 when it was dropped on the
        // moon.
        Assert.True(play.Item(body.Id).Tall < 0.5f);
    }

    [Fact]
    public void AFoundLetterIsReadAndKept()
    {
        // With gap-filling and theories off and no warnings, a found letter is two parts split by
        // a blank line: one about the site and a canon note.
        var play = Landed("Lore.FillInTheGaps = false\nLore.FanTheories = false\nLore.FoundLetterChance = 1\nFound letters.WarningChance = 0");
        var letter = play.Letters().First();
        play.Do($"grab {letter.Id}");
        var read = play.Do("use");
        var words = Play.Screen(read).Single();
        var parts = words.Split("\n\n");
        // Only scrap lying below Y -100 is gathered, and the first part must name one of those
        // items.
        var scrap = play.Look().Where(t => t.Value > 0 && t.Name != "Body" && t.Y < -100).Select(t => t.Name);
        Assert.Contains(scrap, s => parts[0].Contains(s));
        Assert.Contains("main entrance", parts[0]);
        var canon = Words.Text.Notes.Where(n => n.Basis == "canon").Select(n => n.Text).ToList();
        Assert.Contains(parts[1], canon);
        // Using the letter again closes the screen, and a third use shows the same words.
        Assert.Contains("[screen closed]", play.Do("use"));
        Assert.Equal(words, Play.Screen(play.Do("use")).Single());

        var plain = Landed("Lore.Enabled = false\nFound letters.WarningChance = 0");
        plain.Do($"grab {plain.Letters().First().Id}");
        // With lore off the letter is a single part, with no blank line.
        Assert.DoesNotContain("\n\n", Play.Screen(plain.Do("use")).Single());
    }

    [Fact]
    public void AWarningBringsItsMonster()
    {
        // Listing these monsters as not dangerous leaves Masked as the one the warning names on
        // this landing.
        var play = Landed("Lore.Enabled = false\nFound letters.WarningChance = 1\nFound letters.NotDangerous = Nutcracker; Jester; Spring; Girl; Hoarding bug; Flowerman");
        play.Do($"grab {play.Letters().First().Id}");
        var read = play.Do("use");
        Assert.Contains("A note warns about Masked", read);
        Assert.Contains("mask", Play.Screen(read).Single().ToLowerInvariant());
        Assert.Contains("puts a Masked into the vent", play.Do("vent"));
    }

    [Fact]
    public void TheTerminalKeepsReadLetters()
    {
        var play = Landed();
        Assert.Contains(">LETTERS\nLetters you've found by other crews' bodies.", play.Do("type help"));
        Assert.Contains("None yet", play.Do("type letters"));
        play.Do($"grab {play.Letters().First().Id}");
        var words = Play.Screen(play.Do("use")).Single();
        // Each read letter is numbered and listed with its moon and day.
        Assert.Contains("1. 85 Rend, day 0", play.Do("type letters"));
        Assert.Contains(words, play.Do("type letters 1"));
        Assert.Contains("There's no letter 99.", play.Do("type letters 99"));
        play.Do("use");
        play.Do("drop ship");
        play.Do("leave");
        // A new session on the same folder still shows the letter, so the list outlives the run;
        // the singular "letter" command is accepted too.
        Assert.Contains(words, new Play(dir: play.Dir).Do("type letter 1"));

        var none = Landed("Found letters.SaveToTerminal = false");
        none.Do($"grab {none.Letters().First().Id}");
        none.Do("use");
        Assert.Contains("None yet", none.Do("type letters"));
    }

    /// <summary>
    /// The functions choose ids after landing. Each item is shipped, taken to Gordion and put on
    /// the desk before the sale, and the sale output is returned.
    /// </summary>
    static string SellAtTheCompany(string settings, params System.Func<Play, ulong>[] what)
    {
        var play = Landed(settings);
        var ids = what.Select(w => w(play)).ToList();
        foreach (var id in ids) play.Ship(id);
        play.Do("leave");
        play.Do("land Gordion");
        foreach (var id in ids) { play.Do($"grab {id}"); play.Do("desk"); }
        return play.Do("sell");
    }

    static ulong ABody(Play p) => p.Bodies().First().Id;
    static ulong Scrap(Play p) => p.Look().First(t => t.Name == "Gold bar").Id;

    [Fact]
    public void SellingABodyBringsAFamilyLetter()
    {
        var sold = SellAtTheCompany(null, ABody, Scrap);
        // The family letter follows the receipt in the sale output and comes as exactly one
        // screen.
        Assert.True(sold.IndexOf("[HUD] Receipt: ") < sold.IndexOf("- Their "));
        Assert.Single(Play.Screen(sold));
        // Selling only scrap, or selling with family letters off, brings no screen.
        Assert.Empty(Play.Screen(SellAtTheCompany(null, Scrap)));
        Assert.Empty(Play.Screen(SellAtTheCompany("Family letters.Enabled = false", ABody)));
    }

    const string Sure = "Mimics.Chance = 1\nMimics.Delay = 1\n";

    static string Raised(string settings, System.Func<Play, Play.Thing> body, bool inShip = false)
    {
        var play = Landed(Sure + settings);
        var b = body(play);
        if (inShip) play.Ship(b.Id);
        play.Do($"mimic {b.Id}");
        play.Do("wait 8");
        var look = play.Do("look");
        // A raise counts only when the look shows a raised one and the body's id is gone;
        // otherwise the result is null.
        return look.Contains(", raised: ") && !Play.Things(look).Any(t => t.Id == b.Id) ? look : null;
    }

    /// <summary>
    /// Kinds raised without RaiseDamagedBodies; HeadGone needs that setting, as the checks below
    /// show.
    /// </summary>
    static Play.Thing Whole(Play p) => p.Bodies().First(b => b.Kind is "plain" or "Burnt" or "Scratched");

    [Fact]
    public void MimicsRaiseBodies()
    {
        var play = Landed(Sure);
        var body = Whole(play);
        play.Do($"mimic {body.Id}");
        var raised = play.Do("wait 8") + play.Do("look");
        Assert.Contains("A mimic raised a body", raised);
        Assert.Contains($"raised: suit {body.Suit}, design -, cosmetics none, wearing {body.Suit.Replace(" ", "")}", raised);

        // Each of these settings alone stops the raise.
        Assert.Null(Raised("Mimics.RaiseBodies = false", Whole));
        Assert.Null(Raised("Mimics.Chance = 0", Whole));
        Assert.Null(Raised("Mimics.Distance = 1", Whole));
        Assert.Null(Raised("Mimics.MaxRaised = 0", Whole));
        Assert.Null(Raised("", p => p.Bodies().First(b => b.Kind == "HeadGone")));
        Assert.NotNull(Raised("Mimics.RaiseDamagedBodies = true", p => p.Bodies().First(b => b.Kind == "HeadGone")));
        // Bodies in the ship are raised unless RaiseInShip is off.
        Assert.NotNull(Raised("", Whole, inShip: true));
        Assert.Null(Raised("Mimics.RaiseInShip = false", Whole, inShip: true));
    }

    [Fact]
    public void TheShipIsSavedAndLoaded()
    {
        var play = Landed("Lore.FoundLetterChance = 1");
        var body = play.Bodies().First();
        var gear = play.Look().First(t => t.Charge != null);
        var letter = play.Letters().First();
        play.Ship(body.Id);
        play.Ship(gear.Id);
        play.Do($"grab {letter.Id}");
        var story = Play.Screen(play.Do("use")).Single().Split("\n\n").Last();
        play.Do("use");
        play.Do("drop ship");
        play.Do("leave");

        var again = new Play(dir: play.Dir);
        // The three items are the body, the gear and the letter left in the ship before leaving.
        Assert.Contains("The ship holds 3 items from the save.", again.Started);
        again.Do("wait 6");
        var things = again.Look();
        var b = things.Single(t => t.Name == "Body");
        // The body comes back with the same value, kind, suit and flies.
        Assert.Equal((body.Value, body.Kind, body.Suit, body.Flies), (b.Value, b.Kind, b.Suit, b.Flies));
        Assert.Contains(things, t => t.Name == gear.Name);
        again.Do($"grab {things.Single(t => t.Name == "Letter").Id}");
        // The letter's last part reads the same after reloading.
        Assert.Contains(story, Play.Screen(again.Do("use")).Single());
    }
}
