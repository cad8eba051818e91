using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using BepInEx.Bootstrap;
using MoreCompany.Cosmetics;
using UnityEngine;

namespace CrewExpendable {
    // Dresses bodies in MoreCompany's own gear. We read its registry and drive what it
    // exports, so whatever cosmetics pack someone has installed is what bodies wear.
    internal static class Cosmetics {
        public static bool Available => Chainloader.PluginInfos.ContainsKey("me.swipez.melonloader.morecompany");

        public static List<string> Choose(System.Random rng, int max, bool hats = true) {
            // A guard is needed because Inner.Choose always picks at least one piece. Without it,
            // max 0 would still dress the body.
            if (!Available || max <= 0) return new List<string>();
            try { return Inner.Choose(rng, max, hats); }
            catch (Exception e) { Plugin.Log.LogWarning($"Couldn't choose MoreCompany cosmetics: {e.Message}"); return new List<string>(); }
        }

        public static void Wear(GameObject body, List<string> ids) {
            if (!Available || ids == null || ids.Count == 0) return;
            try { Inner.Wear(body, ids); }
            catch (Exception e) { Plugin.Log.LogWarning($"Couldn't put MoreCompany cosmetics on a body: {e.Message}"); }
        }

        public static void WearMimic(MaskedPlayerEnemy mimic, List<string> ids) {
            if (!Available || mimic == null) return;
            // Null becomes an empty list, so a mimic already wearing cosmetics gets them cleared.
            try { Inner.WearMimic(mimic, ids ?? new List<string>()); }
            catch (Exception e) { Plugin.Log.LogWarning($"Couldn't put MoreCompany cosmetics on a raised body: {e.Message}"); }
        }

        // Inner holds the MoreCompany types, so the outer class only ever mentions GameObject
        // and can run without it - the MethodImpl keeps their names resolving there
        public static int Count() { if (!Available) return 0; return Inner.Count(); }
        /// <summary>
        /// Unity's bool check also treats a destroyed body as missing.
        /// </summary>
        public static int Colliders(GameObject body) { if (!Available || !body) return 0; return Inner.Colliders(body); }
        public static int Hats(GameObject body) { if (!Available || !body) return 0; return Inner.Hats(body); }
        public static int Worn(GameObject body, bool showing = false) { if (!Available || !body) return 0; return Inner.Worn(body, showing); }

        private static class Inner {
            [MethodImpl(MethodImplOptions.NoInlining)] // Cosmetics lives in MoreCompany.dll
            public static int Count() => CosmeticRegistry.cosmeticInstances.Count;

            // Everything the worn cosmetics carry that collides with the world, including on
            // children of their models
            [MethodImpl(MethodImplOptions.NoInlining)]
            public static int Colliders(GameObject body) {
                // Passing true includes inactive children.
                CosmeticApplication app = body.GetComponentInChildren<CosmeticApplication>(true);
                if (app == null) return 0;
                return app.spawnedCosmetics.Where(c => c != null)
                    .Sum(c => c.GetComponentsInChildren<Collider>(true).Length);
            }
            [MethodImpl(MethodImplOptions.NoInlining)]
            public static int Hats(GameObject body) {
                CosmeticApplication app = body.GetComponentInChildren<CosmeticApplication>(true);
                if (app == null) return 0;
                return app.spawnedCosmetics.Count(c => c != null && c.cosmeticType == CosmeticType.HAT);
            }

            // Worn at all, or worn and still showing
            [MethodImpl(MethodImplOptions.NoInlining)]
            public static int Worn(GameObject body, bool showing) {
                CosmeticApplication a = body.GetComponentInChildren<CosmeticApplication>(true);
                // With showing false, every spawned piece counts, hidden or not.
                return a == null ? 0 : a.spawnedCosmetics.Count(c => c != null && (!showing || c.gameObject.activeInHierarchy));
            }

            [MethodImpl(MethodImplOptions.NoInlining)] // A picker that hard-names a type in another mod fails to load without it
            public static List<string> Choose(System.Random rng, int max, bool hats) {
                // The disabled list is comma-separated. Blanks are dropped, and a missing setting
                // disables nothing.
                HashSet<string> off = new HashSet<string>(
                    (MoreCompany.MainClass.disabledCosmetics?.Value ?? "")
                        .Split(',').Select(s => s.Trim()).Where(s => s != ""));
                // One per kind, one kind at a time, so pieces never stack in the same slot
                List<List<string>> kinds = CosmeticRegistry.cosmeticInstances
                    .Where(c => c.Value != null && !off.Contains(c.Key) && (hats || c.Value.cosmeticType != CosmeticType.HAT))
                    .GroupBy(c => c.Value.cosmeticType)
                    .OrderBy(g => (int)g.Key)
                    .Select(g => g.Select(c => c.Key).OrderBy(k => k, StringComparer.Ordinal).ToList()).ToList();
                var ids = new List<string>();
                // The count is 1 to max, capped by the number of kinds. With max 3 and two kinds,
                // a roll of 3 still yields two pieces.
                for (int count = 1 + rng.Next(max); count > 0 && kinds.Count > 0; count--) {
                    int i = rng.Next(kinds.Count);
                    ids.Add(kinds[i][rng.Next(kinds[i].Count)]);
                    // Removing the kind makes sure no slot gets a second piece.
                    kinds.RemoveAt(i);
                }
                return ids;
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            public static void Wear(GameObject body, List<string> ids) {
                // Only the body itself is searched here, while the counters above search its
                // children too.
                CosmeticApplication app = body.GetComponent<CosmeticApplication>() ?? body.AddComponent<CosmeticApplication>();
                app.parentType = ParentType.Dead;
                // Clear first so a new look replaces the old one instead of adding to it.
                app.ClearCosmetics();
                foreach (string id in ids)
                    if (CosmeticRegistry.cosmeticInstances.ContainsKey(id)) app.ApplyCosmetic(id, false);
                // Only the spawned copies lose their colliders; the ones in the registry keep theirs
                foreach (Collider c in app.spawnedCosmetics.Where(c => c != null)
                                          .SelectMany(c => c.GetComponentsInChildren<Collider>(true)))
                    UnityEngine.Object.DestroyImmediate(c);
                // Only the freshly spawned pieces are scaled. A piece of size 1 ends up 0.38.
                foreach (CosmeticInstance c in app.spawnedCosmetics)
                    if (c != null) c.transform.localScale *= 0.38f; // Cosmetics dwarf small bodies
                app.UpdateAllCosmeticVisibilities(false);
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            public static void WearMimic(MaskedPlayerEnemy mimic, List<string> ids) {
                // A mimic without this rig path is left as it is.
                Transform rig = mimic.transform.Find("ScavengerModel")?.Find("metarig");
                if (rig == null) return;
                // Unknown ids are dropped before the comparison below, so a stale id can't force a
                // re-dress on every call.
                List<string> valid = ids.Where(CosmeticRegistry.cosmeticInstances.ContainsKey).ToList();
                CosmeticApplication app = rig.GetComponent<CosmeticApplication>();
                if (app == null && valid.Count == 0) return; // Cosmetics off - leave it bare
                // Only when something changed
                if (app != null && app.spawnedCosmeticsIds.SequenceEqual(valid)) return;
                if (app == null) app = rig.gameObject.AddComponent<CosmeticApplication>();
                // Mimics use Captain, where bodies use Dead.
                app.parentType = ParentType.Captain;
                app.ClearCosmetics();
                foreach (string id in valid)
                    app.ApplyCosmetic(id, false);
                foreach (CosmeticInstance c in app.spawnedCosmetics)
                    if (c != null) c.transform.localScale *= 0.38f; // Cosmetics dwarf small bodies
                app.UpdateAllCosmeticVisibilities(false);
                // Refresh the mimic's renderer lists so they include the new cosmetics
                mimic.skinnedMeshRenderers = mimic.GetComponentsInChildren<SkinnedMeshRenderer>();
                mimic.meshRenderers = mimic.GetComponentsInChildren<MeshRenderer>();
            }
        }
    }
}
