/*
 * Finds another plugin through BepInEx's chainloader once, binds three static methods of its API
 * type as delegates, and wraps them so a missing plugin or a throwing call falls back instead of
 * failing. Available starts the lookup; Gear lists the gear ids the config allows, with prices,
 * and HasCharge defaults to true.
 */
using System;
using System.Collections.Generic;
using BepInEx.Bootstrap;
using HarmonyLib;

namespace CrewExpendable {
    // Reads Company R&D's gear by reflection, so its absence quietly means no gear
    internal static class CompanyRnDMod {
        private const string Id = "solnebex.companyrnd";
        /// <summary>
        /// Set before the search, so an absent or broken plugin is looked for only once; nothing
        /// resets it.
        /// </summary>
        private static bool looked;
        private static Func<bool, string[]> carried;
        private static Func<string, int> price;
        private static Func<string, bool> hasCharge;
        /// <summary>
        /// hasCharge is bound last and the catch clears all three, so non-null means every delegate
        /// bound.
        /// </summary>
        public static bool Available { get { Find(); return hasCharge != null; } }

        private static void Find() {
            if (looked) return;
            looked = true;
            if (!Chainloader.PluginInfos.TryGetValue(Id, out var info)) return;
            try {
                // Ask the assembly its own name - its DLL file can be called anything
                Type t = info.Instance.GetType().Assembly.GetType("CompanyRnD.Api");
                if (t == null) {
                    Plugin.Log.LogInfo($"Company R&D {info.Metadata.Version} is too old to share its gear; 0.5.2 or later is needed to find it by bodies");
                    return;
                }
                carried = (Func<bool, string[]>)AccessTools.Method(t, "GetCarriedGear").CreateDelegate(typeof(Func<bool, string[]>));
                price = (Func<string, int>)AccessTools.Method(t, "GetPrice").CreateDelegate(typeof(Func<string, int>));
                hasCharge = (Func<string, bool>)AccessTools.Method(t, "HasCharge").CreateDelegate(typeof(Func<string, bool>));
                Plugin.Log.LogInfo($"Using Company R&D {info.Metadata.Version}'s gear");
            } catch (Exception error) {
                carried = null; price = null; hasCharge = null;
                Plugin.Log.LogWarning($"Couldn't use Company R&D's gear: {error.Message}");
            }
        }

        // Every gear item a body might be found carrying, with its price. Empty unless the
        // config turns it on and R&D is loaded.
        public static Dictionary<string, int> Gear() {
            var list = new Dictionary<string, int>();
            if (Plugin.C.RnDGear.Value == RnDGear.None || !Available) return list;
            try {
                // RnDGear.All passes true; any other non-None setting passes false.
                foreach (string id in carried(Plugin.C.RnDGear.Value == RnDGear.All))
                    list[id] = price(id);
            } catch (Exception error) {
                // Drops entries added before the failure, so callers get all the gear or none.
                list.Clear();
                Plugin.Log.LogWarning($"Couldn't get Company R&D's gear: {error.Message}");
            }
            return list;
        }

        public static bool HasCharge(string item) {
            // With no plugin, or when the call throws, the answer is true.
            if (!Available) return true;
            try { return hasCharge(item); }
            catch (Exception error) { Plugin.Log.LogWarning($"Couldn't ask Company R&D about {item}: {error.Message}"); return true; }
        }
    }
}
