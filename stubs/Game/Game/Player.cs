// Stand-in for the game's player: where they stand, what they hold, and the grab, drop and ship
// steps the mod's items go through. What a player does reaches every player's game: a client's
// through the host, which does it too and passes it on.
using System;
using System.Linq;
using Newtonsoft.Json.Linq;
using Unity.Netcode;
using UnityEngine;

namespace GameNetcodeStuff
{
    public class PlayerControllerB : NetworkBehaviour
    {
        public string playerUsername = "Player";
        public ulong playerClientId;
        public int currentSuitID;
        public bool isInElevator, isInHangarShipRoom, isInsideFactory, isPlayerDead;
        public DeadBodyInfo deadBody;
        public GrabbableObject currentlyHeldObjectServer;
        public Camera gameplayCamera;
        public Light[] allHelmetLights = new Light[0];
        public float grabDistance = 3;
        public int grabbableObjectsMask = 1 << 6 | 1 << 8 | 1 << 11;

        /// <summary>What a player does, carried for every player of this game; once, with the round.</summary>
        internal static void CarryActions(NetworkManager nm)
        {
            Carry(nm, "moved", (p, a) =>
            {
                p.TeleportPlayer(new Vector3((float)a[0], (float)a[1], (float)a[2]));
                (p.isInElevator, p.isInHangarShipRoom, p.isInsideFactory) = ((bool)a[3], (bool)a[4], (bool)a[5]);
            });
            Carry(nm, "grab", (p, a) => { if (nm.SpawnManager.Find<GrabbableObject>((ulong)a[0]) is { } g) p.GrabObject(g); });
            Carry(nm, "drop", (p, a) =>
            {
                if (nm.SpawnManager.Find<GrabbableObject>((ulong)a[0]) is not { } g) return;
                var parent = (string)a[1] is { } name ? FindObjectsOfType<Transform>().FirstOrDefault(t => t.name == name) : null;
                p.LetGo(g, parent, new Vector3((float)a[2], (float)a[3], (float)a[4]), (bool)a[5], (bool)a[6]);
            });
        }

        // A player's call: on the host for a client, then on every other game.
        static void Carry(NetworkManager nm, string name, Action<PlayerControllerB, JArray> act)
        {
            nm.ServerRpcs[name] = (from, a) =>
            {
                if (Of(from) is { } p) act(p, a);
                nm.ClientRpc(name, null, a.Prepend(from).ToArray());
            };
            nm.Rpcs[name] = a => { if (Of((ulong)a[0]) is { } p && p != StartOfRound.Instance.localPlayerController) act(p, new JArray(a.Skip(1))); };
        }

        static PlayerControllerB Of(ulong id) => StartOfRound.Instance?.allPlayerScripts.FirstOrDefault(p => p.playerClientId == id);

        // What this game's player did, to the other games.
        void Tell(string name, params object[] args)
        {
            var nm = NetworkManager.Singleton;
            if (nm.IsServer) nm.ClientRpc(name, null, args.Prepend(playerClientId).ToArray());
            else nm.ServerRpc(name, args);
        }

        (Vector3, bool, bool, bool) told;

        /// <summary>Where this game's player is, and whether in the ship or the building, whenever it changes.</summary>
        private void Update()
        {
            if (this != StartOfRound.Instance?.localPlayerController) return;
            var now = (transform.position, isInElevator, isInHangarShipRoom, isInsideFactory);
            if (now == told) return;
            told = now;
            Tell("moved", now.position.x, now.position.y, now.position.z, isInElevator, isInHangarShipRoom, isInsideFactory);
        }

        public void TeleportPlayer(Vector3 pos, bool withRotation = false, float rot = 0, bool allowInteractTrigger = false, bool enableController = true)
        {
            transform.position = pos;
            if (withRotation) transform.rotation = Quaternion.Euler(0, rot, 0);
        }

        /// <summary>Picks up whatever item the camera looks at, within reach.</summary>
        public void BeginGrabObject()
        {
            var eye = gameplayCamera.transform;
            if (currentlyHeldObjectServer != null || !Physics.Raycast(eye.position, eye.forward, out var hit, grabDistance, grabbableObjectsMask, QueryTriggerInteraction.Ignore)) return;
            var g = hit.collider.GetComponentInParent<GrabbableObject>();
            if (g == null || !g.grabbable || g.isHeld || g.deactivated) return;
            GrabObject(g);
            Tell("grab", g.NetworkObjectId);
        }

        void GrabObject(GrabbableObject g)
        {
            currentlyHeldObjectServer = g;
            g.playerHeldBy = this;
            g.isHeld = true;
            g.hasHitGround = false;
            g.NetworkObject?.ChangeOwnership(playerClientId);
            g.EquipItem();
        }

        /// <summary>Lets go of the held item: it falls where it is, in the ship when the player is.</summary>
        public void DiscardHeldObject(bool placeObject = false, NetworkObject parentObjectTo = null, Vector3 placePosition = default, bool matchRotationOfParent = true)
        {
            var g = currentlyHeldObjectServer;
            if (g == null) return;
            var parent = placeObject && parentObjectTo != null ? parentObjectTo.transform
                : isInElevator ? StartOfRound.Instance.elevatorTransform : RoundManager.Instance?.spawnedScrapContainer;
            var at = placeObject ? placePosition : parent != null ? parent.InverseTransformPoint(g.transform.position) : g.transform.position;
            LetGo(g, parent, at, isInHangarShipRoom, isInElevator);
            Tell("drop", g.NetworkObjectId, parent?.name, at.x, at.y, at.z, isInHangarShipRoom, isInElevator);
        }

        // Let go at this point under the parent, in or out of the ship.
        void LetGo(GrabbableObject g, Transform parent, Vector3 at, bool inShipRoom, bool inElevator)
        {
            currentlyHeldObjectServer = null;
            g.isHeld = false;
            g.isPocketed = false;
            g.DiscardItem();
            g.playerHeldBy = null;
            g.transform.SetParent(parent, true);
            g.transform.localPosition = at;
            SetItemInElevator(inShipRoom, inElevator, g);
            g.FallToGround(true);
        }

        /// <summary>In or out of the ship; scrap brought aboard counts as collected unless it was there before the day.</summary>
        public void SetItemInElevator(bool droppedInShipRoom, bool droppedInElevator, GrabbableObject gObject)
        {
            gObject.isInElevator = droppedInElevator;
            if (gObject.isInShipRoom == droppedInShipRoom) return;
            gObject.isInShipRoom = droppedInShipRoom;
            if (gObject.scrapPersistedThroughRounds || !gObject.itemProperties.isScrap || RoundManager.Instance == null) return;
            RoundManager.Instance.scrapCollectedInLevel += droppedInShipRoom ? gObject.scrapValue : -gObject.scrapValue;
        }
    }
}
