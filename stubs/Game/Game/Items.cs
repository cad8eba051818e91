// Stand-in for the game's items: Item, GrabbableObject and its kinds, batteries, scan nodes, bodies
// and the fly effect. Items fall to the floor under them, follow their holder, count as found on a
// first hold and keep their scrap value on their scan node.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

public class ItemGroup : ScriptableObject { }

public class Item : ScriptableObject
{
    public string itemName;
    public int itemId;
    public GameObject spawnPrefab;
    public bool isScrap, twoHanded, twoHandedAnimation, canBeGrabbedBeforeGameStart, itemSpawnsOnGround = true;
    public bool saveItemVariable, requiresBattery, syncUseFunction;
    public int minValue, maxValue, creditsWorth;
    public float weight = 1, grabAnimationTime, verticalOffset;
    public string grabAnim;
    public Vector3 positionOffset, rotationOffset, restingRotation;
    public string[] toolTips;
    public Mesh[] meshVariants;
    public Material[] materialVariants;
    public AudioClip[] clinkAudios;
    public List<ItemGroup> spawnPositionTypes;
    public Sprite itemIcon;
    public AudioClip grabSFX, dropSFX, pocketSFX;
}

public class Battery
{
    public bool empty;
    public float charge;
    public Battery(bool isEmpty, float newCharge) { empty = isEmpty; charge = newCharge; }
}

public class ScanNodeProperties : MonoBehaviour
{
    public string headerText, subText;
    public int nodeType, minRange, maxRange, scrapValue;
    public bool requiresLineOfSight;
}

public class GrabbableObject : NetworkBehaviour
{
    public Item itemProperties;
    public bool grabbable = true, grabbableToEnemies = true;
    public Renderer mainObjectRenderer;
    public float fallTime = 1;
    public bool hasHitGround, reachedFloorTarget;
    public Vector3 startFallingPosition, targetFloorPosition;
    public bool isHeld, isPocketed, isHeldByEnemy, isInShipRoom, isInElevator, isInFactory = true, deactivated, isBeingUsed;
    public int scrapValue;
    public bool scrapPersistedThroughRounds, hasBeenHeld;
    public PlayerControllerB playerHeldBy;
    public Battery insertedBattery;

    public virtual void Start()
    {
        if (itemProperties != null && itemProperties.requiresBattery && insertedBattery == null) insertedBattery = new Battery(false, 1);
        if (itemProperties == null || itemProperties.itemSpawnsOnGround) FallToGround();
        else { fallTime = 1; hasHitGround = reachedFloorTarget = true; targetFloorPosition = transform.localPosition; }
    }

    public virtual void Update()
    {
        if (isHeld) return;
        if (fallTime < 1)
        {
            reachedFloorTarget = false;
            fallTime = Mathf.Min(1, fallTime + Time.deltaTime * 2);
            transform.localPosition = Vector3.Lerp(startFallingPosition, targetFloorPosition, fallTime);
            if (fallTime >= 1) hasHitGround = true;
        }
        else if (!reachedFloorTarget)
        {
            reachedFloorTarget = true;
            transform.localPosition = targetFloorPosition;
        }
    }

    /// <summary>A held item follows its holder's hands.</summary>
    public virtual void LateUpdate()
    {
        // The item is placed at a fixed offset from the holder's own transform here; in the game
        // it follows the holding player's item holder transform.
        if (!isHeld || playerHeldBy == null) return;
        var hands = playerHeldBy.transform;
        transform.position = hands.position + hands.rotation * (new Vector3(0, 1.1f, 0.45f) + (itemProperties?.positionOffset ?? Vector3.zero));
        transform.rotation = hands.rotation;
    }

    /// <summary>Down to the floor under it: a ray down, the floor point plus the item's vertical offset, in the parent's space.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void FallToGround(bool randomizeRotation = false, bool justSpawned = false)
    {
        fallTime = 0;
        var from = transform.position;
        var floor = Physics.Raycast(from, Vector3.down, out var hit, 80, 268437760, QueryTriggerInteraction.Ignore)
            ? hit.point + Vector3.up * (itemProperties?.verticalOffset ?? 0) : from;
        startFallingPosition = transform.parent != null ? transform.parent.InverseTransformPoint(from) : from;
        targetFloorPosition = transform.parent != null ? transform.parent.InverseTransformPoint(floor) : floor;
    }

    /// <summary>Taken in hand; a first hold counts a scrap item as found.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void EquipItem()
    {
        isPocketed = false;
        if (hasBeenHeld) return;
        hasBeenHeld = true;
        if (itemProperties != null && itemProperties.isScrap && !isInShipRoom && RoundManager.Instance != null)
            RoundManager.Instance.valueOfFoundScrapItems += scrapValue;
    }

    public virtual void PocketItem() => isPocketed = true;
    public virtual void DiscardItem() { }
    public virtual void ItemActivate(bool used, bool buttonDown = true) { }

    public void UseItemOnClient(bool buttonDown = true)
    {
        if (!isHeld || isPocketed || itemProperties == null) return;
        if (itemProperties.requiresBattery && (insertedBattery == null || insertedBattery.empty)) return;
        if (buttonDown) isBeingUsed = !isBeingUsed;
        ItemActivate(isBeingUsed, buttonDown);
    }

    public void SetScrapValue(int setValueTo)
    {
        scrapValue = setValueTo;
        var node = GetComponentInChildren<ScanNodeProperties>(true);
        if (node == null) return;
        node.scrapValue = setValueTo;
        node.subText = $"Value: ${setValueTo}";
    }

    public virtual int GetItemDataToSave() => 0;
    public virtual void LoadItemSaveData(int saveData) { }

    /// <summary>
    /// Here this is a plain method that runs on whatever game calls it: it sets the battery locally
    /// and, on the server, also sends it on. A Netcode ServerRpc would run only on the server.
    /// </summary>
    public void SyncBatteryServerRpc(int charge)
    {
        if (IsServer) NetworkManager.Singleton.ClientRpc("battery", null, NetworkObjectId, charge);
        float c = charge / 100f;
        insertedBattery = new Battery(c <= 0, c);
    }
}

public class PhysicsProp : GrabbableObject { }

public class RagdollGrabbableObject : GrabbableObject { }

public class DeadBodyInfo : MonoBehaviour
{
    public Rigidbody[] bodyParts;
    public bool detachedHead, setMaterialToPlayerSuit = true;
}

public class RandomFlyParticle : MonoBehaviour
{
    public GameObject flyPrefab, badFlyPrefab;
}
