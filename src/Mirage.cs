/*
 * Detects another plugin by id and works with it only through type names and reflection, so no
 * compile-time reference is needed. The flags combine Installed with config settings, Silence
 * invokes a reset method on a component found by name, and Limit looks up an enemy type's spawn
 * cap across levels.
 */
using System;
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
using UnityEngine;
using static CrewExpendable.Plugin;

namespace CrewExpendable {
    // Talks to Mirage by reflection, so nothing breaks when it isn't installed
    internal static class Mirage {
        // Makes Installed report true without the plugin loaded
        internal static bool Pretend;
        public static bool DecidesLook => Installed && C.MirageLook.Value == LookFrom.Mirage;
        public static bool LimitsRaising => Installed && C.MirageLimit.Value;
        public static bool PicksMimics => Installed && !C.MirageLetters.Value;
        // Mirage's own voice-copying script on a mimic, if it has one
        internal static Component Copier(MaskedPlayerEnemy m) =>
            m.GetComponents<Component>().FirstOrDefault(x =>
                x != null && x.GetType().Name == "MimicPlayer" && (x.GetType().FullName ?? "").StartsWith("Mirage."));

        public static void Silence(MaskedPlayerEnemy m) {
            Component copier = Copier(m);
            MethodInfo silence = copier?.GetType().GetMethod("ResetMimicPlayer", Type.EmptyTypes);
            if (silence == null) {
                // Stays quiet under Pretend, where no copier is expected.
                if (Installed && !Pretend) Log.LogWarning("Couldn't find how to stop Mirage's voice on a raised body");
                return;
            }
            try { silence.Invoke(copier, null); }
            catch (Exception error) { Log.LogWarning($"Couldn't stop Mirage's voice on a raised body: {(error.InnerException ?? error).Message}"); }
        }

        /// <summary>
        /// Separate EnemyType objects sharing one non-null prefab count as the same kind.
        /// </summary>
        public static bool SameKind(EnemyType a, EnemyType b) =>
            a != null && b != null && (a == b ||
            (a.enemyPrefab != null && a.enemyPrefab == b.enemyPrefab));

        public static int Limit(EnemyType mimic) {
            SelectableLevel level = StartOfRound.Instance.currentLevel;
            // The current level is searched before all levels; the first matching spawn entry's
            // type supplies MaxCount, else the given type's own.
            return (new[] { level }.Concat(StartOfRound.Instance.levels)
                .Where(l => l?.Enemies != null)
                .SelectMany(l => l.Enemies)
                .FirstOrDefault(e => SameKind(e?.enemyType, mimic))?.enemyType ?? mimic).MaxCount;
        }
        public static bool Installed => Pretend || Chainloader.PluginInfos.ContainsKey("qwbarch.Mirage");
    }
}
