using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

namespace CrewExpendable
{
    internal static class Raise
    {
        internal static int Count;

        // when each mimic may look at each body again - a minute after it last did
        private static readonly Dictionary<(ulong, ulong), float> again = new Dictionary<(ulong, ulong), float>();

        // bodies that are on their way to rising but haven't come apart yet - so a body is
        // spoken for, and two mimics don't both reply to the same one
        private static readonly HashSet<ulong> rising = new HashSet<ulong>();

        public static void NewLanding()
        {
            Count = 0;
            again.Clear();
            rising.Clear();
        }

        public static IEnumerator Watch()
        {
            while (true)
            {
                yield return new WaitForSeconds(1);
                if (!Net.IsHost || !Plugin.C.Raise.Value || (Mirage.Installed && !Plugin.C.MirageRaise.Value) || !Landed) continue;
                try { Look(); } catch (System.Exception e) { Plugin.Log.LogError("Couldn't check for mimics near bodies: " + e); }
            }
        }

        private static bool Landed
        {
            get
            {
                var s = StartOfRound.Instance;
                return s != null && s.shipHasLanded && !s.shipIsLeaving && !s.inShipPhase;
            }
        }

        // Only the host decides, so the number doesn't depend on how any one client is feeling.
        private static void Look()
        {
            // Pending raisings already hold a slot, so a max of 3 with 2 raised and 1 waiting
            // stops here before any body is looked at.
            if (Count + rising.Count >= Plugin.C.RaiseMax.Value) return;
            if (!Room(rising.Count)) return;
            var mimics = RoundManager.Instance.SpawnedEnemies.OfType<MaskedPlayerEnemy>().Where(Able).ToList();
            if (mimics.Count == 0) return;
            foreach (var body in Object.FindObjectsOfType<CrewBody>().Cast<NetworkBehaviour>().Concat(RemnantsMod.Bodies()))
            {
                if (!AnyCanRise(body)) continue;
                if (rising.Contains(body.NetworkObjectId)) continue;
                foreach (var m in mimics)
                {
                    var at = (m.NetworkObjectId, body.NetworkObjectId);
                    // The wait is per mimic and body pair, so another mimic can still try a body
                    // this one was just refused.
                    if (again.TryGetValue(at, out var last) && Time.time < last) continue;
                    if (!Sees(m, body)) continue;
                    // The wait is set before the chance roll, so a failed roll also costs that
                    // mimic a minute on that body: one roll per pair per minute.
                    again[at] = Time.time + 60;
                    if (Random.value >= Plugin.C.RaiseChance.Value) continue;
                    // spoken for: another mimic that glimpses it can't rise it
                    rising.Add(body.NetworkObjectId);
                    // not right here, this moment: only after the delay
                    StartOfRound.Instance.StartCoroutine(Rise(m, body, body.NetworkObjectId));
                    // a landing holds only so many, so stop once the limit is reached, or
                    // a big pile of bodies would have every mimic on board standing up at once
                    if (Count + rising.Count >= Plugin.C.RaiseMax.Value || !Room(rising.Count)) return;
                    // One mimic per body per pass; the body is already marked as rising.
                    break;
                }
            }
        }

        /// <summary>Whether another mimic fits under the limit, counting the living ones, those waiting in vents and those on the way.</summary>
        private static bool Room(int onTheWay)
        {
            if (!Mirage.LimitsRaising) return true;
            var living = RoundManager.Instance.SpawnedEnemies.OfType<MaskedPlayerEnemy>().Where(m => m != null && !m.isEnemyDead).ToList();
            // With no living masked enemy there is no kind to count against, so there is always
            // room.
            if (living.Count == 0) return true;
            var kind = living[0].enemyType;
            var inVents = (RoundManager.Instance.allEnemyVents ?? System.Array.Empty<EnemyVent>())
                .Count(v => v != null && v.occupied && Mirage.SameKind(v.enemyType, kind));
            // With a limit of 4, two living, one in a vent and one on the way make 2 + 1 + 1 = 4,
            // which is not under 4, so there is no room.
            return living.Count + inVents + onTheWay < Mirage.Limit(kind);
        }

        /// <summary>A mimic that's alive, free and not stunned; a raised one only where raised ones may raise.</summary>
        private static bool Able(MaskedPlayerEnemy m) => m != null && m.IsSpawned && !m.isEnemyDead && !m.inKillAnimation
            && m.stunNormalizedTimer <= 0 && (Plugin.C.RaisedCanRaise.Value || m.GetComponent<RaisedLook>() == null);

        // Settled, held by nobody, not on the counter, in the ship only where that's allowed,
        // and of a kind that may rise.
        internal static bool CanRise(CrewBody b) => b != null && b.IsSpawned && b.Settled && !b.isHeld && !b.isHeldByEnemy && !b.OnCounter()
            && (Plugin.C.RaiseInShip.Value || (!b.isInShipRoom && !b.isInElevator))
            && Looks.CanRise(b.Look.Kind);

        private static bool AnyCanRise(NetworkBehaviour b) => b is CrewBody cb ? CanRise(cb) : RemnantsMod.CanRise(b);

        private static Vector3 Middle(NetworkBehaviour b) => b is CrewBody cb ? cb.Middle : b.transform.position;

        private static bool Sees(MaskedPlayerEnemy m, NetworkBehaviour b)
        {
            var eye = m.transform.position;
            var high = Middle(b);
            // The height gap under 2.5 keeps a mimic from raising a body on the floor above or
            // below it. The line runs from 1.5 above the mimic's feet to 0.3 above the body's
            // middle, and triggers never block it.
            return Mathf.Abs(eye.y - high.y) < 2.5f && Vector3.Distance(eye, high) <= Plugin.C.RaiseDistance.Value
                && !Physics.Linecast(eye + Vector3.up * 1.5f, high + Vector3.up * 0.3f,
                    StartOfRound.Instance.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore);
        }

        private static IEnumerator Rise(MaskedPlayerEnemy by, NetworkBehaviour body, ulong id)
        {
            // a round that ends mid-wait abandons the call, and the next one starts over
            var landing = Spawner.Landing;
            yield return new WaitForSeconds(Plugin.C.RaiseDelay.Value);
            // A body whose landing has changed is dropped without touching the counters.
            if (landing != Spawner.Landing) yield break;
            // The body stops being spoken for whether it rises or not, so another mimic may try it
            // after its own wait.
            rising.Remove(id);
            // Everything is checked again after the delay, because the mimic may have died or been
            // stunned, the body may have been picked up, or the limit may have been reached
            // meanwhile.
            if (!Landed || Count >= Plugin.C.RaiseMax.Value || !Room(0) || !Able(by) || !AnyCanRise(body)) yield break;
            try { Now(by, body); }
            catch (System.Exception e) { Plugin.Log.LogError("Couldn't raise a body: " + e); }
        }

        private static void Now(MaskedPlayerEnemy by, NetworkBehaviour body)
        {
            var rm = RoundManager.Instance;
            // The mimic stands on the navmesh within 5 of the body's middle.
            var spot = rm.GetNavMeshPosition(Middle(body), default(NavMeshHit), 5f);
            if (!rm.GotNavMeshPositionResult)
            {
                Plugin.Log.LogInfo("A body had nowhere to stand, so it stays down");
                return;
            }
            var made = rm.SpawnEnemyGameObject(spot, body.transform.eulerAngles.y, -1, by.enemyType);
            if (!made.TryGet(out var mimic)) { Plugin.Log.LogWarning("The game couldn't make a mimic"); return; }
            // Only a mimic that was really made counts toward the limit.
            Count++;

            // what the body is wearing, without its pose
            var look = body is CrewBody cb ? cb.Look.WithoutPose() : RemnantsMod.LookOf(body);
            // The new mimic is inside or outside as the one that raised it was.
            var outside = by.isOutside;
            Plugin.Log.LogInfo($"A mimic raised a body ({Count} of at most {Plugin.C.RaiseMax.Value} this landing)");
            // to every client, with whether the look is this mod's to keep
            Net.SendRaised(mimic.NetworkObjectId, look, outside, !Mirage.DecidesLook);
            // the body is gone once the mimic stands
            body.NetworkObject.Despawn(true);
        }

        // What a raising needs done to the mimic it made - everyone, the host included, comes
        // through the one route, once the mimic has appeared on their end.
        public static IEnumerator Apply(ulong id, BodyLook look, bool outside, bool keep)
        {
            MaskedPlayerEnemy m = null;
            // Each client waits up to 10 seconds for the spawned mimic to reach it, checking every
            // frame.
            var end = Time.time + 10;
            while ((m = Net.Find<MaskedPlayerEnemy>(id)) == null && Time.time < end) yield return null;
            if (m == null) { Plugin.Log.LogWarning("A raised body never appeared here"); yield break; }
            // two whole updates before touching it
            yield return null;
            yield return null;
            // The mimic may have been destroyed during those two frames.
            if (m == null) yield break;
            m.removedPowerLevel = true;
            var lookOn = m.gameObject.AddComponent<RaisedLook>();
            // When the look isn't kept, RaisedLook is still added but its Look stays null, so it
            // never repaints.
            if (keep)
            {
                m.allowSpawningWithoutPlayer = true;
                m.SetEnemyOutside(outside);
                lookOn.Look = look;
            }
            // Silencing is done only by the host, only with Mirage present, and only when its
            // voices are turned off.
            if (!Net.IsHost || !Mirage.Installed || Plugin.C.MirageVoices.Value) yield break;
            // Mirage's voice for it is silenced after half a second
            yield return new WaitForSeconds(0.5f);
            if (m != null) Mirage.Silence(m);
        }
    }

    // Keeps a raised mimic wearing the body's look and cosmetics, repainting a skin only
    // where its material is no longer the one painted on it.
    internal class RaisedLook : MonoBehaviour
    {
        public BodyLook Look;
        private MaskedPlayerEnemy mimic;
        private readonly Material[] mine = new Material[3];
        private float next;

        /// <summary>
        /// This builds a new array on every read. The order LOD0 to LOD2 matches the slots in mine.
        /// </summary>
        private Renderer[] Skins => new[] { mimic.rendererLOD0, mimic.rendererLOD1, mimic.rendererLOD2 };

        private void LateUpdate()
        {
            // The look is reapplied at most every quarter second.
            if (Look == null || Time.time < next) return;
            next = Time.time + 0.25f;
            if (mimic == null) mimic = GetComponent<MaskedPlayerEnemy>();
            if (mimic == null) return;
            // This is cleared on every pass, not just once.
            mimic.mimickingPlayer = null;
            mimic.allowSpawningWithoutPlayer = true;
            var skins = Skins;
            for (int i = 0; i < 3; i++)
            {
                if (skins[i] == null) continue;
                // the model hasn't put this one's material back since it was last handed back
                if (mine[i] != null && skins[i].sharedMaterial == mine[i]) continue;
                Looks.Paint(skins[i], Look);
                mine[i] = skins[i].sharedMaterial;
            }
            Cosmetics.WearMimic(mimic, Look.Cosmetics);
        }

        // Whether every skin still shows what was painted on it.
        internal bool Right =>
            mimic != null
            && mine.All(m => m != null)
            && Skins.Select((s, i) => s == null || s.sharedMaterial == mine[i]).All(ok => ok);
    }

    // Remnants, reached by reflection: its own body and gear spawning can be turned off, it can
    // be asked to place bodies, and its bodies can rise.
    internal static class RemnantsMod
    {
        private const string Id = "KawaiiBone.Remnants";
        private static Type bodyType;
        private static MethodInfo placeGear;
        private static MethodInfo placeBodies;
        private static MethodInfo suitOf;
        private static FieldInfo instance, bodySpawner;

        public static bool Installed { get; private set; }
        public static Parts Parts => new Parts(Installed, Plugin.C.RemnantsBodies.Value, Plugin.C.RemnantsGear.Value);

        public static void Setup(Harmony harmony)
        {
            // Without Remnants, or with it not loaded, Installed stays false and nothing is
            // patched.
            if (!BepInEx.Bootstrap.Chainloader.PluginInfos.TryGetValue(Id, out var info) || info.Instance == null) return;
            try
            {
                var asm = info.Instance.GetType().Assembly;
                // The lookup throws when the type is missing, so that case ends up in the catch
                // below.
                bodyType = asm.GetType("Remnants.Behaviours.BodySuitBehaviour", true);
                suitOf = bodyType.GetProperty("saveSuitIndex", AnyWay)?.GetGetMethod(true);
                placeGear = asm.GetType("Remnants.Behaviours.SpawnRemnantItemsBehaviour", true)
                    .GetMethod("SpawnRemnantItems", AnyWay, null, new[] { typeof(RoundManager) }, null);
                placeBodies = asm.GetType("Remnants.Behaviours.SpawnBodiesBehaviour", true)
                    .GetMethod("SpawnBodiesOnPositions", AnyWay, null, new[] { typeof(List<Vector3>), typeof(bool) }, null);
                instance = info.Instance.GetType().GetField("Instance", AnyWay);
                bodySpawner = info.Instance.GetType().GetField("SpawningBodyBeh", AnyWay);
                if (suitOf == null || placeGear == null || placeBodies == null || instance == null || bodySpawner == null)
                    throw new MissingMemberException("some of what it needs isn't there");
                // their own steps are skipped only where their part has been turned off
                harmony.Patch(placeGear, prefix: new HarmonyMethod(typeof(RemnantsMod), nameof(GearPrefix)));
                harmony.Patch(placeBodies, prefix: new HarmonyMethod(typeof(RemnantsMod), nameof(BodiesPrefix)));
                // Installed is set only once both prefixes are in place.
                Installed = true;
                Plugin.Log.LogInfo($"Remnants {info.Metadata.Version} found: using the settings under Remnants"
                    + $" (bodies: {Plugin.C.RemnantsBodies.Value}, gear: {Plugin.C.RemnantsGear.Value})");
            }
            catch (Exception e)
            {
                Installed = false;
                // Only this harmony's prefixes are removed, so patches from other mods stay.
                if (placeGear != null) harmony.Unpatch(placeGear, HarmonyPatchType.Prefix, harmony.Id);
                if (placeBodies != null) harmony.Unpatch(placeBodies, HarmonyPatchType.Prefix, harmony.Id);
                Plugin.Log.LogWarning($"This version of Remnants ({info.Metadata.Version}) is different from the"
                    + " one these settings were made for (1.4.4), so they do nothing and both mods"
                    + $" run as usual: {e.Message}");
            }
        }

        private static bool GearPrefix(object __instance)
        {
            // When their gear is off, the spawn spots are emptied and their own step is skipped by
            // returning false.
            if (!Installed || Parts.TheirGear) return true;
            (__instance.GetType().GetProperty("BodySpawnPositions")?.GetValue(__instance) as List<Vector3>)?.Clear();
            return false;
        }

        /// <summary>
        /// Returning false skips Remnants' own body spawning.
        /// </summary>
        private static bool BodiesPrefix() => !Installed || Parts.TheirBodies;

        // has Remnants place its bodies at these spots
        public static void Place(List<Vector3> at)
        {
            if (!Installed || at.Count == 0) return;
            // Instance is static, so it is read with null. Invoke wraps errors, so the inner
            // message is the one logged.
            try { placeBodies.Invoke(bodySpawner.GetValue(instance.GetValue(null)), new object[] { at, true }); }
            catch (Exception e) { Plugin.Log.LogWarning("Remnants couldn't place its bodies: " + (e.InnerException ?? e).Message); }
        }

        public static bool IsBody(Component c) => Installed && c != null && c.GetComponent(bodyType) != null;

        public static List<NetworkBehaviour> Bodies() => Installed
            ? Object.FindObjectsOfType(bodyType).OfType<NetworkBehaviour>().Where(b => b != null && b.IsSpawned).ToList()
            : new List<NetworkBehaviour>();

        // On the moon: held by nobody and not brought aboard
        public static bool OnMoon(NetworkBehaviour b)
        {
            var g = b.GetComponent<GrabbableObject>();
            return g == null || (!g.isHeld && !g.isInShipRoom && !g.isInElevator);
        }

        // A Remnants body rises only where that's turned on: held by nobody, not on the counter,
        // in the ship only where that's allowed, and a default body unless any body may rise.
        public static bool CanRise(NetworkBehaviour b)
        {
            if (b == null || !b.IsSpawned || !Plugin.C.RemnantsRaise.Value) return false;
            var g = b.GetComponent<GrabbableObject>();
            // A body with no GrabbableObject passes the held, counter and ship checks.
            return (g == null || (!g.isHeld && !g.isHeldByEnemy && !CrewBody.OnCounter(g.transform)
                    && (Plugin.C.RaiseInShip.Value || (!g.isInShipRoom && !g.isInElevator))))
                && (Plugin.C.RaiseAnyBody.Value || b.name.Contains("DefaultBody"));
        }

        // what the body is wearing: the suit it was saved with
        public static BodyLook LookOf(NetworkBehaviour b)
        {
            // A suit index out of range leaves Suit null.
            var index = (int)suitOf.Invoke(b, null);
            var suits = StartOfRound.Instance.unlockablesList.unlockables;
            return new BodyLook { Suit = index >= 0 && index < suits.Count ? suits[index].unlockableName : null };
        }

        private static BindingFlags AnyWay => BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;

        // runs Remnants' own gear step
        internal static void TheirGearStep() => placeGear.Invoke(
            instance.FieldType.GetField("SpawnRemnantItemsBeh").GetValue(instance.GetValue(null)), new object[] { RoundManager.Instance });
    }
}
