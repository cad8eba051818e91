/*
 * Carries out the player's own commands that Do passes on through Extra, each driving the local
 * player (Me) or the round singletons the way the game itself would. Most actions first check the
 * phase or what is held, move the player with Stand where position matters, then run frames with
 * Wait so the game settles before the result goes to screen.
 */
using System.Linq;
using Unity.Netcode;
using UnityEngine;

namespace Example;

/// <summary>The player's own commands: grab, use, drop, desk, sell, type, mimic, vent and leave.</summary>
public partial class Host
{
    /// <summary>
    /// done starts true and only the default branch clears it, which makes Extra report the word as
    /// unknown. An empty or non-numeric id makes ulong.Parse throw a FormatException, which Do
    /// reports as Can't do that.
    /// </summary>
    partial void Commands(string command, string arg, ref bool done)
    {
        done = true;
        switch (command)
        {
            case "grab": Grab(ulong.Parse(arg)); break;
            case "use": Use(); break;
            // Only the exact argument ship drops inside the ship; any other argument, or none,
            // drops where the player stands.
            case "drop": Drop(arg == "ship"); break;
            case "desk": Desk(); break;
            case "sell": Sell(); break;
            case "type": Type(arg); break;
            case "mimic": Mimic(ulong.Parse(arg)); break;
            case "vent": Vent(); break;
            case "leave": Leave(); break;
            default: done = false; break;
        }
    }

    static T Find<T>(ulong id) where T : Component => NetworkManager.Singleton.SpawnManager.Find<T>(id);

    // Where the player stands: in the ship, inside the building or outside.
    static void Stand(Vector3 at)
    {
        Me.TeleportPlayer(at);
        // Only positions far below the surface count as inside the building. The ship-room box, 12
        // by 8 m across x and z, matches the floor collider Content gives the ship.
        Me.isInsideFactory = at.y < -100;
        Me.isInElevator = Me.isInHangarShipRoom = Mathf.Abs(at.x) < 6 && Mathf.Abs(at.z) < 4 && Mathf.Abs(at.y) < 2;
    }

    /// <summary>Walks up to the item and picks it up; like the mod's self-test, with what lies around it out of the way for the moment.</summary>
    void Grab(ulong id)
    {
        var g = Find<GrabbableObject>(id);
        if (g == null) { screen.WriteLine($"There's no item #{id}."); return; }
        if (Me.currentlyHeldObjectServer != null) { screen.WriteLine("Your hands are full; drop first."); return; }
        // Only colliders enabled now are collected, so re-enabling them afterwards restores the
        // earlier state without switching on ones that were off; meanwhile only the target can be
        // reached.
        var others = Object.FindObjectsOfType<GrabbableObject>().Where(o => o != g)
            .SelectMany(o => o.GetComponentsInChildren<Collider>()).Where(c => c.enabled).ToList();
        foreach (var c in others) c.enabled = false;
        Stand(g.transform.position + new Vector3(0.9f, 0, 0));
        var eyes = Me.gameplayCamera.transform;
        // Faces the camera at the world-space centre of the item's box collider, which every item
        // from Content has, so the grab is made looking at it.
        eyes.rotation = Quaternion.LookRotation(g.transform.TransformPoint(g.GetComponent<BoxCollider>().center) - eyes.position);
        Me.BeginGrabObject();
        eyes.localRotation = Quaternion.identity;
        foreach (var c in others) c.enabled = true;
        Wait(0.5f);
        screen.WriteLine(Me.currentlyHeldObjectServer == g ? $"You pick up #{id} {g.itemProperties.itemName}." : $"You can't pick up #{id}.");
    }

    void Use()
    {
        var g = Me.currentlyHeldObjectServer;
        if (g == null) { screen.WriteLine("You aren't holding anything."); return; }
        screen.WriteLine($"You use the {g.itemProperties.itemName}.");
        g.UseItemOnClient(true);
        Wait(0.5f);
    }

    void Drop(bool inShip)
    {
        var g = Me.currentlyHeldObjectServer;
        if (g == null) { screen.WriteLine("You aren't holding anything."); return; }
        // One metre off the ship's origin in x and z lies inside the ship-room box, so the item is
        // dropped as part of the ship; the short wait lets the move register first.
        if (inShip) { Stand(Sor.elevatorTransform.position + new Vector3(1, 0, 1)); Wait(0.1f); }
        Me.DiscardHeldObject();
        Wait(6);
        screen.WriteLine($"You drop the {g.itemProperties.itemName}{(inShip ? " in the ship" : "")}: " + Describe(g));
    }

    void Desk()
    {
        var desk = Object.FindObjectOfType<DepositItemsDesk>();
        var g = Me.currentlyHeldObjectServer;
        // The desk only exists on a level that spawns neither enemies nor scrap, which in Content
        // is Gordion alone.
        if (Sor.inShipPhase || Sor.currentLevel.spawnEnemiesAndScrap) { screen.WriteLine("The desk is at the Company: land on Gordion."); return; }
        if (g == null) { screen.WriteLine("You aren't holding anything."); return; }
        // The desk stands at (0, 0, -40), so the player lands at (0, 0, -38.5), outside the ship
        // box.
        Stand(desk.transform.position + new Vector3(0, 0, 1.5f));
        Wait(0.1f);
        Me.DiscardHeldObject(true, desk.deskObjectsContainer, new Vector3(0, 0, 0), false);
        Wait(6);
        screen.WriteLine($"You put the {g.itemProperties.itemName} on the desk: " + Describe(g));
    }

    void Sell()
    {
        var desk = Object.FindObjectOfType<DepositItemsDesk>();
        if (desk.deskObjectsContainer.GetComponentsInChildren<GrabbableObject>().Length == 0) { screen.WriteLine("Nothing is on the desk."); return; }
        desk.SellItemsOnServer();
        Wait(10);
    }

    void Type(string text)
    {
        var t = Object.FindObjectOfType<Terminal>();
        // The typed text is appended after what the terminal shows and its length goes to
        // textAdded, so OnSubmit takes exactly the new part as the command.
        t.screenText.text = t.currentText + text;
        t.textAdded = text.Length;
        t.OnSubmit();
        screen.WriteLine(t.screenText.text.Trim('\n'));
    }

    void Mimic(ulong id)
    {
        var body = Find<GrabbableObject>(id);
        // Picks the Masked type that has a prefab; the spawn goes to a navmesh point within 5 m of
        // a spot 1.5 m along +x from the item.
        var type = Resources.FindObjectsOfTypeAll<EnemyType>().FirstOrDefault(e => e.enemyName == "Masked" && e.enemyPrefab != null);
        if (body == null || Sor.inShipPhase) { screen.WriteLine($"There's no item #{id} on this moon."); return; }
        var at = Rm.GetNavMeshPosition(body.transform.position + new Vector3(1.5f, 0, 0), default, 5);
        Rm.SpawnEnemyGameObject(at, 0, -1, type).TryGet(out var mimic);
        screen.WriteLine($"A mimic (#{mimic.NetworkObjectId}) comes out beside #{id} and stands there.");
        Wait(1);
    }

    void Vent()
    {
        var vent = Rm.allEnemyVents.FirstOrDefault(v => v != null && !v.occupied);
        if (vent == null) { screen.WriteLine("There's no free vent."); return; }
        // The enemy is due 10 after the current day time; put is false when the game assigns
        // nothing.
        bool put = Rm.AssignRandomEnemyToVent(vent, Rm.timeScript.currentDayTime + 10);
        screen.WriteLine(put ? $"The game puts a {vent.enemyType.enemyName} into the vent at {At(vent.transform.position)}." : "Nothing more can come in.");
    }

    void Leave()
    {
        if (Sor.inShipPhase) { screen.WriteLine("The ship isn't on a moon."); return; }
        string moon = Sor.currentLevel.PlanetName;
        Sor.EndGameServerRpc((int)Me.playerClientId);
        Wait(1);
        screen.WriteLine($"The ship leaves {moon}. Day {Sor.gameStats.daysSpent} is over; the game is saved ({GameNetworkManager.Instance.currentSaveFileName}).");
    }
}
