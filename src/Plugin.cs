namespace CrewExpendable;

using BepInEx;
using HarmonyLib;
using UnityEngine;

/// <summary>
/// The dead left behind: bodies, notes and letters, with what they say true about the day.
/// </summary>
[BepInPlugin(Guid, Name, Version)]
[BepInDependency("evaisa.lethallib", BepInDependency.DependencyFlags.HardDependency)]
[BepInDependency("me.swipez.melonloader.morecompany", BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency("solnebex.suittailor", BepInDependency.DependencyFlags.SoftDependency)]
// Soft with the Remnants too: they're an option of this mod, which has to stand alone.
[BepInDependency("KawaiiBone.Remnants", BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency("qwbarch.Mirage", BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency("solnebex.companyrnd", BepInDependency.DependencyFlags.SoftDependency)]
public class Plugin : BaseUnityPlugin
{
    public const string Guid = "solnebex.crewexpendable";
    public const string Name = "Crew Expendable";
    public const string Version = "0.1.1";
    internal static BepInEx.Logging.ManualLogSource Log;
    internal static Cfg C;

    private void Awake()
    {
        // Log and C are static so other classes reach them through Plugin; they are set before any
        // other step here.
        Log = this.Logger;
        C = new Cfg(this.Config);
        CrewBody.Register();
        CrewNote.Register();
        var harmony = new Harmony(Guid);
        harmony.PatchAll(typeof(Plugin).Assembly);
        // Gets the same Harmony instance, after this assembly's own patches are in.
        RemnantsMod.Setup(harmony);
        var go = new GameObject("CrewExpendable.Runner");
        // DontDestroyOnLoad keeps the runner through scene loads. HideAndDontSave keeps it out of
        // the hierarchy and out of saved scenes.
        DontDestroyOnLoad(go);
        go.hideFlags = HideFlags.HideAndDontSave;
        SelfTest.Start(go.AddComponent<Runner>());
        Log.LogInfo($"{Name} {Version} loaded");
    }
}

/// <summary>A component that stays loaded, so it can run coroutines.</summary>
internal class Runner : MonoBehaviour { }
