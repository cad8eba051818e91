/*
 * Binds, once and on first use, two static methods and a constant from another plugin's API type,
 * found in that plugin's own assembly, then wraps them so callers get empty arrays or false
 * instead of exceptions. Available runs the lookup and reports whether Paint was bound.
 */
using System;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;

namespace CrewExpendable {
    // Reads suits out of Suit Tailor by reflection; our DLL doesn't care if theirs isn't there
    internal static class Tailor {
        private const string Id = "solnebex.suittailor";
        private static bool looked;
        private static Func<bool, string[]> designs;
        private static Func<Renderer, string, bool> paint;
        public static string SuitName { get; private set; }
        /// <summary>
        /// paint is bound last, so non-null means designs and SuitName were read before it.
        /// </summary>
        public static bool Available { get { Find(); return paint != null; } }

        private static void Find() {
            if (looked) return;
            looked = true;
            if (!Chainloader.PluginInfos.TryGetValue(Id, out PluginInfo info)) return;
            try {
                // Ask the assembly its own name - its DLL file can be called anything
                Type t = info.Instance.GetType().Assembly.GetType("SuitTailor.Api");
                if (t == null) {
                    Plugin.Log.LogInfo($"Suit Tailor {info.Metadata.Version} is too old to share its suits; bodies need 0.2.1 or later for them");
                    return;
                }
                designs = (Func<bool, string[]>)AccessTools.Method(t, "GetDesigns").CreateDelegate(typeof(Func<bool, string[]>));
                // GetRawConstantValue reads a const's literal from metadata and throws for a
                // non-constant field, which lands in the catch.
                SuitName = (string)AccessTools.Field(t, "SuitName").GetRawConstantValue();
                paint = (Func<Renderer, string, bool>)AccessTools.Method(t, "Paint").CreateDelegate(typeof(Func<Renderer, string, bool>));
                Plugin.Log.LogInfo($"Using Suit Tailor {info.Metadata.Version}'s suits on bodies");
            } catch (Exception error) {
                designs = null;
                paint = null;
                Plugin.Log.LogWarning($"Couldn't use Suit Tailor's suits: {error.Message}");
            }
        }

        public static string[] Designs(bool saved) {
            if (!Available) return new string[0];
            // A null array from the plugin becomes empty, so the result can always be enumerated.
            try { return designs(saved) ?? new string[0]; }
            catch (Exception error) { Plugin.Log.LogWarning($"Couldn't get Suit Tailor's suits: {error.Message}"); return new string[0]; }
        }

        public static bool Paint(Renderer r, string code) {
            // Null or empty code returns false without calling the plugin.
            if (!Available || string.IsNullOrEmpty(code)) return false;
            try { return paint(r, code); }
            catch (Exception error) { Plugin.Log.LogWarning($"Couldn't paint a Suit Tailor suit: {error.Message}"); return false; }
        }
    }
}
