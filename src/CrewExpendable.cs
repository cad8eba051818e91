/*
 * Adds a readable letter: a flat paper prop built in code, registered as a network prefab and
 * item, whose text shows on a screen overlay while held. Register builds the prefab and fills the
 * static Item. Borrow must come after it, because it reads Item.spawnPrefab; it copies an icon and
 * sounds from a game item and paints the sheet. Spawn drops a note by a body and records the moon
 * and day. Read writes the text once through Words.WriteNote and caches it, and the lore key it
 * returns is the only thing saved, so a reloaded note shows the same lore. A Harmony postfix lifts
 * dropped letters slightly above the floor.
 */
using System;
using System.Linq;
using LethalLib.Modules;
using Unity.Netcode;
using UnityEngine;
using Object = UnityEngine.Object;

namespace CrewExpendable;

/// <summary>
/// A screen overlay sheet of text. Each of the two static instances owns one GameObject, built on
/// the first Show and afterwards only hidden and reshown.
/// </summary>
internal class Paper
{
    /// <summary>
    /// Anchor in normalised screen coordinates (0 to 1) where the sheet's centre sits.
    /// </summary>
    readonly Vector2 place;
    readonly Color colour;
    GameObject root;
    RectTransform sheet;
    TMPro.TextMeshProUGUI words;

    Paper(Vector2 place, Color colour)
    {
        this.place = place;
        this.colour = colour;
    }

    /// <summary>
    /// False before the first Show, and after a scene change has destroyed root.
    /// </summary>
    public bool Showing => root != null && root.activeSelf;
    /// <summary>
    /// Empty until Make has run, by Unity's null check on the text component.
    /// </summary>
    public string Words => words ? words.text : "";

    public void Hide()
    {
        if (root != null) root.SetActive(false);
    }

    public void Show(string text)
    {
        if (root == null) Make();
        // The height is the text's preferred height at the inner width plus both margins, capped
        // at 700. For example, text needing 300 units gets a sheet 380 high; text needing 800 is
        // capped at 700.
        words.text = text;
        root.SetActive(true);
        // This margin matches the 40-unit text insets set in Make.
        const float width = 560f, margin = 40f;
        sheet.sizeDelta = new Vector2(width,
            Math.Min(700f, words.GetPreferredValues(text, width - margin * 2, 0f).y + margin * 2));
    }

    void Make()
    {
        // Rebuilt by Show whenever root reads as null, including after Unity has destroyed it.
        root = new GameObject("CrewExpendable.Paper");
        var canvas = root.AddComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        // Sorting order 20 draws this canvas above overlay canvases with lower orders.
        canvas.sortingOrder = 20;
        var scaler = root.AddComponent<UnityEngine.UI.CanvasScaler>();
        scaler.uiScaleMode = UnityEngine.UI.CanvasScaler.ScaleMode.ScaleWithScreenSize;
        scaler.referenceResolution = new Vector2(1920f, 1080f);
        // A match of 1 scales by screen height alone, against the 1080 reference.
        scaler.matchWidthOrHeight = 1f;

        var image = new GameObject("Sheet").AddComponent<UnityEngine.UI.Image>();
        image.color = colour;
        // Neither the sheet nor the text takes raycasts, so the overlay does not catch clicks.
        image.raycastTarget = false;
        sheet = image.rectTransform;
        sheet.SetParent(root.transform, false);
        sheet.anchorMin = sheet.anchorMax = place;
        sheet.pivot = new Vector2(0.5f, 0.5f);

        words = new GameObject("Words").AddComponent<TMPro.TextMeshProUGUI>();
        words.rectTransform.SetParent(sheet, false);
        words.rectTransform.anchorMin = Vector2.zero;
        words.rectTransform.anchorMax = Vector2.one;
        words.rectTransform.offsetMin = new Vector2(40f, 40f);
        words.rectTransform.offsetMax = new Vector2(-40f, -40f);
        // Uses the HUD tips panel's font when there is one; otherwise the TextMeshPro default
        // stays.
        if (HUDManager.Instance?.tipsPanelBody is { } tip && tip.font) words.font = tip.font;
        words.fontSize = 26f;
        words.color = new Color(0.12f, 0.1f, 0.09f);
        // Rich text off, so angle brackets in note text show as written.
        words.richText = false;
        words.raycastTarget = false;
        words.alignment = TMPro.TextAlignmentOptions.TopLeft;
    }

    // Note: centred, paper-coloured. Letter: a little higher, ivory.
    public static readonly Paper Note = new(new Vector2(0.5f, 0.5f),
        new Color(0.8f, 0.76f, 0.64f, 0.96f));

    public static readonly Paper Letter = new(new Vector2(0.5f, 0.62f),
        new Color(0.9f, 0.89f, 0.84f, 0.96f));
}

/// <summary>
/// A grabbable, non-scrap prop whose text is written only when first read.
/// </summary>
internal class CrewNote : PhysicsProp
{
    /// <summary>
    /// Set once by Register; Borrow and Spawn both depend on it.
    /// </summary>
    public static Item Item;

    // The body it was written from.
    public CrewBody Body;

    string text;
    string moon;           // where it was found
    int day;               // the in-game day it was found
    int lore;              // the sheet's lore key, 0 for none
    bool old;              // loaded from a save
    bool reading;

    /// <summary>
    /// Stays -1 unless Spawn sets it. Read gives hints only when it equals Spawner.Landing.
    /// </summary>
    public int Landing = -1;

    public static void Register()
    {
        var prefab = NetworkPrefabs.CreateNetworkPrefab("CrewExpendable_Note");
        int layer = LayerMask.NameToLayer("Props");
        // NameToLayer returns -1 for a missing layer, and the default layer is then kept.
        if (layer >= 0) prefab.layer = layer;
        prefab.tag = "PhysicsProp";
        // The grab and physics box is larger than the visible sheet (0.35 by 0.45 against 0.20 by
        // 0.28) and raised 5cm.
        var col = prefab.AddComponent<BoxCollider>();
        col.center = new Vector3(0f, 0.05f, 0f);
        col.size = new Vector3(0.35f, 0.12f, 0.45f);

        // A bit of paper: the cube primitive's mesh, flattened, so no asset bundle is needed.
        var cube = GameObject.CreatePrimitive(PrimitiveType.Cube);
        var sheet = new GameObject("Sheet");
        sheet.transform.SetParent(prefab.transform, false);
        sheet.transform.localScale = new Vector3(0.20f, 0.004f, 0.28f); // 8 x 11 inches
        sheet.layer = prefab.layer;
        // The shared mesh is the built-in cube asset, so it outlives the temporary cube destroyed
        // below.
        sheet.AddComponent<MeshFilter>().sharedMesh = cube.GetComponent<MeshFilter>().sharedMesh;
        // Has no material until Borrow assigns one.
        var paint = sheet.AddComponent<MeshRenderer>();
        Object.DestroyImmediate(cube);

        var scanNode = new GameObject("ScanNode");
        scanNode.transform.SetParent(prefab.transform, false);
        int scanLayer = LayerMask.NameToLayer("ScanNode");
        if (scanLayer >= 0) scanNode.layer = scanLayer;
        var node = scanNode.AddComponent<BoxCollider>();
        node.isTrigger = true;
        node.size = Vector3.one * 0.4f;
        // Scannable between 1 and 8 units, with line of sight.
        var scan = scanNode.AddComponent<ScanNodeProperties>();
        scan.headerText = "Letter";
        scan.subText = "";
        scan.nodeType = 0;
        scan.minRange = 1;
        scan.maxRange = 8;
        scan.requiresLineOfSight = true;

        // Quiet on the pickup, like papers. spatialBlend at 1 makes it a 3D source.
        var audio = prefab.AddComponent<AudioSource>();
        audio.playOnAwake = false;
        audio.spatialBlend = 1f;
        audio.rolloffMode = AudioRolloffMode.Linear;
        audio.maxDistance = 12f;

        // The item definition is created at runtime, not loaded from an asset.
        Item = ScriptableObject.CreateInstance<Item>();
        Item.name = "CrewExpendable_NoteItem";
        Item.itemName = "Letter";
        Item.spawnPrefab = prefab;
        Item.weight = 1f;
        // Not scrap, so Words.Inside never counts notes as loot for hints.
        Item.isScrap = false;
        Item.canBeGrabbedBeforeGameStart = true;
        Item.itemSpawnsOnGround = true;
        Item.saveItemVariable = true;   // GetItemDataToSave returns the sheet's key, once it's read
        Item.syncUseFunction = false;
        Item.requiresBattery = false;
        Item.positionOffset = new Vector3(0f, 0.08f, 0.05f);
        Item.restingRotation = Vector3.zero;
        Item.verticalOffset = -0.03f;
        Item.toolTips = ["Read letter : [LMB]"];
        Item.meshVariants = [];
        Item.materialVariants = [];
        Item.clinkAudios = [];
        Item.spawnPositionTypes = [];

        // The component is added before registration, so the registered prefab carries it and its
        // settings.
        var note = prefab.AddComponent<CrewNote>();
        note.grabbable = true;
        note.grabbableToEnemies = false;
        note.itemProperties = Item;
        note.mainObjectRenderer = paint;
        prefab.AddComponent<Findable>();

        NetworkPrefabs.RegisterNetworkPrefab(prefab);
        LethalLib.Modules.Items.RegisterItem(Item);
    }

    // A game Item to borrow the touch sounds and inventory icon from: the clipboard, or else
    // the first item that has both an icon and a grab sound.
    public static void Borrow()
    {
        var sor = StartOfRound.Instance;
        var borrowed = sor?.allItemsList?.itemsList?.FirstOrDefault(
                i => i != null && GearTable.Norm(i.itemName) == "clipboard")
            ?? sor?.allItemsList?.itemsList?.FirstOrDefault(i => i != null && i.itemIcon && i.grabSFX);
        if (borrowed != null)
        {
            Item.itemIcon = borrowed.itemIcon;
            Item.grabSFX = borrowed.grabSFX;
            Item.dropSFX = borrowed.dropSFX;
            Item.pocketSFX = borrowed.pocketSFX;
        }

        // A paper colour: take the player ragdoll material's shader and recolour it.
        var paint = Item.spawnPrefab.GetComponentInChildren<MeshRenderer>(true);
        var linen = sor?.playerRagdolls?.FirstOrDefault()?.GetComponentInChildren<SkinnedMeshRenderer>(true)?.sharedMaterial;
        // Returns early if the sheet is already painted, so later calls keep the first material.
        // Also returns early if no ragdoll material is found, leaving the sheet unpainted.
        if (paint.sharedMaterial || !linen) return;
        // The same colour as the Note overlay, without the transparency.
        var mat = new Material(linen.shader) { name = "CrewExpendable.Note", color = new Color(0.8f, 0.76f, 0.64f) };
        if (mat.HasProperty("_BaseColor")) mat.SetColor("_BaseColor", mat.color);
        if (mat.HasProperty("_Smoothness")) mat.SetFloat("_Smoothness", 0.1f);
        paint.sharedMaterial = mat;
    }

    /// <summary>
    /// Calls NetworkObject.Spawn, which Netcode allows only on the server.
    /// </summary>
    public static CrewNote Spawn(Vector3 at, CrewBody body, int landing)
    {
        // Placed 0.3 units above the point, under the round's scrap container.
        var obj = Object.Instantiate(Item.spawnPrefab, at + Vector3.up * 0.3f, Quaternion.identity,
            RoundManager.Instance.spawnedScrapContainer);
        var note = obj.GetComponent<CrewNote>();
        note.Body = body;
        note.Landing = landing;
        note.fallTime = 0f;
        // Recorded before the network spawn, on the spawning machine only.
        note.Found();
        obj.GetComponent<NetworkObject>().Spawn();
        return note;
    }

    void Found()
    {
        moon = StartOfRound.Instance.currentLevel.PlanetName;
        day = StartOfRound.Instance.gameStats.daysSpent;
    }

    // Saved with the round (saveItemVariable): the sheet's lore key, so the note reads the
    // same after a reload. A sheet loaded from a save is old.
    public override int GetItemDataToSave()
    {
        // On the host, a fresh note is written before saving, so any lore it picks gets a key and
        // is saved. Old notes skip this, because Read would not pick new lore for them anyway.
        if (Net.IsHost && !old) Read();
        return lore;
    }

    public override void LoadItemSaveData(int saveData)
    {
        // A key of 0 means no lore; with old set, Read will not pick new lore.
        lore = saveData;
        old = true;
    }

    // Reads and, if it ever had words, remembers them in the letter log.
    public string ReadAndKeep()
    {
        var says = Read();
        // Text is still null when WriteNote threw, because the failure string is returned uncached
        // and the next read retries. Text starting with "(" is WriteNote's smudged placeholder.
        if (text == null || text.StartsWith("(")) return says; // smudged: nothing to keep
        // A note that did not pass through Spawn here has no moon yet, so the current moon and day
        // are used.
        if (moon == null) Found();
        LetterLog.Add(new LetterLog.Entry { Text = text, Moon = moon, Day = day, Key = lore }, old);
        return says;
    }

    public string Read()
    {
        if (text != null) return text;
        var sor = StartOfRound.Instance;
        // Hints appear only on the landing the note was spawned for, while the ship is down and
        // not in the ship phase.
        bool hints = Landing == Spawner.Landing && !sor.inShipPhase && sor.shipHasLanded;
        try
        {
            // Fresh means the body has a Look with zero Flies. The key is passed by ref so a newly
            // picked lore id is stored in lore.
            text = Words.WriteNote(Body != null && Body.Look != null && Body.Look.Flies == 0,
                hints, old, ref lore);
        }
        catch (Exception e)
        {
            Plugin.Log.LogError($"Couldn't write a note: {e}");
            return "(It's too smudged to read.)";
        }

        return text;
    }

    public override void ItemActivate(bool used, bool buttonDown = true)
    {
        base.ItemActivate(used, buttonDown);
        // Only the owning player's button press counts; a second press closes the sheet.
        if (!IsOwner || !buttonDown) return;
        if (reading) { Close(); return; }

        reading = true;
        // A client asks the host by network id. Open re-checks reading, held, pocketed and owner,
        // so text that arrives after the note was put away is not shown.
        if (Net.IsHost) Open(ReadAndKeep());
        else Net.AskNote(NetworkObjectId);
    }

    // Only where the player would read it: still reading, held in hand, and owned here.
    public void Open(string says)
    {
        if (reading && isHeld && !isPocketed && IsOwner) Paper.Note.Show(says);
    }

    void Close()
    {
        if (!reading) return;
        reading = false;
        Paper.Note.Hide();
    }

    public override void Update()
    {
        base.Update();
        // Stop reading on pocket/drop/death.
        if (reading && (!isHeld || isPocketed || playerHeldBy == null || playerHeldBy.isPlayerDead))
            Close();
    }

    /// <summary>
    /// Each exit closes the overlay before the base handling runs.
    /// </summary>
    public override void PocketItem() { Close(); base.PocketItem(); }
    public override void DiscardItem() { Close(); base.DiscardItem(); }
    public override void OnDestroy() { Close(); base.OnDestroy(); }
}

/// <summary>
/// Postfix on GrabbableObject.FallToGround.
/// </summary>
[HarmonyLib.HarmonyPatch(typeof(GrabbableObject), nameof(GrabbableObject.FallToGround))]
internal static class LetterHeight
{
    // Nudge our letters up by 4cm above where FallToGround settles them.
    static void Postfix(GrabbableObject __instance, bool justSpawned)
    {
        // Skips spawn-time falls and every object that is not a note.
        if (justSpawned || __instance is not CrewNote) return;
        // The lift applies only when the raycast hits ground within 80 units below.
        if (!Physics.Raycast(__instance.transform.position, Vector3.down, 80f, 268437760))
            return;
        // targetFloorPosition is in the parent's local space, so world up 4cm is converted into
        // that space. Without a parent, world up is used directly.
        var p = __instance.transform.parent;
        __instance.targetFloorPosition +=
            p ? p.InverseTransformVector(Vector3.up * 0.04f) : Vector3.up * 0.04f;
    }
}
