// Stand-in for LethalLib: network prefabs made in code, and items that join the game's item list
// when the round starts (in no moon's scrap list).
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;

namespace LethalLib
{
    [BepInPlugin("evaisa.lethallib", "LethalLib", "0.16.2")]
    public class Plugin : BaseUnityPlugin
    {
        private void Awake() =>
            new Harmony("evaisa.lethallib").Patch(AccessTools.Method(typeof(StartOfRound), "Start"),
                prefix: new HarmonyMethod(typeof(Modules.Items), nameof(Modules.Items.AddToRound)));
    }
}

namespace LethalLib.Modules
{
    public static class NetworkPrefabs
    {
        static GameObject holder;
        internal static readonly List<GameObject> Registered = new();

        /// <summary>A hidden prefab, kept out of the scene, with a NetworkObject.</summary>
        public static GameObject CreateNetworkPrefab(string name)
        {
            if (holder == null)
            {
                holder = new GameObject("LethalLib.Prefabs") { hideFlags = HideFlags.HideAndDontSave };
                holder.SetActive(false);
            }
            var prefab = new GameObject(name) { hideFlags = HideFlags.HideAndDontSave };
            prefab.transform.SetParent(holder.transform, false);
            prefab.AddComponent<NetworkObject>().PrefabName = name;
            return prefab;
        }

        public static void RegisterNetworkPrefab(GameObject prefab)
        {
            if (!Registered.Contains(prefab)) Registered.Add(prefab);
        }
    }

    public static class Items
    {
        static readonly List<Item> registered = new();

        public static void RegisterItem(Item item) { if (!registered.Contains(item)) registered.Add(item); }

        internal static void AddToRound(StartOfRound __instance)
        {
            foreach (var item in registered)
                if (!__instance.allItemsList.itemsList.Contains(item)) __instance.allItemsList.itemsList.Add(item);
            var nm = NetworkManager.Singleton;
            // Registered prefabs join the manager's list here, when a round starts, where
            // LethalLib adds them when the game's network manager starts.
            if (nm != null) foreach (var p in NetworkPrefabs.Registered) if (!nm.Prefabs.Contains(p)) nm.Prefabs.Add(p);
        }
    }
}
