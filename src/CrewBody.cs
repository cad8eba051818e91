using System.Collections;
using System.Collections.Generic;
using System.Linq;
using LethalLib.Modules;
using Unity.Netcode;
using UnityEngine;

namespace CrewExpendable;

/// <summary>
/// A fallen crew member, on the ship as scrap.
/// </summary>
internal class CrewBody : PhysicsProp
{
    public const string ItemName = "Body";
    /// <summary>
    /// Random.Range with ints excludes the upper bound, so a chosen seed is between 0 and
    /// int.MaxValue - 1 and never -1.
    /// </summary>
    private static readonly int Seeds = int.MaxValue;

    public static Item Item;

    public BodyLook Look;

    public static void Register()
    {
        var prefab = NetworkPrefabs.CreateNetworkPrefab("CrewExpendable_Body");
        // NameToLayer returns -1 for an unknown layer; the prefab then keeps its default layer.
        int layer = LayerMask.NameToLayer("Props");
        if (layer >= 0) prefab.layer = layer;
        prefab.tag = "PhysicsProp";

        // The grab box sits on the item's own root.
        var box = prefab.AddComponent<BoxCollider>();
        box.center = new Vector3(0f, 0.15f, 0f);
        box.size = new Vector3(0.9f, 0.5f, 0.9f);

        prefab.AddComponent<MeshFilter>();
        var renderer = prefab.AddComponent<MeshRenderer>();

        // The scan target sits on its own child object.
        var node = new GameObject("ScanNode");
        node.transform.SetParent(prefab.transform, false);
        int scanLayer = LayerMask.NameToLayer("ScanNode");
        if (scanLayer >= 0) node.layer = scanLayer;
        var bound = node.AddComponent<BoxCollider>();
        bound.isTrigger = true;
        bound.size = Vector3.one * 0.6f;

        var scan = node.AddComponent<ScanNodeProperties>();
        scan.headerText = ItemName;
        scan.subText = "Value: ";
        scan.nodeType = 2;
        scan.minRange = 1;
        scan.maxRange = 13;
        scan.requiresLineOfSight = true;

        var audio = prefab.AddComponent<AudioSource>();
        audio.playOnAwake = false;
        audio.spatialBlend = 1f;
        audio.rolloffMode = AudioRolloffMode.Linear;
        audio.maxDistance = 25f;

        Item = ScriptableObject.CreateInstance<Item>();
        Item.name = "CrewExpendable_BodyItem";
        Item.itemName = ItemName;
        Item.spawnPrefab = prefab;
        Item.isScrap = true;
        Item.minValue = 5;
        Item.maxValue = 20;
        Item.weight = 1.8f;
        Item.twoHanded = Item.twoHandedAnimation = true;
        Item.grabAnim = "HoldLung";
        Item.canBeGrabbedBeforeGameStart = true;
        Item.itemSpawnsOnGround = true;
        Item.saveItemVariable = true;
        Item.requiresBattery = false;
        Item.positionOffset = new Vector3(0f, 0.1f, 0.25f);
        Item.toolTips = System.Array.Empty<string>();
        Item.meshVariants = System.Array.Empty<Mesh>();
        Item.materialVariants = System.Array.Empty<Material>();
        Item.clinkAudios = System.Array.Empty<AudioClip>();
        Item.spawnPositionTypes = new List<ItemGroup>();

        var body = prefab.AddComponent<CrewBody>();
        body.grabbable = true;
        body.grabbableToEnemies = false;
        body.itemProperties = Item;
        body.mainObjectRenderer = renderer;

        prefab.AddComponent<Findable>();

        NetworkPrefabs.RegisterNetworkPrefab(prefab);
        Items.RegisterItem(Item);
    }

    /// <summary>
    /// Take the game's own body item's metadata: icon, sounds, grip and weight.
    /// </summary>
    public static void Borrow()
    {
        // Any missing link returns early, keeping the values set in Register.
        var source = StartOfRound.Instance?.ragdollGrabbableObjectPrefab?.GetComponent<GrabbableObject>()?.itemProperties;
        if (source == null) return;

        Item.itemIcon = source.itemIcon;
        Item.grabSFX = source.grabSFX;
        Item.dropSFX = source.dropSFX;
        Item.pocketSFX = source.pocketSFX;

        // These replace the grip and weight that Register set.
        Item.positionOffset = source.positionOffset;
        Item.rotationOffset = source.rotationOffset;
        Item.weight = source.weight;
        Item.twoHanded = source.twoHanded;
        Item.twoHandedAnimation = source.twoHandedAnimation;
        Item.grabAnim = source.grabAnim;
        Item.grabAnimationTime = source.grabAnimationTime;
    }

    /// <summary>
    /// -1 means no seed yet; Start has the host pick one, and a loaded save replaces it first.
    /// </summary>
    private int seed = -1;

    /// <summary>
    /// Lay one at the given point.
    /// </summary>
    public static CrewBody Spawn(Vector3 at, int seed, int value)
    {
        // Yaw comes from the seed, e.g. seed 725 gives 5 degrees. The item starts 0.3 above the
        // point so it has room to fall.
        var go = Object.Instantiate(Item.spawnPrefab, at + Vector3.up * 0.3f,
            Quaternion.Euler(0f, seed % 360, 0f), RoundManager.Instance.spawnedScrapContainer);
        var body = go.GetComponent<CrewBody>();
        body.seed = seed;
        // fallTime 0 lets the game's own falling place it; PlaceAt sets 1 to skip that.
        body.fallTime = 0f;

        // Spawned over the network to every player.
        go.GetComponent<NetworkObject>().Spawn(false);
        body.SetScrapValue(value);
        return body;
    }

    /// <summary>
    /// The seed is the saved value, so a reloaded body gets the same look from Looks.Choose.
    /// </summary>
    public override int GetItemDataToSave() => seed;

    public override void LoadItemSaveData(int saveData) => seed = saveData;

    public override void Start()
    {
        base.Start();

        Uncounted.Mark(this);

        // Only the host picks the look and settles the pose; clients get both through Net.
        if (!Net.IsHost) return;
        if (seed < 0) seed = Random.Range(0, Seeds);

        Look = Looks.Choose(seed);
        StartCoroutine(Settle());
    }

    /// <summary>
    /// A client without the look asks the host for it every two seconds.
    /// </summary>
    public override void Update()
    {
        base.Update();
        // Stops once a look arrives; the two-second gap keeps a client from asking every frame.
        if (Look != null || Net.IsHost || !IsSpawned || Time.time < askAgain) return;

        askAgain = Time.time + 2f;
        Net.Ask(NetworkObjectId);
    }

    private float askAgain;

    private IEnumerator Settle()
    {
        // Wait for the game's placement, then build the body with physics.
        yield return new WaitForSeconds(1f);

        if (!Build(true)) yield break;

        var bodies = model.GetComponentsInChildren<Rigidbody>();
        // Settling lasts at most four seconds.
        for (float t = 0f; t < 4f && model != null; t += Time.deltaTime)
        {
            // Let it land: after a second, stop once every part is still.
            if (t > 1f && bodies.All(b => b == null || b.velocity.sqrMagnitude < 0.0004f)) break;
            if (isHeld) break;
            yield return null;
        }

        if (this == null) yield break;

        // If any part was destroyed during the fall, a flat body is built and its pose sent
        // instead.
        if (model == null || parts.Any(p => p == null))
        {
            Plugin.Log.LogWarning($"A body (kind {Look.Kind}) disappeared while it fell; laid out a new one");
            if (!Build(false)) yield break;
            Look.Pose = ReadPose();
            Net.SendLook(this);
            yield break;
        }

        // Picked up or already limp mid-fall: it keeps its physics, and only the pose is sent.
        // Rest would freeze it and move the item.
        if (isHeld || limp) { Look.Pose = ReadPose(); Net.SendLook(this); yield break; }
        Rest();
    }

    /// <summary>
    /// While held, the body hangs limp from the hold bone, which follows the
    /// item; once let go, it drops and settles.
    /// </summary>
    public override void LateUpdate()
    {
        base.LateUpdate();
        if (model == null || holdBy == null) return;

        if (isHeld)
        {
            if (!limp) GoLimp();
            MatchHolder();

            // The kinematic hold bone is pinned to the item every frame, so the rest of the body
            // trails after it.
            holdBy.position = transform.position;
            holdBy.rotation = transform.rotation;
            holdBy.transform.SetPositionAndRotation(transform.position, transform.rotation);
        }
        else if (limp && !dropping)
        {
            // The dropping flag keeps a second Drop from starting while one runs.
            StartCoroutine(Drop());
        }
    }

    /// <summary>
    /// Goes limp, hanging from the hold bone with every other part free.
    /// </summary>
    private void GoLimp()
    {
        limp = true;
        MatchHolder();

        // Move the model so the hold bone meets the item.
        model.transform.position += transform.position - holdBy.transform.position;

        foreach (var body in model.GetComponentsInChildren<Rigidbody>(true))
        {
            // Only the hold bone stays kinematic; every other part swings free.
            body.isKinematic = body == holdBy;
            if (!body.isKinematic)
            {
                body.velocity = body.angularVelocity = Vector3.zero;

                // Cap how hard a part clipped into a wall is pushed out.
                body.maxDepenetrationVelocity = 0.3f;
                body.WakeUp();
            }
        }

        // Freeze and flat building switch colliders off; free parts need them back to collide.
        foreach (var col in model.GetComponentsInChildren<Collider>(true)) col.enabled = true;
    }

    /// <summary>
    /// Parents the model to the ship while the holder is in it, and to nothing
    /// otherwise.
    /// </summary>
    private void MatchHolder()
    {
        // Under the ship it moves along with it; otherwise it stays in world space.
        var parent = playerHeldBy != null && playerHeldBy.isInElevator ? StartOfRound.Instance.elevatorTransform : null;
        if (model.transform.parent != parent) model.transform.SetParent(parent, true);
    }

    private bool limp;

    private IEnumerator Drop()
    {
        dropping = true;
        // Read before falling, while the item still sits where it was let go.
        bool onCounter = OnCounter();

        if (model.transform.parent != transform.parent)
            model.transform.SetParent(transform.parent, true);

        // Off the counter, let it fall until still.
        if (!onCounter)
        {
            // The hold bone is freed too, so the whole body drops.
            holdBy.isKinematic = false;
            var bodies = model.GetComponentsInChildren<Rigidbody>();
            for (float t = 0f; t < 4f && model != null && !isHeld; t += Time.deltaTime)
            {
                if (t > 1f && bodies.All(b => b == null || b.velocity.sqrMagnitude < 0.0004f)) break;
                yield return null;
            }
        }

        dropping = false;
        if (this == null || model == null) yield break;
        // Picked up again before settling: clearing limp makes the next LateUpdate call GoLimp
        // again.
        if (isHeld) { limp = false; yield break; }

        limp = false;
        model.transform.SetParent(transform, true);
        Freeze();
        // Clients only freeze; the host picks the final pose and sends it.
        if (!Net.IsHost) yield break;

        // Checked again in case the item reached the desk during the fall.
        if (onCounter || OnCounter()) LieFlat();
        else Rest();
    }

    /// <summary>
    /// Whether the item lies on the deposit desk.
    /// </summary>
    internal bool OnCounter() => OnCounter(transform);

    /// <summary>
    /// Whether the given item is among the deposit desk's objects.
    /// </summary>
    internal static bool OnCounter(Transform item)
    {
        // An item without a parent can't be in the desk container, so no scene search is made.
        var desk = item.parent != null ? Object.FindObjectOfType<DepositItemsDesk>() : null;
        return desk != null && desk.deskObjectsContainer != null && item.IsChildOf(desk.deskObjectsContainer.transform);
    }

    /// <summary>
    /// Laid out flat, with the pose sent to everyone.
    /// </summary>
    private void LieFlat()
    {
        if (!Build(false)) return;
        Look.Pose = ReadPose();
        Net.SendLook(this);
    }

    public override void OnDestroy()
    {
        // The model may be parented to the ship or to nothing while carried, so it isn't always
        // destroyed with the item.
        if (model != null) Object.Destroy(model);
        base.OnDestroy();
    }

    /// <summary>
    /// Holds the body where it came to rest, moves the item under it and sends
    /// the pose to everyone.
    /// </summary>
    private void Rest()
    {
        Freeze();
        MoveToBody();

        // A body far from its own item is laid flat instead.
        if ((parts[0].position - transform.position).sqrMagnitude > 9f)
        {
            Plugin.Log.LogWarning($"A body ended up {Vector3.Distance(parts[0].position, transform.position):0.0} m away; laid it flat instead");
            Build(false);
        }

        Look.Pose = ReadPose();
        Net.SendLook(this);
    }

    internal bool Settled => Look?.Pose != null && model != null && !limp && !dropping;

    /// <summary>
    /// Hanging from a kinematic hold bone with at least one other part free.
    /// </summary>
    internal bool HangingLimp => limp && holdBy != null && holdBy.isKinematic
        && parts.Any(p => p != null && p != holdBy.transform && !p.GetComponent<Rigidbody>().isKinematic);

    /// <summary>
    /// Moves the item to a point local to its parent, past the game's own falling.
    /// </summary>
    internal void PlaceAt(Vector3 local)
    {
        // All three are set so the game's falling code keeps the item at this point.
        transform.localPosition = startFallingPosition = targetFloorPosition = local;

        fallTime = 1f;
        hasHitGround = true;
        reachedFloorTarget = true;
    }

    /// <summary>
    /// Applies a look and pose sent by the host.
    /// </summary>
    public void Show(BodyLook look, float[] at)
    {
        // at is the item's position local to its parent. A held item's position follows its
        // holder, so it is left alone.
        if (at != null && at.Length == 3 && !isHeld) PlaceAt(new Vector3(at[0], at[1], at[2]));

        // The same seed and kind can reuse the model built earlier instead of building a new one.
        bool same = model != null && Look != null && Look.Seed == look.Seed && Look.Kind == look.Kind;
        Look = look;

        // A body being carried or dropped keeps its own physics.
        if (same && (isHeld || limp)) return;

        if (same)
        {
            model.transform.SetParent(transform, true);
            Freeze();
            ApplyPose(look.Pose);
        }
        else if (Build(false)) ApplyPose(look.Pose);
    }

    private GameObject model;
    private Transform[] parts;
    private Rigidbody holdBy;
    private bool dropping;

    /// <summary>
    /// Builds the body from a copy of the game's player ragdoll, either falling
    /// with physics or laid flat and still.
    /// </summary>
    private bool Build(bool physics)
    {
        if (model != null) Object.Destroy(model);
        model = null;
        parts = null;
        holdBy = null;
        limp = false;

        var ragdolls = StartOfRound.Instance?.playerRagdolls;
        if (ragdolls == null || ragdolls.Count == 0)
        {
            Plugin.Log.LogWarning("The game has no player bodies to copy");
            return false;
        }

        // Kind is clamped into range, e.g. kind 7 with 4 ragdolls uses the last one; a null entry
        // falls back to the first.
        var source = ragdolls[Mathf.Clamp(Look.Kind, 0, ragdolls.Count - 1)] ?? ragdolls[0];

        // The hold bone, as the game's body lists it.
        var info = source.GetComponent<DeadBodyInfo>();
        // Entry 5 of the game's body parts is used as the hold bone, with a fixed bone name if
        // that entry is missing.
        string holdName = info?.bodyParts != null && info.bodyParts.Length > 5 && info.bodyParts[5] != null
            ? info.bodyParts[5].name : "spine.002";

        // Built switched off under a holder, so it doesn't run before it's set up.
        var holder = new GameObject("CrewExpendable.Off");
        holder.SetActive(false);
        model = Object.Instantiate(source, holder.transform);

        model.name = ItemName;

        // It's a body on its own, without the game's body script.
        foreach (var bodyInfo in model.GetComponentsInChildren<DeadBodyInfo>(true))
            Object.DestroyImmediate(bodyInfo);

        // Strip the copy's own scan node, map dot and sounds, and untag the rest.
        foreach (var child in model.GetComponentsInChildren<Transform>(true).ToList())
        {
            if (child == null || child == model.transform) continue;

            if (child.name == "ScanNode" || child.name == "MapDot" || child.name.StartsWith("Beam") ||
                child.name == "BodyAudio" || child.name == "NightVisionRadar")
            {
                Object.DestroyImmediate(child.gameObject);
                continue;
            }

            child.gameObject.tag = "Untagged";
        }

        model.tag = "Untagged";

        Looks.Dress(model, Look);

        Cosmetics.Wear(model, Look.Cosmetics);

        // Poses are indexed in this order, so host and clients must build the same ragdoll with
        // the same parts.
        parts = model.GetComponentsInChildren<Rigidbody>(true).Select(r => r.transform).ToArray();

        var bodies = model.GetComponentsInChildren<Rigidbody>(true);
        // Without a bone of that name, the first rigidbody holds the body.
        holdBy = bodies.FirstOrDefault(r => r.name == holdName) ?? bodies.FirstOrDefault();

        foreach (var body in model.GetComponentsInChildren<Rigidbody>(true)) body.isKinematic = !physics;
        if (!physics)
        {
            // A laid-out body never moves; its colliders stay off.
            foreach (var c in model.GetComponentsInChildren<Collider>(true)) c.enabled = false;
        }
        else
        {
            // Dropped from above the item at a tilt chosen by the seed.
            var tilt = new System.Random(Look.Seed);
            model.transform.localRotation = Quaternion.identity;
            model.transform.position = transform.position + Vector3.up * 1.1f;
            model.transform.rotation = Quaternion.Euler(
                (float)tilt.NextDouble() * 80f - 40f,
                (float)tilt.NextDouble() * 360f,
                (float)tilt.NextDouble() * 80f - 40f);
        }

        // A falling body keeps its world drop point; a flat one gets its local place just below.
        model.transform.SetParent(transform, physics);
        Object.Destroy(holder);
        if (!physics)
        {
            // Laid on its back at the height of the grab box's centre.
            model.transform.localPosition = Vector3.up * 0.15f;
            model.transform.localRotation = Quaternion.Euler(-90f, 0f, 0f);
        }

        Looks.AddFlies(model, parts, Look.Flies);
        return true;
    }

    /// <summary>
    /// Halfway between the first two parts, or the first alone.
    /// </summary>
    internal Vector3 Middle
    {
        get
        {
            if (parts == null || parts.Length == 0 || parts[0] == null) return transform.position;
            return parts.Length > 1 && parts[1] != null
                ? (parts[0].position + parts[1].position) / 2f
                : parts[0].position;
        }
    }

    /// <summary>
    /// Moves the item to the floor under the body's middle, leaving the body and
    /// every part where they are.
    /// </summary>
    private void MoveToBody()
    {
        if (isHeld) return;

        var middle = Middle;

        // Only near its own item.
        if ((middle - transform.position).sqrMagnitude > 36f) return;

        var before = model.transform.position;
        var beforeRot = model.transform.rotation;
        // Moving the item moves its child model, so the world pose is saved here and put back
        // afterwards.
        var beforeParts = parts.Select(p => (p.position, p.rotation)).ToArray();

        // Looks from 0.2 m above the middle down to 2 m. On a miss, the item keeps its height
        // under the middle.
        var ray = Physics.Raycast(middle + Vector3.up * 0.2f, Vector3.down, out var hit, 2f,
            StartOfRound.Instance.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore);
        var floor = ray ? hit.point : new Vector3(middle.x, transform.position.y, middle.z);

        PlaceAt(transform.parent != null ? transform.parent.InverseTransformPoint(floor) : floor);

        model.transform.SetPositionAndRotation(before, beforeRot);
        for (int i = 0; i < parts.Length; i++)
            parts[i].SetPositionAndRotation(beforeParts[i].position, beforeParts[i].rotation);
    }

    /// <summary>
    /// Holds every part still, with its colliders off.
    /// </summary>
    private void Freeze()
    {
        foreach (var body in model.GetComponentsInChildren<Rigidbody>(true)) body.isKinematic = true;
        foreach (var c in model.GetComponentsInChildren<Collider>(true)) c.enabled = false;
    }

    private float[] ReadPose()
    {
        var inv = Quaternion.Inverse(transform.rotation);
        // Seven floats per part, local to the item: position x, y, z, then rotation x, y, z, w.
        // For example, 15 parts give 105 floats.
        var pose = new float[parts.Length * 7];
        for (int i = 0; i < parts.Length; i++)
        {
            var p = transform.InverseTransformPoint(parts[i].position);
            var r = inv * parts[i].rotation;
            pose[i * 7] = p.x; pose[i * 7 + 1] = p.y; pose[i * 7 + 2] = p.z;
            pose[i * 7 + 3] = r.x; pose[i * 7 + 4] = r.y; pose[i * 7 + 5] = r.z; pose[i * 7 + 6] = r.w;
        }
        return pose;
    }

    private void ApplyPose(float[] p)
    {
        // A pose of the wrong length is not applied, and the parts stay as built.
        if (p == null || p.Length != parts.Length * 7)
        {
            Plugin.Log.LogWarning("A body's pose doesn't match this game's bodies; laid flat");
            return;
        }
        for (int i = 0; i < parts.Length; i++)
        {
            parts[i].position = transform.TransformPoint(new Vector3(p[i * 7], p[i * 7 + 1], p[i * 7 + 2]));
            parts[i].rotation = transform.rotation * new Quaternion(p[i * 7 + 3], p[i * 7 + 4], p[i * 7 + 5], p[i * 7 + 6]);
        }
    }
}

internal class Findable : MonoBehaviour
{
    private void Awake() => gameObject.hideFlags = HideFlags.None;
}
