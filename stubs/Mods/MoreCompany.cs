// Stand-in for the MoreCompany mod: a registry of cosmetics (hats among them) built in code, that
// can be applied to a rig, cleared, shown or hidden, and its setting of disabled cosmetics.
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using MoreCompany.Cosmetics;
using UnityEngine;

namespace MoreCompany
{
    [BepInPlugin("me.swipez.melonloader.morecompany", "MoreCompany", "1.11.0")]
    public class MainClass : BaseUnityPlugin
    {
        public static ConfigEntry<string> disabledCosmetics;

        private void Awake()
        {
            disabledCosmetics = Config.Bind("Cosmetics", "Disabled Cosmetics", "", "Cosmetics that never show, by id, separated by commas.");
            var holder = new GameObject("MoreCompany.Cosmetics") { hideFlags = HideFlags.HideAndDontSave };
            holder.SetActive(false);
            foreach (var (id, type) in new[] {
                ("hat.cap", CosmeticType.HAT), ("hat.tophat", CosmeticType.HAT), ("hat.beanie", CosmeticType.HAT),
                ("glasses.round", CosmeticType.FACE), ("mask.clown", CosmeticType.FACE),
                ("badge.star", CosmeticType.CHEST), ("belt.tools", CosmeticType.HIP), ("tail.cat", CosmeticType.HIP) })
            {
                var go = new GameObject(id);
                go.transform.SetParent(holder.transform, false);
                var c = go.AddComponent<CosmeticInstance>();
                c.cosmeticId = id;
                c.cosmeticType = type;
                // Each cosmetic in this stub gets a mesh that has bounds but no vertices, and a
                // renderer with no material, so nothing is drawn. The mod's own cosmetics come
                // with modelled meshes and materials.
                go.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = id, bounds = new Bounds(Vector3.zero, Vector3.one * 0.3f) };
                go.AddComponent<MeshRenderer>();
                go.AddComponent<BoxCollider>().size = Vector3.one * 0.3f;
                CosmeticRegistry.cosmeticInstances[id] = c;
            }
        }
    }
}

namespace MoreCompany.Cosmetics
{
    public enum CosmeticType { HAT, WRIST, CHEST, R_LOWER_ARM, HIP, L_SHIN, R_SHIN, FACE }
    public enum ParentType { Player, Dead, Captain }

    public static class CosmeticRegistry
    {
        public static readonly Dictionary<string, CosmeticInstance> cosmeticInstances = new();
    }

    public class CosmeticInstance : MonoBehaviour
    {
        public string cosmeticId;
        public CosmeticType cosmeticType;
    }

    public class CosmeticApplication : MonoBehaviour
    {
        public ParentType parentType;
        public List<CosmeticInstance> spawnedCosmetics = new();
        public List<string> spawnedCosmeticsIds = new();

        public void ClearCosmetics()
        {
            foreach (var c in spawnedCosmetics) if (c != null) DestroyImmediate(c.gameObject);
            spawnedCosmetics.Clear();
            spawnedCosmeticsIds.Clear();
        }

        public void ApplyCosmetic(string cosmeticId, bool startEnabled)
        {
            if (!CosmeticRegistry.cosmeticInstances.TryGetValue(cosmeticId, out var prefab) || spawnedCosmeticsIds.Contains(cosmeticId)) return;
            var copy = Instantiate(prefab, transform, false);
            copy.gameObject.SetActive(startEnabled);
            spawnedCosmetics.Add(copy);
            spawnedCosmeticsIds.Add(cosmeticId);
        }

        /// <summary>The local player's own cosmetics are hidden from them; everyone else's show.</summary>
        public void UpdateAllCosmeticVisibilities(bool isLocalPlayer)
        {
            foreach (var c in spawnedCosmetics.Where(c => c != null)) c.gameObject.SetActive(!isLocalPlayer);
        }
    }
}
