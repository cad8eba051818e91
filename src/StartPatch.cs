/*
 * Runs the mod's setup calls as a Harmony postfix, after the game's StartOfRound.Start has
 * finished.
 */
using HarmonyLib;

namespace CrewExpendable;

[HarmonyPatch(typeof(StartOfRound), "Start")]
internal static class StartPatch
{
    private static void Postfix()
    {
        Net.Init();
        // Copies the game's body item metadata; it returns without change if StartOfRound.Instance
        // or its ragdoll prefab is missing.
        CrewBody.Borrow();
        CrewNote.Borrow();
        StartOfRound.Instance.StartCoroutine(Raise.Watch());
        LetterLog.Begin();
        Moons.AddSettings();
    }
}
