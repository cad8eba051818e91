/*
 * Runs the mod's self-test by starting Example.dll as its own dotnet process, with --ce-selftest
 * and a new temporary game directory. It then returns the report that the run wrote under BepInEx.
 * One test runs the self-test alone, one alongside a list of other mods, and one with only
 * Remnants.
 */
using System.Diagnostics;
using System.IO;
using Xunit;

namespace CrewExpendable.Tests;

/// <summary>The mod's own self-test, run in the example's game as a user starts it.</summary>
public class SelfTestTests
{
    static string Report(string args)
    {
        var dir = Path.Combine(Path.GetTempPath(), "ce-" + System.Guid.NewGuid().ToString("N"));
        var run = new ProcessStartInfo("dotnet", $"Example.dll --dir {dir} --ce-selftest {args}")
            { WorkingDirectory = Path.GetDirectoryName(typeof(Example.Session).Assembly.Location), RedirectStandardOutput = true };
        using var p = Process.Start(run);
        // Standard output is read to the end before waiting, so the redirected pipe cannot fill
        // and block the child process, and the run then has up to 300,000 ms to exit.
        p.StandardOutput.ReadToEnd();
        Assert.True(p.WaitForExit(300_000));
        return File.ReadAllText(Path.Combine(dir, "BepInEx", "CrewExpendable-selftest.txt"));
    }

    [Fact]
    public void PassesAlone()
    {
        var report = Report("");
        Assert.StartsWith("ALL PASSED", report);
        // A letter lies flat: 20 cm across, 28 cm along.
        Assert.Contains("its size is (0.20, 0.00, 0.28)", report);
    }

    [Fact]
    public void PassesWithEveryOtherMod() => Assert.StartsWith("ALL PASSED",
        Report("--ce-withmods --ce-rnd --ce-mirage --mods MoreCompany,SuitTailor,CompanyRnD,Mirage,Remnants,GeneralImprovements"));

    [Fact]
    public void PassesWithRemnants() => Assert.StartsWith("ALL PASSED", Report("--ce-remnants --mods Remnants"));
}
