// Stand-in for the Remnants mod: at each landing it spawns scrap copies of store items at spots inside
// (nearly flat, where they take a battery) and then bodies of its own there, each with the suit it
// was saved with. Version 1.4.4 and a later
// one whose plugin is laid out differently, which the mod's settings don't know.
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using HarmonyLib;
using LethalLib.Modules;
using Remnants.Behaviours;
using Unity.Netcode;
using UnityEngine;

namespace Remnants
{
    [BepInPlugin("KawaiiBone.Remnants", "Remnants", "1.4.4")]
    [BepInDependency("evaisa.lethallib")]
    public class Plugin : BaseUnityPlugin
    {
        public static Plugin Instance;
        public SpawnBodiesBehaviour SpawningBodyBeh = new();
        public SpawnRemnantItemsBehaviour SpawnRemnantItemsBeh = new();

        private void Awake()
        {
            Instance = this;
            Landing.Setup(SpawnRemnantItemsBeh, SpawningBodyBeh);
        }
    }

    [BepInPlugin("KawaiiBone.Remnants", "Remnants", "1.5.0")]
    [BepInDependency("evaisa.lethallib")]
    public class Later : BaseUnityPlugin
    {
        internal readonly (SpawnRemnantItemsBehaviour, SpawnBodiesBehaviour) behaviours = (new(), new());
        private void Awake() => Landing.Setup(behaviours.Item1, behaviours.Item2);
    }

    /// <summary>Its step at each landing, after the interior is built.</summary>
    internal static class Landing
    {
        static SpawnRemnantItemsBehaviour items;
        static SpawnBodiesBehaviour bodies;

        internal static void Setup(SpawnRemnantItemsBehaviour i, SpawnBodiesBehaviour b)
        {
            items = i;
            bodies = b;
            foreach (var name in new[] { "DefaultBody", "SlicedBody" }) SpawnBodiesBehaviour.Prefabs.Add(Body(name));
            new Harmony("KawaiiBone.Remnants").Patch(AccessTools.Method(typeof(RoundManager), nameof(RoundManager.GeneratedFloorPostProcessing)),
                postfix: new HarmonyMethod(typeof(Landing), nameof(Step)));
        }

        static GameObject Body(string name)
        {
            var prefab = NetworkPrefabs.CreateNetworkPrefab("Remnants." + name);
            prefab.layer = 6;
            // Each body in this stub is only a network prefab with a box collider, a suit holder
            // and a grab component, with no mesh or renderer, so nothing is drawn. The two names
            // differ only in their prefab and item names. The mod's own bodies are modelled
            // corpses.
            prefab.AddComponent<BoxCollider>().size = new Vector3(0.9f, 0.4f, 0.9f);
            prefab.AddComponent<BodySuitBehaviour>();
            var item = ScriptableObject.CreateInstance<Item>();
            item.name = item.itemName = "Body";
            item.isScrap = true;
            item.minValue = 10;
            item.maxValue = 40;
            item.spawnPrefab = prefab;
            prefab.AddComponent<PhysicsProp>().itemProperties = item;
            NetworkPrefabs.RegisterNetworkPrefab(prefab);
            Items.RegisterItem(item);
            return prefab;
        }

        static void Step(RoundManager __instance)
        {
            if (!__instance.IsServer) return;
            items.SpawnRemnantItems(__instance);
            bodies.SpawnBodiesOnPositions(items.BodySpawnPositions, false);
        }
    }
}

namespace Remnants.Behaviours
{
    public class BodySuitBehaviour : NetworkBehaviour
    {
        public int suitIndex;
        private void Awake() => gameObject.hideFlags = HideFlags.None;
        public int saveSuitIndex => suitIndex;
    }

    public class SpawnRemnantItemsBehaviour
    {
        public List<Vector3> BodySpawnPositions { get; } = new();

        /// <summary>Scrap copies of store items at a few spots inside; the spots are kept for the bodies.</summary>
        public void SpawnRemnantItems(RoundManager rm)
        {
            BodySpawnPositions.Clear();
            var store = Object.FindObjectOfType<Terminal>()?.buyableItemsList ?? new Item[0];
            var rng = new System.Random(StartOfRound.Instance.randomMapSeed + 11);
            var nodes = rm.insideAINodes;
            for (int i = 0; i < 4 && store.Length > 0 && nodes.Length > 0; i++)
            {
                var at = nodes[rng.Next(nodes.Length)].transform.position;
                BodySpawnPositions.Add(at);
                var kind = store[rng.Next(store.Length)];
                var copy = Object.Instantiate(kind);
                copy.name = kind.name;
                copy.isScrap = true;
                var go = Object.Instantiate(kind.spawnPrefab, at + new Vector3(0.8f, 0.3f, 0), Quaternion.identity, rm.spawnedScrapContainer);
                var g = go.GetComponent<GrabbableObject>();
                g.itemProperties = copy;
                g.fallTime = 0;
                go.GetComponent<NetworkObject>().Spawn();
                g.SetScrapValue(rng.Next(8, 30));
                // What's left behind is nearly flat.
                if (copy.requiresBattery) g.insertedBattery = new Battery(false, (float)rng.NextDouble() * 0.1f);
            }
        }
    }

    public class SpawnBodiesBehaviour
    {
        internal static readonly List<GameObject> Prefabs = new();

        /// <summary>One of its bodies at each spot, in a suit.</summary>
        public void SpawnBodiesOnPositions(List<Vector3> positions, bool fromOthers)
        {
            var unlockables = StartOfRound.Instance.unlockablesList.unlockables;
            var suits = Enumerable.Range(0, unlockables.Count).Where(i => unlockables[i].suitMaterial != null).ToList();
            foreach (var at in positions.ToList())
            {
                var prefab = Prefabs[Random.Range(0, Prefabs.Count)];
                var go = Object.Instantiate(prefab, at + Vector3.up * 0.3f, Quaternion.identity, RoundManager.Instance.spawnedScrapContainer);
                go.GetComponent<BodySuitBehaviour>().suitIndex = suits[Random.Range(0, suits.Count)];
                go.GetComponent<GrabbableObject>().fallTime = 0;
                go.GetComponent<NetworkObject>().Spawn();
                go.GetComponent<GrabbableObject>().SetScrapValue(Random.Range(10, 41));
            }
        }
    }
}
