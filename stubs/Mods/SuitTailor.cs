// Stand-in for the Suit Tailor mod: a suit of its own among the unlockables, preset designs made from
// patterns and colours, the host's saved designs from its settings, and painting a design on a renderer.
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace SuitTailor
{
    [BepInPlugin("solnebex.suittailor", "Suit Tailor", "0.2.1")]
    public class Plugin : BaseUnityPlugin
    {
        internal static ConfigEntry<string> Saved;

        private void Awake()
        {
            Saved = Config.Bind("Designs", "Saved", "saved:rust-stripes; saved:night-dots", "The host's saved designs, separated by semicolons.");
            new Harmony("solnebex.suittailor").Patch(AccessTools.Method(typeof(StartOfRound), "Start"),
                prefix: new HarmonyMethod(typeof(Plugin), nameof(AddSuit)));
        }

        static void AddSuit(StartOfRound __instance)
        {
            var list = __instance.unlockablesList.unlockables;
            if (list.Any(u => u.unlockableName == Api.SuitName)) return;
            list.Add(new UnlockableItem { unlockableName = Api.SuitName, suitMaterial = new Material(Shader.Find("HDRP/Lit")) { name = "TailoredSuit" }, alreadyUnlocked = true });
        }
    }

    public static class Api
    {
        public const string SuitName = "Tailored Suit";
        static readonly string[] patterns = { "plain", "stripes", "dots", "checks", "camo", "zigzag" };
        static readonly string[] colours = { "red", "orange", "yellow", "green", "teal", "blue", "purple", "pink", "grey", "black", "white", "brown", "olive", "navy", "gold", "rust", "cyan", "lime", "maroon", "sand" };
        static readonly Dictionary<string, Material> painted = new();

        /// <summary>The preset designs, and with saved the host's saved ones after them.</summary>
        public static string[] GetDesigns(bool saved) =>
            patterns.SelectMany(p => colours.Select(c => $"{p}-{c}"))
                .Concat(saved ? Plugin.Saved.Value.Split(';').Select(s => s.Trim()).Where(s => s != "") : Enumerable.Empty<string>()).ToArray();

        /// <summary>Puts a design on the renderer's material; an unknown code is refused.</summary>
        public static bool Paint(Renderer renderer, string code)
        {
            if (renderer == null || !GetDesigns(true).Contains(code)) return false;
            if (!painted.TryGetValue(code, out var m))
                painted[code] = m = new Material(renderer.sharedMaterial ?? new Material(Shader.Find("HDRP/Lit"))) { name = "SuitTailor " + code };
            renderer.sharedMaterial = m;
            return true;
        }
    }
}
