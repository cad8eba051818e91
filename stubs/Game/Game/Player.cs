// Stand-in for the game's player: where they stand, what they hold, and the grab, drop and ship
// steps the mod's items go through.
using System.Linq;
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
            currentlyHeldObjectServer = g;
            g.playerHeldBy = this;
            g.isHeld = true;
            g.hasHitGround = false;
            g.NetworkObject?.ChangeOwnership(NetworkManager.Singleton.LocalClientId);
            g.EquipItem();
        }

        /// <summary>Lets go of the held item: it falls where it is, in the ship when the player is.</summary>
        public void DiscardHeldObject(bool placeObject = false, NetworkObject parentObjectTo = null, Vector3 placePosition = default, bool matchRotationOfParent = true)
        {
            var g = currentlyHeldObjectServer;
            if (g == null) return;
            currentlyHeldObjectServer = null;
            g.isHeld = false;
            g.isPocketed = false;
            g.DiscardItem();
            g.playerHeldBy = null;
            var parent = placeObject && parentObjectTo != null ? parentObjectTo.transform
                : isInElevator ? StartOfRound.Instance.elevatorTransform : RoundManager.Instance?.spawnedScrapContainer;
            g.transform.SetParent(parent, true);
            if (placeObject) g.transform.localPosition = placePosition;
            SetItemInElevator(isInHangarShipRoom, isInElevator, g);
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
