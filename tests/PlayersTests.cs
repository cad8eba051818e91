/*
 * Drives one game with a host and a joined second player through Play commands, and checks that
 * both players see the same world. Joined builds every game, and the tests send the second
 * player's actions as "client ..." commands. Each output is split with Play.Host, Play.Client and
 * Play.Screen, then parsed with Play.Things. The tests cover looked-at items, a raised mimic, a
 * letter that is read, and a body that is carried and then sold.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace CrewExpendable.Tests;

/// <summary>A second player's game, joined to the host's: what every player of a game sees.</summary>
public class PlayersTests
{
    /// <summary>
    /// Every test starts from a game that has landed on Rend and that the second player has then
    /// joined.
    /// </summary>
    static Play Joined(string settings = null)
    {
        var play = new Play(settings);
        play.Do("land Rend");
        play.Do("join");
        return play;
    }

    /// <summary>
    /// Charge is left out of this key, so the first comparison uses Charge only to choose which
    /// items to compare.
    /// </summary>
    static string Same(Play.Thing t) => $"{t.Id} {t.Name} {t.Value} {t.Rest}";

    [Fact]
    public void TheClientSeesWhatTheHostSees()
    {
        // Settings are newline-separated "Key = value" lines.
        var play = Joined("Mimics.Chance = 1\nMimics.Delay = 1");
        var host = Play.Things(play.Do("look"));
        var client = Play.Things(Play.Client(play.Do("client look")));
        // Only items whose Rest mentions "kind" or that carry a Charge are compared in full, in
        // the same order on both sides.
        Assert.Equal(host.Where(t => t.Rest.Contains("kind") || t.Charge != null).Select(Same), client.Where(t => t.Rest.Contains("kind") || t.Charge != null).Select(Same));
        Assert.Equal(host.Select(t => (t.Id, t.Name, t.Value)), client.Select(t => (t.Id, t.Name, t.Value)));
        // The second player's own BepInEx log must not contain "Placed".
        Assert.DoesNotContain("Placed", File.ReadAllText(Path.Combine(play.Dir, "player2", "BepInEx", "LogOutput.log")));

        var body = play.Bodies().First(b => b.Kind is "plain" or "Burnt" or "Scratched");
        play.Do($"mimic {body.Id}");
        play.Do("wait 8");
        // Single throws unless exactly one line contains ", raised: ", and the slice starts at the
        // first "raised" in that line.
        string Raised(string look) => look.Split('\n').Single(l => l.Contains(", raised: "))[(look.Split('\n').Single(l => l.Contains(", raised: ")).IndexOf("raised"))..];
        Assert.Equal(Raised(play.Do("look")), Raised(Play.Client(play.Do("client look"))));
    }

    [Fact]
    public void ALetterReadByTheClientIsTheHostsToo()
    {
        var play = Joined();
        var letter = play.Letters().First();
        play.Do($"client grab {letter.Id}");
        var read = play.Do("client use");
        // Screen must yield exactly one text.
        var words = Play.Screen(Play.Client(read)).Single();
        Assert.Contains("Letter saved to the terminal", Play.Host(read));
        play.Do("client drop");
        play.Do($"grab {letter.Id}");
        Assert.Equal(words, Play.Screen(play.Do("use")).Single());
        Assert.Contains(words, play.Do("type letters 1"));
        // The client's terminal shows the letter with each blank line collapsed, so doubled
        // newlines are removed before comparing.
        Assert.Contains(words.Replace("\n\n", "\n"), Play.Client(play.Do("client type letters 1")));
    }

    [Fact]
    public void ABodyTheClientCarriesIsWhereTheHostHasItAndSellsWithALetterOnEveryScreen()
    {
        var play = Joined();
        var body = play.Bodies().First();
        play.Do($"client grab {body.Id}");
        // Only the text before the first ':' in Rest is checked.
        Assert.EndsWith("(held)", play.Item(body.Id).Rest.Split(':')[0]);
        play.Do("client drop ship");
        var host = play.Item(body.Id);
        Assert.StartsWith(" (in the ship)", host.Rest);
        // The client's whole item must equal the host's, not only its id.
        Assert.Equal(host, Play.Things(Play.Client(play.Do("client look"))).Single(t => t.Id == body.Id));
        play.Do("leave");
        play.Do("land Gordion");
        play.Do($"client grab {body.Id}");
        play.Do("client desk");
        var sold = play.Do("sell");
        // The host's sale output names the body at the value it had when first listed.
        Assert.Contains($"Body ${body.Value}", Play.Host(sold));
        var letter = Play.Screen(Play.Host(sold)).Single();
        Assert.Contains("- Their ", letter);
        Assert.Equal(letter, Play.Screen(Play.Client(sold)).Single());
    }
}
