/*
 * Builds the whole game world in code when a scene is loaded. Register, run once before any scene,
 * makes the inactive prefab holder and maps each scene name to a builder; loading SampleSceneRelay
 * runs Ship with the session seed. Ship makes the enemy types and moons, refills the static Items
 * list through Thing so each item's id is its index, then builds the round singletons, ragdolls,
 * suits, ship floor, desk, HUD, terminal and two players. At the end every item and enemy prefab
 * is added to the network manager's prefab list. Host and the commands later find these objects by
 * type and rely on the positions set here.
 */
using System.Collections.Generic;
using System.Linq;
using GameNetcodeStuff;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.SceneManagement;

namespace Example;

/// <summary>
/// The game's content, built in code: the launch screen, the main menu, and the ship's scene with
/// the moons, enemies, player bodies, suits, items, the terminal, the desk, the ship and the player.
/// </summary>
public static class Content
{
    /// <summary>
    /// Created by Register; Prefab parents every template under it, so Register must run before any
    /// scene builder.
    /// </summary>
    static GameObject prefabs;
    /// <summary>
    /// Every item made by Thing, in creation order; Ship clears it before building, so an item's
    /// itemId is its index here.
    /// </summary>
    public static readonly List<Item> Items = new();

    /// <summary>The scenes by name; prefabs are made once, kept out of the scene under an inactive holder.</summary>
    public static void Register(int seed)
    {
        // HideAndDontSave keeps the holder out of the hierarchy and out of saves, and switching it
        // off keeps every template below it inactive.
        prefabs = new GameObject("Prefabs") { hideFlags = HideFlags.HideAndDontSave };
        prefabs.SetActive(false);
        SceneManager.Scenes["InitScene"] = () => new GameObject("PreInit").AddComponent<PreInitSceneScript>();
        SceneManager.Scenes["MainMenu"] = () =>
        {
            var menu = new GameObject("MenuManager");
            menu.AddComponent<MenuManager>();
            menu.AddComponent<NetworkManager>();
            menu.AddComponent<GameNetworkManager>();
        };
        // The seed is captured here and only used when the ship scene is built, as the round's
        // override seed.
        SceneManager.Scenes["SampleSceneRelay"] = () => Ship(seed);
    }

    static GameObject Prefab(string name)
    {
        var go = new GameObject(name);
        // worldPositionStays false keeps each template at local zero under the holder.
        go.transform.SetParent(prefabs.transform, false);
        return go;
    }

    /// <summary>
    /// Every material uses the HDRP/Lit shader and differs only by name, which is how suits and
    /// bodies are told apart.
    /// </summary>
    static Material Mat(string name) => new(Shader.Find("HDRP/Lit")) { name = name };

    /// <summary>
    /// Store gear has a price and a zero value range; scrap has price 0 and a min to max value
    /// range; battery marks items that need a charge.
    /// </summary>
    static Item Thing<T>(string name, int price, int min, int max, bool scrap, bool battery = false) where T : GrabbableObject
    {
        var item = ScriptableObject.CreateInstance<Item>();
        item.name = item.itemName = name;
        item.creditsWorth = price;
        item.minValue = min;
        item.maxValue = max;
        item.isScrap = scrap;
        item.requiresBattery = battery;
        item.itemIcon = new Sprite { name = name };
        item.grabSFX = new AudioClip { name = name + " grab" };
        var go = Prefab(name);
        // Layer 6 and the PhysicsProp tag mark a grabbable prop; the collider and the mesh bounds
        // share the same 0.5 by 0.4 by 0.5 size.
        go.layer = 6;
        go.tag = "PhysicsProp";
        go.AddComponent<NetworkObject>().PrefabName = name;
        go.AddComponent<BoxCollider>().size = new Vector3(0.5f, 0.4f, 0.5f);
        go.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = name, bounds = new Bounds(Vector3.zero, new Vector3(0.5f, 0.4f, 0.5f)) };
        var r = go.AddComponent<MeshRenderer>();
        r.sharedMaterial = Mat(name);
        // The scan node is a child on layer 22 that shows the item's name as its header.
        var node = new GameObject("ScanNode") { layer = 22 };
        node.transform.SetParent(go.transform, false);
        node.AddComponent<ScanNodeProperties>().headerText = name;
        var g = go.AddComponent<T>();
        g.itemProperties = item;
        g.mainObjectRenderer = r;
        item.spawnPrefab = go;
        // Read before Add, so the first item gets id 0; in Ship the walkie-talkie is 0, the
        // shotgun 10 and the body 21.
        item.itemId = Items.Count;
        Items.Add(item);
        return item;
    }

    static EnemyType Enemy<T>(string name, int max, float power) where T : EnemyAI
    {
        var type = ScriptableObject.CreateInstance<EnemyType>();
        type.name = type.enemyName = name;
        type.MaxCount = max;
        type.PowerLevel = power;
        var go = Prefab(name);
        go.AddComponent<NetworkObject>().PrefabName = name;
        go.AddComponent<NavMeshAgent>();
        var ai = go.AddComponent<T>();
        ai.enemyType = type;
        ai.agent = go.GetComponent<NavMeshAgent>();
        // Only the Masked type gets a body model: a ScavengerModel with a metarig and three
        // skinned renderers named LOD1 to LOD3, stored in rendererLOD0 to rendererLOD2; Look reads
        // the suit material off rendererLOD0.
        if (ai is MaskedPlayerEnemy m)
        {
            var model = new GameObject("ScavengerModel");
            model.transform.SetParent(go.transform, false);
            new GameObject("metarig").transform.SetParent(model.transform, false);
            SkinnedMeshRenderer Skin(string lod)
            {
                var s = new GameObject(lod).AddComponent<SkinnedMeshRenderer>();
                s.transform.SetParent(model.transform, false);
                s.sharedMaterial = Mat("ScavengerSuit");
                // The bounds reach from the feet up to 1.8 m, centred at 0.9 m.
                s.sharedMesh = new Mesh { name = lod, bounds = new Bounds(new Vector3(0, 0.9f, 0), new Vector3(0.6f, 1.8f, 0.4f)) };
                return s;
            }
            m.rendererLOD0 = Skin("LOD1");
            m.rendererLOD1 = Skin("LOD2");
            m.rendererLOD2 = Skin("LOD3");
        }
        type.enemyPrefab = go;
        return type;
    }

    /// <summary>A player body: a skinned mesh and bones with rigidbodies, with scan node and map dot.</summary>
    static GameObject Ragdoll(string name, int bones, bool suit = true, bool head = true)
    {
        var go = Prefab(name);
        go.tag = "PlayerRagdoll";
        var info = go.AddComponent<DeadBodyInfo>();
        // Without a suit the skin gets its own material named after the prefab, as for the burnt
        // variant; head false marks the head as detached.
        info.setMaterialToPlayerSuit = suit;
        info.detachedHead = !head;
        var skin = new GameObject("LOD1").AddComponent<SkinnedMeshRenderer>();
        skin.transform.SetParent(go.transform, false);
        skin.sharedMaterial = Mat(suit ? "OrangeSuit" : name + "Material");
        skin.sharedMesh = new Mesh { name = name, bounds = new Bounds(new Vector3(0, 0.9f, 0), new Vector3(0.6f, 1.8f, 0.4f)) };
        // Only eleven bone names exist, so bones must not exceed 11; the variants use 8, 10 or 11.
        string[] names = { "spine", "spine.001", "thigh.L", "thigh.R", "shin.L", "spine.002", "shin.R", "spine.003", "upper_arm.L", "upper_arm.R", "spine.004" };
        var parts = new List<Rigidbody>();
        for (int i = 0; i < bones; i++)
        {
            var bone = new GameObject(names[i]) { tag = "PlayerRagdoll" };
            bone.transform.SetParent(go.transform, false);
            // Bones stack 0.15 m apart upward from 0.1 m and cycle across x by -0.15, 0, 0.15;
            // bone 4 sits at (0, 0.7, 0) and bone 10 at (0, 1.6, 0).
            bone.transform.localPosition = new Vector3((i % 3 - 1) * 0.15f, 0.1f + i * 0.15f, 0);
            parts.Add(bone.AddComponent<Rigidbody>());
            bone.AddComponent<BoxCollider>().size = Vector3.one * 0.15f;
            // Each bone after the first is jointed to the one before, making a single chain.
            if (i > 0) bone.AddComponent<CharacterJoint>().connectedBody = parts[i - 1];
        }
        info.bodyParts = parts.ToArray();
        // The skinned mesh's bones follow the same order as bodyParts, so index i is the same bone
        // in both.
        skin.bones = parts.Select(p => p.transform).ToArray();
        foreach (var child in new[] { "ScanNode", "MapDot" }) new GameObject(child).transform.SetParent(go.transform, false);
        return go;
    }

    /// <summary>
    /// inside pairs each enemy type with its rarity; with none given, as for Gordion, the list is
    /// empty.
    /// </summary>
    static SelectableLevel Moon(string planet, string scene, string risk, float size, params (EnemyType, int)[] inside)
    {
        var l = ScriptableObject.CreateInstance<SelectableLevel>();
        l.name = l.sceneName = scene;
        l.PlanetName = planet;
        l.riskLevel = risk;
        l.factorySizeMultiplier = size;
        l.Enemies = inside.Select(e => new SpawnableEnemyWithRarity(e.Item1, e.Item2)).ToList();
        return l;
    }

    static void Ship(int seed)
    {
        // Enemy types come first so the moons can list them; the mimic command later finds the
        // Masked type by this name.
        var masked = Enemy<MaskedPlayerEnemy>("Masked", 3, 1);
        var flowerman = Enemy<EnemyAI>("Flowerman", 1, 3);
        var bug = Enemy<EnemyAI>("Hoarding bug", 6, 1);
        var spring = Enemy<EnemyAI>("Spring", 2, 1);
        var girl = Enemy<EnemyAI>("Girl", 1, 2);
        var crawler = Enemy<EnemyAI>("Crawler", 4, 1);
        var blob = Enemy<EnemyAI>("Blob", 2, 1);
        var puffer = Enemy<EnemyAI>("Puffer", 2, 1);
        var jester = Enemy<EnemyAI>("Jester", 1, 3);
        var nutcracker = Enemy<EnemyAI>("Nutcracker", 5, 1);
        var clay = Enemy<EnemyAI>("Clay Surgeon", 1, 2);
        var giant = Enemy<EnemyAI>("ForestGiant", 3, 3);
        var dog = Enemy<EnemyAI>("MouthDog", 2, 2);
        var radmech = Enemy<EnemyAI>("RadMech", 2, 2);
        var wolf = Enemy<EnemyAI>("Bush Wolf", 1, 2);
        var bees = Enemy<EnemyAI>("Red Locust Bees", 3, 1);
        var manticoil = Enemy<EnemyAI>("Manticoil", 8, 1);
        var feiopar = Enemy<EnemyAI>("Feiopar", 1, 2);
        var bloom = Enemy<EnemyAI>("Cadaver Bloom", 2, 1);
        var growths = Enemy<EnemyAI>("Cadaver Growths", 2, 1);

        var exp = Moon("41 Experimentation", "Level1Experimentation", "B", 1f, (bug, 60), (crawler, 30), (spring, 20), (blob, 15), (puffer, 10), (flowerman, 5));
        exp.OutsideEnemies = new() { new(dog, 20), new(giant, 10) };
        exp.DaytimeEnemies = new() { new(manticoil, 30), new(bees, 20) };
        var rend = Moon("85 Rend", "Level5Rend", "A", 2.07f, (masked, 30), (nutcracker, 40), (jester, 25), (spring, 30), (girl, 15), (bug, 20), (flowerman, 10));
        rend.OutsideEnemies = new() { new(dog, 30), new(wolf, 10) };
        rend.DaytimeEnemies = new() { new(manticoil, 10) };
        var vow = Moon("56 Vow", "Level3Vow", "C", 1.81f, (bug, 40), (spring, 20), (crawler, 25), (flowerman, 15), (girl, 10), (blob, 10));
        vow.OutsideEnemies = new() { new(giant, 30), new(dog, 10), new(wolf, 10) };
        vow.DaytimeEnemies = new() { new(manticoil, 40), new(bees, 20) };
        var march = Moon("61 March", "Level4March", "B", 2f, (bug, 30), (crawler, 30), (spring, 20), (puffer, 15), (nutcracker, 10), (flowerman, 10));
        march.OutsideEnemies = new() { new(giant, 30), new(dog, 20) };
        march.DaytimeEnemies = new() { new(manticoil, 30), new(bees, 30) };
        var titan = Moon("8 Titan", "Level8Titan", "S+", 2.96f, (masked, 25), (jester, 30), (nutcracker, 30), (clay, 15), (girl, 20), (spring, 25), (blob, 10), (crawler, 20));
        titan.OutsideEnemies = new() { new(giant, 40), new(radmech, 20), new(dog, 20), new(feiopar, 10) };
        // Titan alone gets the two Cadaver types, added after the moon is built.
        titan.Enemies.Add(new(bloom, 10));
        titan.Enemies.Add(new(growths, 5));
        titan.DaytimeEnemies = new() { new(bees, 10) };
        var company = Moon("71 Gordion", "CompanyBuilding", "Safe", 1f);
        // With spawning off, Gordion is the level the desk command accepts.
        company.spawnEnemiesAndScrap = false;
        // Power limits: Titan 20, Rend 10, the rest 6; every moon, Gordion included, gets 10 to 18
        // scrap.
        foreach (var l in new[] { exp, rend, titan, company, vow, march }) { l.maxEnemyPowerCount = l == titan ? 20 : l == rend ? 10 : 6; l.minScrap = 10; l.maxScrap = 18; }

        // Gear from the store, the extras, moon scrap and the rest.
        Items.Clear();
        // Store gear in the order the terminal sells and lists it; ids run from 0 for the
        // walkie-talkie to 9 for the extension ladder.
        var store = new[]
        {
            Thing<WalkieTalkie>("Walkie-talkie", 12, 0, 0, false, true), Thing<FlashlightItem>("Flashlight", 15, 0, 0, false, true),
            Thing<Shovel>("Shovel", 30, 0, 0, false), Thing<LockPicker>("Lockpicker", 20, 0, 0, false, true),
            Thing<FlashlightItem>("Pro-flashlight", 25, 0, 0, false, true), Thing<BoomboxItem>("Boombox", 60, 0, 0, false, true),
            Thing<SprayPaintItem>("Spray paint", 50, 0, 0, false), Thing<PatcherTool>("Zap gun", 400, 0, 0, false, true),
            Thing<JetpackItem>("Jetpack", 900, 0, 0, false, true), Thing<PhysicsProp>("Extension ladder", 60, 0, 0, false),
        };
        // Not kept in variables: these only matter through Items, for the round's item list and
        // the network prefabs.
        Thing<ShotgunItem>("Shotgun", 0, 30, 90, true);
        Thing<GunAmmo>("Ammo", 0, 0, 0, false);
        Thing<KnifeItem>("Kitchen knife", 0, 28, 80, true);
        var scrap = new[]
        {
            Thing<PhysicsProp>("Large axle", 0, 36, 56, true), Thing<PhysicsProp>("V-type engine", 0, 20, 52, true),
            Thing<PhysicsProp>("Brass bell", 0, 48, 80, true), Thing<PhysicsProp>("Gold bar", 0, 102, 210, true),
            Thing<PhysicsProp>("Cash register", 0, 80, 160, true), Thing<PhysicsProp>("Magnifying glass", 0, 44, 60, true),
        };
        var smelly = Thing<PhysicsProp>("Old sandwich", 0, 4, 16, true);
        // The sandwich carries the fly particles, with a light and a heavy swarm prefab, each made
        // by Flies with particles emitted from a mesh renderer.
        var flies = smelly.spawnPrefab.AddComponent<RandomFlyParticle>();
        GameObject Flies(string name)
        {
            var f = Prefab(name);
            var shape = f.AddComponent<ParticleSystem>().shape;
            shape.shapeType = ParticleSystemShapeType.MeshRenderer;
            f.AddComponent<AudioSource>();
            return f;
        }
        flies.flyPrefab = Flies("FlyParticles");
        flies.badFlyPrefab = Flies("FlyParticlesHeavy");
        Thing<PhysicsProp>("Clipboard", 0, 0, 0, false);
        // This item becomes the ragdoll grabbable prefab below: two-handed, weight 1.6, held with
        // the HoldLung animation.
        var body = Thing<RagdollGrabbableObject>("Body", 0, 0, 0, true);
        body.twoHanded = body.twoHandedAnimation = true;
        body.weight = 1.6f;
        body.grabAnim = "HoldLung";
        body.dropSFX = new AudioClip { name = "Body drop" };
        // Only the five landable moons get scrap. By precedence rarity is 10 + (7 * i % 30), so
        // the six scrap types and the sandwich get 10, 17, 24, 31, 38, 15 and 22.
        foreach (var l in new[] { exp, rend, titan, vow, march })
            l.spawnableScrap = scrap.Concat(new[] { smelly }).Select((s, i) => new SpawnableItemWithRarity { spawnableItem = s, rarity = 10 + 7 * i % 30 }).ToList();

        // The scene itself.
        var systems = new GameObject("Systems");
        // StartOfRound, RoundManager and TimeOfDay share one Systems object; Host reaches the
        // first two through their Instance properties.
        var sor = systems.AddComponent<StartOfRound>();
        var rm = systems.AddComponent<RoundManager>();
        rm.timeScript = systems.AddComponent<TimeOfDay>();
        rm.dungeonGenerator = systems.AddComponent<DunGen.RuntimeDungeon>();
        rm.spawnedScrapContainer = new GameObject("Environment").transform;
        // This order gives the index Land uses: Experimentation 0, Rend 1, Titan 2, Gordion 3, Vow
        // 4, March 5.
        sor.levels = new[] { exp, rend, titan, company, vow, march };
        sor.overrideRandomSeed = true;
        sor.overrideSeedNumber = seed;
        sor.allItemsList = ScriptableObject.CreateInstance<AllItemsList>();
        // A copy of Items, so clearing Items on a later build leaves this list as it is.
        sor.allItemsList.itemsList = Items.ToList();
        sor.ragdollGrabbableObjectPrefab = body.spawnPrefab;
        // The order is the Kind index bodies carry, 0 being the plain body; Describe turns the
        // prefab name back into a short kind.
        sor.playerRagdolls = new List<GameObject>
        {
            Ragdoll("PlayerRagdoll", 11), Ragdoll("PlayerRagdollHeadBurst Variant", 10, head: false), Ragdoll("PlayerRagdollSpring Variant", 10, head: false),
            Ragdoll("PlayerRagdollElectrocuted Variant", 11), Ragdoll("PlayerRagdollBurnt Variant", 11, suit: false), Ragdoll("PlayerRagdollSlicedInHalf Variant", 8),
            Ragdoll("PlayerRagdollHeadGone Variant", 10, head: false), Ragdoll("PlayerRagdollScratched Variant", 11), Ragdoll("PlayerRagdollFlowers Variant", 11),
            Ragdoll("PlayerRagdollWithComedyMask Variant", 11),
        };
        sor.unlockablesList = ScriptableObject.CreateInstance<UnlockablesList>();
        // Suit materials are the suit name without spaces, so Orange suit becomes Orangesuit; only
        // the orange and green suits start unlocked.
        foreach (var (name, unlocked) in new[] { ("Orange suit", true), ("Green suit", true), ("Hazard suit", false), ("Pajama suit", false), ("Purple Suit", false), ("Bee suit", false) })
            sor.unlockablesList.unlockables.Add(new UnlockableItem { unlockableName = name, suitMaterial = Mat(name.Replace(" ", "")), alreadyUnlocked = unlocked });
        sor.unlockablesList.unlockables.Add(new UnlockableItem { unlockableName = "Cozy lights", unlockableType = 1 });

        // The ship, with a floor that items land on.
        var ship = new GameObject("HangarShip");
        // The ship's transform serves as the elevator transform that Drop stands beside.
        sor.elevatorTransform = ship.transform;
        var deck = new GameObject("ShipInside") { layer = 8 };
        deck.transform.SetParent(ship.transform, false);
        var floor = deck.AddComponent<BoxCollider>();
        // The box's top face is level with the ship's origin and covers 12 by 8 m, the area Stand
        // treats as the ship room.
        floor.center = new Vector3(0, -0.5f, 0);
        floor.size = new Vector3(12, 1, 8);

        // The Company's desk, with the counter items go on.
        var desk = new GameObject("DepositCounter") { layer = 11 };
        desk.transform.position = new Vector3(0, 0, -40);
        var counter = desk.AddComponent<BoxCollider>();
        counter.center = new Vector3(0, 0.5f, 0);
        counter.size = new Vector3(3, 1, 1);
        var d = desk.AddComponent<DepositItemsDesk>();
        var container = new GameObject("DepositItemsContainer");
        container.transform.SetParent(desk.transform, false);
        // Items put on the desk are parented to this container, 1.2 m above the desk's base; Sell
        // counts them through it.
        container.transform.localPosition = new Vector3(0, 1.2f, 0);
        d.deskObjectsContainer = container.AddComponent<NetworkObject>();

        // The HUD and the terminal.
        var hud = systems.AddComponent<HUDManager>();
        hud.moneyRewardsAnimator = new GameObject("MoneyRewards").AddComponent<Animator>();
        hud.moneyRewardsAnimator.clipLength = 6;
        hud.tipsPanelBody = new GameObject("TipsPanel").AddComponent<TextMeshProUGUI>();
        hud.tipsPanelBody.font = new TMP_FontAsset { name = "3270-Regular SDF" };
        var terminal = new GameObject("Terminal").AddComponent<Terminal>();
        terminal.screenText = terminal.gameObject.AddComponent<TMP_InputField>();
        // The crew starts with 60 credits, which Land passes on when changing level.
        terminal.groupCredits = 60;
        terminal.buyableItemsList = store;
        terminal.terminalNodes = ScriptableObject.CreateInstance<TerminalNodesList>();
        TerminalKeyword Word(string word, string text)
        {
            var k = ScriptableObject.CreateInstance<TerminalKeyword>();
            k.word = word;
            k.specialKeywordResult = ScriptableObject.CreateInstance<TerminalNode>();
            k.specialKeywordResult.displayText = text;
            return k;
        }
        // Only help, moons and store answer with text; the store page is built from the store
        // array, so the shovel reads * Shovel  //  Price: $30.
        terminal.terminalNodes.allKeywords = new[]
        {
            Word("help", ">MOONS\nTo see the list of moons the autopilot can route to.\n\n>STORE\nTo see the company store's selection of useful items.\n\n>BESTIARY\nTo see the list of wildlife on record.\n\n>STORAGE\nTo access objects placed into storage.\n\n>OTHER\nTo see the list of other commands\n\n[numberOfItemsOnRoute]\n"),
            Word("moons", "Welcome to the exomoons catalogue.\n\n* The Company building   //   Buying at 100%.\n\n* Experimentation\n* Vow\n* March\n* Rend\n* Titan\n\n"),
            Word("store", "Welcome to the Company store.\n\n" + string.Join("\n", store.Select(i => $"* {i.itemName}  //  Price: ${i.creditsWorth}")) + "\n\n"),
        };

        // The players, with eyes and a helmet light; this game's own is the one with its client id.
        sor.allPlayerScripts = new PlayerControllerB[2];
        // Two players, client ids 0 and 1, each starting in the ship with its camera at eye height
        // 1.6 m and its helmet light off.
        for (int i = 0; i < 2; i++)
        {
            var player = sor.allPlayerScripts[i] = new GameObject("Player").AddComponent<PlayerControllerB>();
            player.playerUsername = $"Player #{i}";
            player.playerClientId = (ulong)i;
            var eyes = new GameObject("MainCamera");
            eyes.transform.SetParent(player.transform, false);
            eyes.transform.localPosition = new Vector3(0, 1.6f, 0);
            player.gameplayCamera = eyes.AddComponent<Camera>();
            var lamp = new GameObject("HelmetLight");
            lamp.transform.SetParent(eyes.transform, false);
            player.allHelmetLights = new[] { lamp.AddComponent<Light>() };
            player.allHelmetLights[0].enabled = false;
            player.isInElevator = player.isInHangarShipRoom = true;
        }
        // Chosen by the network manager's client id, so that id has to be 0 or 1 here.
        sor.localPlayerController = sor.allPlayerScripts[NetworkManager.Singleton.LocalClientId];

        var nm = NetworkManager.Singleton;
        foreach (var item in Items) nm.Prefabs.Add(item.spawnPrefab);
        // The Contains check adds each enemy prefab once, though several moons share the same
        // types.
        foreach (var l in sor.levels) foreach (var e in l.Enemies.Concat(l.OutsideEnemies).Concat(l.DaytimeEnemies))
            if (!nm.Prefabs.Contains(e.enemyType.enemyPrefab)) nm.Prefabs.Add(e.enemyType.enemyPrefab);
    }
}
