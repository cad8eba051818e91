// Stand-in for the Company R&D mod: gear of its own that it registers as items, a store whose entries
// are unlocked in its save, and the Api that tells what it carries, at what price, and what has charge.
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using LethalLib.Modules;
using Unity.Netcode;
using UnityEngine;

namespace CompanyRnD
{
    [BepInPlugin("solnebex.companyrnd", "Company R&D", "0.5.2")]
    [BepInDependency("evaisa.lethallib")]
    public class Plugin : BaseUnityPlugin
    {
        private void Awake()
        {
            foreach (var e in Store.Entries.Where(e => e.Own))
            {
                var prefab = NetworkPrefabs.CreateNetworkPrefab("CompanyRnD." + e.Id);
                prefab.layer = 6;
                prefab.AddComponent<BoxCollider>().size = new Vector3(0.5f, 0.3f, 0.8f);
                var item = ScriptableObject.CreateInstance<Item>();
                item.name = item.itemName = e.Name;
                item.requiresBattery = e.Battery;
                item.spawnPrefab = prefab;
                prefab.AddComponent<Gear>().itemProperties = item;
                NetworkPrefabs.RegisterNetworkPrefab(prefab);
                Items.RegisterItem(item);
            }
        }
    }

    /// <summary>A piece of its gear: its button does something while carried.</summary>
    public class Gear : GrabbableObject
    {
        private void Awake() => gameObject.hideFlags = HideFlags.None;
        public override void ItemActivate(bool used, bool buttonDown = true) => isBeingUsed = used;
    }

    public class Store
    {
        public class Entry
        {
            public string Id, Name;
            public int Price;
            public bool Own, Battery, Charge, Unlocked;
        }

        public static readonly List<Entry> Entries = new()
        {
            new() { Id = "shotgun", Name = "Shotgun", Price = 640, Unlocked = true },
            new() { Id = "radar", Name = "Pocket Radar", Price = 45, Own = true, Battery = true, Charge = true, Unlocked = true },
            new() { Id = "scare", Name = "Scare Horn", Price = 90, Own = true, Battery = true },
            new() { Id = "arc", Name = "Arc Rifle", Price = 350, Own = true, Battery = true, Charge = true },
            new() { Id = "freeze", Name = "Freeze Ray", Price = 800, Own = true, Battery = true, Charge = true },
        };

        /// <summary>Its save: what has been unlocked.</summary>
        public static readonly Store S = new();

        public Entry Progress(string id) => Entries.First(e => e.Id == id);
    }

    public static class Api
    {
        /// <summary>What its store sells now, or everything it carries.</summary>
        public static string[] GetCarriedGear(bool all) => Store.Entries.Where(e => all || e.Unlocked).Select(e => e.Name).ToArray();
        public static int GetPrice(string item) => Store.Entries.FirstOrDefault(e => e.Name == item)?.Price ?? 0;
        public static bool HasCharge(string item) => Store.Entries.FirstOrDefault(e => e.Name == item) is not { Battery: true, Charge: false };
    }
}
