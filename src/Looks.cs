using System;
using System.Collections.Generic;
using System.Linq;
using Unity.Netcode;
using UnityEngine;
using Object = UnityEngine.Object;
using Random = System.Random;

namespace CrewExpendable;

internal static class Looks
{
    // The look a body's seed gives it -- flies, suit, Tailor design, body kind and cosmetics -- the same
    // on every client.
    public static BodyLook Choose(int seed)
    {
        // Nothing here reads any other random source, so the same seed gives the same look
        // everywhere.
        var rng = new Random(seed);
        var cfg = Plugin.C;

        var look = new BodyLook { Seed = seed };
        // All seven draws are made in a fixed order whatever the settings. Cosmetics draw from rng
        // after them, so those draws never shift.
        double flyRoll = rng.NextDouble(), heavyRoll = rng.NextDouble(), pick = rng.NextDouble();
        double kindRoll = rng.NextDouble(), designRoll = rng.NextDouble(), designPick = rng.NextDouble();
        double cosmeticRoll = rng.NextDouble();
        // flies first: the seed draw above is the one every client and every concurrent lookup makes the same way.
        look.Flies = flyRoll >= cfg.FliesChance.Value ? 0 : heavyRoll < cfg.HeavyFliesChance.Value ? 2 : 1;

        var banned = GearTable.Names(cfg.BannedSuits.Value);
        if (Tailor.Available) banned.Add(GearTable.Norm(Tailor.SuitName));
        // Distinct and ordinally sorted, so the index lands on the same suit for clients with the
        // same unlocks and settings.
        var suits = (StartOfRound.Instance.unlockablesList?.unlockables ?? new List<UnlockableItem>())
            .Where(u => u != null && u.suitMaterial != null && !banned.Contains(GearTable.Norm(u.unlockableName))
                && (cfg.LockedSuits.Value || u.alreadyUnlocked || u.hasBeenUnlockedByPlayer))
            .Select(u => u.unlockableName).Distinct().OrderBy(n => n, StringComparer.Ordinal).ToList();
        // pick is below 1, so the index stays below Count.
        if (suits.Count > 0) look.Suit = suits[(int)(pick * suits.Count)];

        if (designRoll < cfg.TailorChance.Value)
        {
            var designs = Tailor.Designs(cfg.SavedSuits.Value);
            if (designs.Length > 0) look.Tailor = designs[(int)(designPick * designs.Length)];
        }

        var kinds = StartOfRound.Instance.playerRagdolls; int seededKind = GearTable.KindInSeed(seed);
        var unusual = Unusual();                // the whole body models, past the crewmate at 0
        // A kind carried in the seed wins if it's 0 or one of the unusual models. Otherwise the
        // kind roll is rescaled past PlainChance. With PlainChance 0.5, kindRoll 0.75 and 4
        // models, that gives unusual[2].
        look.Kind = seededKind == 0 || unusual.Contains(seededKind) ? seededKind
            : unusual.Count == 0 || kindRoll < cfg.PlainChance.Value ? 0
            : unusual[(int)((kindRoll - cfg.PlainChance.Value) / (1 - cfg.PlainChance.Value) * unusual.Count)];

        if (cosmeticRoll < cfg.CosmeticsChance.Value)
            look.Cosmetics = Cosmetics.Choose(rng, cfg.MaxCosmetics.Value, !Headless(kinds[look.Kind]));
        return look;
    }

    // The whole body models, by index into playerRagdolls past the crewmate at 0; none while variants are off.
    public static List<int> Unusual()
    {
        var kinds = StartOfRound.Instance.playerRagdolls;
        // Indices 1 to Count - 1, skipping the crewmate at 0; empty when there are no others.
        return Plugin.C.Variants.Value
            ? Enumerable.Range(1, Math.Max(0, kinds.Count - 1)).Where(i => Whole(kinds[i])).ToList()
            : new List<int>();
    }

    // A head with no body underneath it, told by its name or by its DeadBodyInfo.
    public static bool Headless(GameObject kind) =>
        kind != null && (kind.name.Contains("Head") || kind.name.Contains("Spring")
            || kind.GetComponent<DeadBodyInfo>()?.detachedHead == true);

    // Whether a drop of this kind may rise: any body while RaiseAnyBody is on; otherwise never a detached
    // head or a sliced body, and only one that wears the player's suit.
    public static bool CanRise(int kind)
    {
        var kinds = StartOfRound.Instance.playerRagdolls;
        var prefab = kind >= 0 && kind < kinds.Count ? kinds[kind] : null;
        if (prefab == null) return false;
        if (!Plugin.C.RaiseAnyBody.Value)
            return !Headless(prefab) && !prefab.name.Contains("Slice")
                && (prefab.GetComponent<DeadBodyInfo>()?.setMaterialToPlayerSuit ?? true);
        return true;
    }

    // A whole body model: it has a DeadBodyInfo, isn't a mask, and has a skinned mesh and at least
    // eight rigidbodies.
    private static bool Whole(GameObject kind) =>
        kind != null && kind.GetComponent<DeadBodyInfo>() != null && !kind.name.Contains("Mask")
        && kind.GetComponentInChildren<SkinnedMeshRenderer>(true) != null
        && kind.GetComponentsInChildren<Rigidbody>(true).Length >= 8;

    // Paints the model's body in its look, unless its kind keeps a material of its own.
    public static void Dress(GameObject model, BodyLook look)
    {
        var kinds = StartOfRound.Instance.playerRagdolls;
        // The kind is clamped so an out-of-range one reads a real prefab.
        var body = kinds[Mathf.Clamp(look.Kind, 0, kinds.Count - 1)]?.GetComponent<DeadBodyInfo>();
        if (body != null && !body.setMaterialToPlayerSuit) return;   // this kind keeps its own material
        var ragdoll = model.GetComponentInChildren<SkinnedMeshRenderer>(true);
        if (ragdoll != null) Paint(ragdoll, look);
    }

    // Paints one body in the dress its seed names: the suit first, then the Tailor's cut over it -- so a
    // design always comes off the base it belongs to.
    public static void Paint(Renderer skin, BodyLook look)
    {
        var unlockables = StartOfRound.Instance.unlockablesList.unlockables;
        var suit = unlockables.FirstOrDefault(u => u != null && u.suitMaterial != null && u.unlockableName == look.Suit);
        if (suit != null) skin.sharedMaterial = suit.suitMaterial;
        Tailor.Paint(skin, look.Tailor);
    }

    public static void AddFlies(GameObject model, Transform[] parts, int amount)
    {
        if (amount <= 0) return;
        // Borrowed at run time from an item that ships them -- a version without flies at all gives the
        // plain body.
        var flies = StartOfRound.Instance.allItemsList.itemsList.Select(i => i?.spawnPrefab?.GetComponent<RandomFlyParticle>())
            .FirstOrDefault(f => f != null);
        // An amount of 2 or more takes the heavy flies when the item has them.
        var prefab = flies == null ? null : amount >= 2 && flies.badFlyPrefab != null ? flies.badFlyPrefab : flies.flyPrefab;
        if (prefab == null) { Plugin.Log.LogWarning("No fly effect found in this version of the game"); return; }

        var part = parts != null && parts.Length > 0 ? parts[0] : model.transform;
        var swarm = Object.Instantiate(prefab, part.position, Quaternion.identity, part);
        swarm.name = "Flies";
        var skin = model.GetComponentInChildren<SkinnedMeshRenderer>(true);
        foreach (var p in swarm.GetComponentsInChildren<ParticleSystem>(true))
        {
            var shape = p.shape;
            // Flies shaped to a mesh are moved onto the body's skinned mesh so they follow its
            // pose.
            if (skin != null && shape.shapeType == ParticleSystemShapeType.MeshRenderer)
            { shape.shapeType = ParticleSystemShapeType.SkinnedMeshRenderer; shape.skinnedMeshRenderer = skin; }
        }
        var audio = swarm.GetComponentInChildren<AudioSource>();
        // Pitch and volume come from Unity's unseeded random, so they differ between clients.
        if (audio != null) { audio.pitch = UnityEngine.Random.Range(0.9f, 1.5f); audio.volume = UnityEngine.Random.Range(0.5f, 1f); audio.Play(); }
    }
}
