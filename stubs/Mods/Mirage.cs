// Stand-in for the Mirage mod: a voice-copying MimicPlayer on each masked enemy that comes, copying a
// player whose suit it wears; masked enemies on every moon, with its own limit on them.
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;

namespace Mirage
{
    [BepInPlugin("qwbarch.Mirage", "Mirage", "1.19.2")]
    public class Plugin : BaseUnityPlugin
    {
        static ConfigEntry<int> most, rarity;

        private void Awake()
        {
            most = Config.Bind("Masked", "MaxMaskedSpawns", 2, "The most masked enemies on a moon at once.");
            rarity = Config.Bind("Masked", "Rarity", 10, "How often masked enemies come inside, on moons that have none of their own.");
            var h = new Harmony("qwbarch.Mirage");
            h.Patch(AccessTools.Method(typeof(StartOfRound), "Start"), prefix: new HarmonyMethod(typeof(Plugin), nameof(Limit)));
            h.Patch(AccessTools.Method(typeof(MaskedPlayerEnemy), "Start"), prefix: new HarmonyMethod(typeof(Plugin), nameof(Voice)));
        }

        static bool Masked(EnemyType e) => e?.enemyPrefab != null && e.enemyPrefab.GetComponent<MaskedPlayerEnemy>() != null;

        /// <summary>Masked enemies come inside every moon, never more than its limit.</summary>
        static void Limit(StartOfRound __instance)
        {
            var mask = __instance.levels.SelectMany(l => l.Enemies).Select(e => e.enemyType).FirstOrDefault(Masked);
            foreach (var l in __instance.levels.Where(l => l.spawnEnemiesAndScrap && mask != null && !l.Enemies.Any(e => Masked(e.enemyType))))
                l.Enemies.Add(new SpawnableEnemyWithRarity(mask, rarity.Value));
            foreach (var e in __instance.levels.SelectMany(l => l.Enemies).Where(e => Masked(e.enemyType)))
                e.enemyType.MaxCount = most.Value;
        }

        static void Voice(MaskedPlayerEnemy __instance)
        {
            if (__instance.GetComponent<MimicPlayer>() == null) __instance.gameObject.AddComponent<MimicPlayer>();
        }
    }

    /// <summary>Who the mimic copies, voice and looks; nobody once reset.</summary>
    public class MimicPlayer : MonoBehaviour
    {
        public PlayerControllerB mimickingPlayer;

        private void Awake()
        {
            var mask = GetComponent<MaskedPlayerEnemy>();
            mimickingPlayer = StartOfRound.Instance.allPlayerScripts.FirstOrDefault(p => p != null && !p.isPlayerDead);
            if (mask == null || mimickingPlayer == null) return;
            mask.mimickingPlayer = mimickingPlayer;
            mask.SetSuit(mimickingPlayer.currentSuitID);
        }

        public void ResetMimicPlayer() => mimickingPlayer = null;
    }
}
