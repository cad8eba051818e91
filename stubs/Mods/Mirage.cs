// Stand-in for the Mirage mod: a voice-copying MimicPlayer on each masked enemy that comes, copying a
// player whose suit it wears, and its own limit on masked enemies, set on every moon's mask.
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
        static ConfigEntry<int> most;

        private void Awake()
        {
            most = Config.Bind("Masked", "MaxMaskedSpawns", 2, "The most masked enemies on a moon at once.");
            var h = new Harmony("qwbarch.Mirage");
            h.Patch(AccessTools.Method(typeof(StartOfRound), "Start"), prefix: new HarmonyMethod(typeof(Plugin), nameof(Limit)));
            h.Patch(AccessTools.Method(typeof(MaskedPlayerEnemy), "Start"), prefix: new HarmonyMethod(typeof(Plugin), nameof(Voice)));
        }

        static void Limit(StartOfRound __instance)
        {
            foreach (var e in __instance.levels.SelectMany(l => l.Enemies).Where(e => e.enemyType.enemyPrefab?.GetComponent<MaskedPlayerEnemy>() != null))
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
