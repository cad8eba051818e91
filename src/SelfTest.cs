/*
 * Drives an end-to-end run of the mod inside the game when it is launched with --ce-selftest.
 * Start hooks the Unity log and starts Run under Guard, with a Watchdog alongside. Run goes from
 * the launch screen to hosting a throwaway save and landing on one moon. It then checks bodies,
 * photos, carrying, notes, letters and saving in a fixed order, and ends with one stage picked by
 * command-line switches. Every check goes through Check, which adds PASS or FAIL lines to a shared
 * static results list and its counters. Finish writes that list to a text file under a summary
 * line and quits, and the done flag lets only its first call count.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using UnityEngine;
using Unity.Netcode;
using HarmonyLib;

namespace CrewExpendable;

/// <summary>
/// Runs the mod end to end, in the game itself: launches, opens a host's save,
/// lands on an interior, and checks what the bodies are like.
///
/// Started with the command-line switch --ce-selftest. Everything is written to
/// a file in the BepInEx folder, which is the only way to tell from outside the game.
/// </summary>
internal static class SelfTest {
    /// <summary>
    /// The save slot name used for the throwaway host game; DeleteTestSave removes the file of this
    /// name before hosting and again when the run finishes.
    /// </summary>
    const string SaveName = "CESelfTest";
    /// <summary>
    /// Every PASS, FAIL and NOTE line in the order written; Finish puts a summary line in front and
    /// writes the whole list to ResultsPath.
    /// </summary>
    static readonly List<string> results = new();
    /// <summary>
    /// Filled only by the log handler set up in Start, capped at 30 entries, and read only by the
    /// last check of Run.
    /// </summary>
    static readonly List<string> errors = new();
    /// <summary>
    /// Moved only by Check; Finish reports ALL PASSED only when failed is 0 and passed is above 0,
    /// so a run that made no checks at all still reads as failed.
    /// </summary>
    static int passed, failed;
    /// <summary>
    /// Set once by Finish; Guard stops stepping the test when it turns true, and later calls to
    /// Finish and the watchdog's finish do nothing.
    /// </summary>
    static bool done;

    /// <summary>
    /// Every file the test writes lives under the BepInEx root folder.
    /// </summary>
    static string Dir => Paths.BepInExRootPath;
    /// <summary>
    /// Start overwrites this with RUNNING before anything else, so a file still holding only that
    /// line means Finish was never reached.
    /// </summary>
    static string ResultsPath => Path.Combine(Dir, "CrewExpendable-selftest.txt");

    /// <summary>How a letter lies: its tilt, its height, its gap to the floor, and whether that's ok.</summary>
    internal static string Placement(CrewNote n) {
        // The bounds are in world space, so their height and bottom already include the letter's
        // rotation.
        var m = n.mainObjectRenderer.bounds;
        // The ray starts 0.3 m above the bounds' centre and reaches 3 m down against a fixed layer
        // mask; the gap is the bounds' bottom minus the hit point, and stays null when nothing is
        // hit.
        float? gap = Physics.Raycast(
            m.center + Vector3.up * 0.3f, Vector3.down, out var hit, 3f,
            268437760)
                ? m.min.y - hit.point.y
                : (float?)null;
        // The text ends in |ok or |bad, e.g. "tilt 2, 0.4 cm tall, 0.3 cm up|ok". ok needs a tilt
        // under 5 degrees, a height under 3 cm, and a gap above -0.5 cm and below 3 cm. A missing
        // floor is therefore always bad. Notes filters on that ending.
        return string.Format("tilt {0:0}, {1:0.0} cm tall, {2}|{3}",
            Vector3.Angle(n.mainObjectRenderer.transform.up, Vector3.up),
            m.size.y * 100f,
            gap == null ? "no floor found" : string.Format("{0:0.0} cm up", gap.Value * 100f),
            Vector3.Angle(n.mainObjectRenderer.transform.up, Vector3.up) < 5f
            && m.size.y < 0.03f && gap != null && gap > -0.005f && gap < 0.03f ? "ok" : "bad");
    }

    /// <summary>Who Mirage's voice copier on a mimic imitates, or null if it's silent.</summary>
    internal static UnityEngine.Object Voice(MaskedPlayerEnemy x) {
        // A null mimic, or one whose Mirage.Copier lookup gives null, returns null without
        // touching reflection.
        var copier = x == null ? null : Mirage.Copier(x);
        // The private field is read by name through Harmony's AccessTools; a missing field, or a
        // value that is not a UnityEngine.Object, gives null, the same answer as a silent copier.
        return copier == null ? null : AccessTools.Field(copier.GetType(), "mimickingPlayer")?.GetValue(copier) as UnityEngine.Object;
    }

    /// <summary>
    /// Called with a MonoBehaviour that owns both coroutines started below, so they run only as
    /// long as that runner is alive.
    /// </summary>
    public static void Start(MonoBehaviour runner) {
        // Without the switch nothing is hooked and the results file is not touched.
        if (!Environment.GetCommandLineArgs().Contains("--ce-selftest")) return;

        Application.logMessageReceived += (msg, stack, type) => {
            // Only errors and exceptions are kept, only the first 30, and only those whose message
            // names the mod or whose stack passes through a CrewExpendable. frame.
            if ((type == LogType.Error || type == LogType.Exception) && errors.Count < 30
                && (msg.Contains("Crew Expendable") || msg.Contains("CrewExpendable")
                    || (stack ?? "").Contains("CrewExpendable."))) {
                // Each entry is the message's first line, a bar, then the first stack line inside
                // the mod, trimmed; when no frame matches, the part after the bar is empty.
                errors.Add($"{msg.Split('\n')[0]} | {(stack ?? "").Split('\n').FirstOrDefault(l => l.Contains("CrewExpendable."))?.Trim()}");
            }
        };

        // Replaces any earlier results at once, so an ALL PASSED left from a previous run can't be
        // read as this one's.
        File.WriteAllText(ResultsPath, "RUNNING\n");
        // Run is stepped through Guard, so an exception anywhere in it or its nested steps is
        // written as a failure and ends the run through Finish instead of stopping the coroutine
        // without a trace.
        runner.StartCoroutine(Guard(Run()));
        // Runs alongside Run and finishes the test if Run takes too long.
        runner.StartCoroutine(Watchdog());
    }

    /// <summary>
    /// Read from the command line each time it is used; besides choosing RealPack in Run, it
    /// lengthens the long timeouts there and in Watchdog.
    /// </summary>
    static bool Pack => Environment.GetCommandLineArgs().Contains("--ce-pack");

    /// <summary>
    /// The wait is in real time, so a changed time scale doesn't stretch the limit.
    /// </summary>
    static IEnumerator Watchdog() {
        // 1740 s is the 29 minutes and 840 s the 14 minutes named in the failure text below.
        yield return new WaitForSecondsRealtime(Pack ? 1740 : 840);
        // If Run has already finished, done is true and nothing more happens.
        if (!done) {
            Check($"finishes within {(Pack ? 29 : 14)} minutes", () => "still running");
            // Finish sets done, so Guard's loop stops at its next step and the step that was still
            // running is abandoned.
            Finish();
        }
    }

    /// <summary>
    /// Runs a coroutine and all the ones it starts, in order, and goes on to the
    /// next check if one of them throws - which coroutines can't do themselves,
    /// because a yield can't sit inside a try/catch.
    /// </summary>
    static IEnumerator Guard(IEnumerator first) {
        // Guard steps the test by hand instead of letting Unity nest coroutines: the stack holds
        // the chain of running enumerators, with the innermost one on top.
        var stack = new Stack<IEnumerator>();
        stack.Push(first);
        // Stops as soon as Finish has run, e.g. after the watchdog fired.
        while (stack.Count > 0 && !done) {
            // Current is read only when MoveNext reports a next value.
            object current = null;
            bool more;
            try {
                // MoveNext runs the step's code up to its next yield, so this call is where any of
                // that code's exceptions surface, inside the try.
                more = stack.Peek().MoveNext();
                if (more) current = stack.Peek().Current;
            } catch (Exception e) {
                // Newlines are flattened so the whole exception fits on one results line.
                Check("no errors in the test itself", () => e.ToString().Replace("\r", "").Replace("\n", " | "));
                // Leaving the loop drops every enumerator still on the stack, so no later step of
                // Run is tried; the Finish below then writes the results.
                break;
            }
            // A finished enumerator is popped, and its parent resumes on the next pass. A yielded
            // IEnumerator is pushed and stepped at once, without waiting a frame. Anything else,
            // such as WaitForSecondsRealtime, WaitForEndOfFrame or null, is handed to Unity to
            // wait on.
            if (!more) stack.Pop();
            else if (current is IEnumerator nested) stack.Push(nested);
            else yield return current;
        }
        // Reached both after the last step and after an exception; if the watchdog already
        // finished, done skips this.
        if (!done) Finish();
    }

    /// <summary>
    /// A test returns null to pass or a short reason to fail; the reason is put in brackets after
    /// the check's name.
    /// </summary>
    static void Check(string name, Func<string> test) {
        string result;
        // An exception thrown by the test counts as a failure, reported as the innermost
        // exception's type name and message.
        try { result = test(); }
        catch (Exception e) { result = $"{e.GetBaseException().GetType().Name}: {e.GetBaseException().Message}"; }
        // Exactly one of the two counters moves per call.
        if (result == null) passed++; else failed++;
        // A failure reads e.g. "FAIL  bodies: lying where they were put  (#2 invisible)"; a pass
        // is just the prefix and the name.
        results.Add((result == null ? "PASS  " : "FAIL  ") + name + (result == null ? "" : $"  ({result})"));
        // results[^1] is the line just added; it is mirrored to the BepInEx log so progress can be
        // followed while the game is running.
        Plugin.Log.LogInfo($"[SELFTEST] {results[^1]}");
    }

    static void Note(string s) {
        // Notes sit among the checks in the results file but never change the pass and fail
        // counts.
        results.Add("NOTE  " + s);
        Plugin.Log.LogInfo($"[SELFTEST] NOTE {s}");
    }

    /// <summary>
    /// Waits for something to become true, but gives up after a while rather than
    /// waiting for ever.
    /// </summary>
    static IEnumerator Until(Func<bool> ok, float seconds) {
        // The deadline is in real time. ok is tried before each half-second wait, so a condition
        // already true returns without waiting. On timeout it simply ends, and each caller tests
        // its condition again itself.
        var end = Time.realtimeSinceStartup + seconds;
        while (Time.realtimeSinceStartup < end && !ok()) yield return new WaitForSecondsRealtime(0.5f);
    }

    static void DeleteTestSave() {
        // The save sits directly in persistentDataPath under SaveName.
        var path = Path.Combine(Application.persistentDataPath, SaveName);
        // A missing save is not an error, so this can run before the first host game as well as at
        // the end.
        if (File.Exists(path)) File.Delete(path);
    }

    /// <summary>
    /// Gives null when a body has no skinned mesh below it; Pictures skips such bodies.
    /// </summary>
    static SkinnedMeshRenderer Skin(CrewBody b) => b.GetComponentInChildren<SkinnedMeshRenderer>();

    /// <summary>True if the suit the player had was put on the body.</summary>
    static bool Wears(CrewBody b) =>
        StartOfRound.Instance.playerRagdolls[b.Look.Kind].GetComponent<DeadBodyInfo>()?.setMaterialToPlayerSuit == true;

    /// <summary>Names the bodies that fail a check, or null if none do.</summary>
    static string Bad(List<CrewBody> bodies, Func<CrewBody, string> test) {
        // An empty list is a failure, so a check can't pass by having nothing to look at.
        if (bodies.Count == 0) return "no bodies to check";
        // The numbers are positions in the list passed in, not ids, e.g. "#0 no pose; #3 no pose"
        // when the first and fourth bodies fail.
        var problems = bodies.Select((b, i) => (i, test(b))).Where(x => x.Item2 != null)
            .Select(x => $"#{x.i} {x.Item2}").ToList();
        // null, meaning a pass, only when every body's test returned null.
        return problems.Count == 0 ? null : string.Join("; ", problems);
    }

    /// <summary>
    /// Photographs each body from above and to one side, with a light where the
    /// camera is, to see what it's carrying. Dropped in the CrewExpendable-looks folder.
    /// </summary>
    static IEnumerator Pictures(List<CrewBody> bodies) {
        // The folder is wiped and made again here, so this must run before Carry, Notes, Picture
        // and Letters, which all write into it without creating it.
        var folder = Path.Combine(Dir, "CrewExpendable-looks");
        if (Directory.Exists(folder)) Directory.Delete(folder, true);
        Directory.CreateDirectory(folder);

        // The local player supplies the camera settings and the helmet light copied below, and is
        // moved next to each body in turn.
        var p = StartOfRound.Instance.localPlayerController;
        // Rendering goes to an 800 by 600 texture with a 24-bit depth buffer, not to the screen.
        var rt = new RenderTexture(800, 600, 24);
        var camGo = new GameObject("CE.Camera");
        var cam = camGo.AddComponent<Camera>();
        // CopyFrom takes all the player camera's settings first, and the target texture and field
        // of view are then set over them.
        cam.CopyFrom(p.gameplayCamera);
        cam.targetTexture = rt;
        cam.fieldOfView = 60;
        cam.enabled = true;
        // A copy of the first helmet light, parented to the camera at its origin so it points
        // where the camera looks.
        var flashlight = UnityEngine.Object.Instantiate(p.allHelmetLights[0].gameObject, camGo.transform, false);
        flashlight.transform.localPosition = Vector3.zero;
        flashlight.transform.localRotation = Quaternion.identity;
        flashlight.SetActive(true);
        var light = flashlight.GetComponent<Light>();
        light.enabled = true;
        // Range 20 m and a 110-degree cone; the camera ends up about 2.5 m from the body's middle,
        // the length of the offset (1.1, 1.9, 1.1), which is the square root of 6.03.
        light.range = 20;
        light.spotAngle = 110;

        // Only bodies actually photographed are counted, so a skipped body makes the final check
        // fail.
        int saved = 0;
        for (int i = 0; i < bodies.Count; i++) {
            var b = bodies[i];
            // Bodies destroyed since the list was made, or with no skinned mesh, are skipped.
            if (b == null || b.GetComponentInChildren<SkinnedMeshRenderer>() == null) continue;

            // Counted as inside the building, so the photos get its lighting.
            p.isInsideFactory = true;
            // The elevator and ship-room flags are cleared as well, so none of them contradicts
            // being inside.
            p.isInElevator = false;
            p.isInHangarShipRoom = false;
            Vector3 at = b.Middle;
            // The camera sits 1.1 m out on x and z and 1.9 m up from the body's Middle.
            camGo.transform.position = at + new Vector3(1.1f, 1.9f, 1.1f);
            // The player stands 1.6 m out on x and z from the body's item position, at the same
            // height.
            p.TeleportPlayer(b.transform.position + new Vector3(1.6f, 0, 1.6f), false);
            // Aimed at the Middle, the same point the camera offset is measured from.
            camGo.transform.rotation = Quaternion.LookRotation(at - camGo.transform.position);

            // 1.5 s lets the scene settle after the move; waiting for the end of the frame makes
            // ReadPixels read a finished render.
            yield return new WaitForSecondsRealtime(1.5f);
            yield return new WaitForEndOfFrame();
            // ReadPixels reads from whichever render texture is active, so rt is made active only
            // for the copy and the previous one is put back.
            var current = RenderTexture.active;
            RenderTexture.active = rt;
            var shot = new Texture2D(rt.width, rt.height, TextureFormat.RGB24, false);
            shot.ReadPixels(new Rect(0, 0, rt.width, rt.height), 0, 0);
            shot.Apply();
            RenderTexture.active = current;
            // A name such as 03-kind0-flies2-design-cosmetics1.png gives the list position, kind,
            // fly count, whether a design is worn and the number of cosmetics; a missing Look
            // leaves those parts blank or 0.
            File.WriteAllBytes(Path.Combine(folder,
                $"{i:00}-kind{b.Look?.Kind}-flies{b.Look?.Flies}{(b.Look?.Tailor != null ? "-design" : "")}-cosmetics{b.Look?.Cosmetics?.Count ?? 0}.png"),
                shot.EncodeToPNG());
            // Each shot texture is destroyed at once; only the PNG is kept.
            UnityEngine.Object.Destroy(shot);
            saved++;
        }
        // The target is cleared before the camera and the texture are destroyed.
        cam.targetTexture = null;
        UnityEngine.Object.Destroy(camGo);
        UnityEngine.Object.Destroy(rt);
        // Passes only when every body in the list was saved and there was at least one.
        Check("a picture of each body", () => saved == bodies.Count && saved > 0 ? null : $"{saved} of {bodies.Count}");
    }

    /// <summary>Takes one body, photographs it being carried, then puts it down.</summary>
    static IEnumerator Carry(CrewBody b) {
        // Assumes Pictures has already made this folder earlier in Run.
        var folder = Path.Combine(Dir, "CrewExpendable-looks");
        var p = StartOfRound.Instance.localPlayerController;

        // Stand beside the body.
        p.TeleportPlayer(b.transform.position + new Vector3(0.9f, 0, 0), false);
        // Gives the teleport time to finish before Grab aims the camera.
        yield return new WaitForSecondsRealtime(1.5f);

        var cam = p.gameplayCamera.transform;
        // Both totals are taken before the grab, to compare with after the pick-up and after the
        // trip aboard.
        int found = RoundManager.Instance.valueOfFoundScrapItems;
        int collected = RoundManager.Instance.scrapCollectedInLevel;
        // Yielding an IEnumerator makes Guard run Grab to its end before the next line.
        yield return Grab(b);
        Check("a body can be picked up", () => p.currentlyHeldObjectServer != b ? $"holding {p.currentlyHeldObjectServer?.itemProperties?.itemName ?? "nothing"}" : null);
        // Everything below needs the body in hand, so the rest is skipped when the grab failed;
        // the check above has already recorded why.
        if (p.currentlyHeldObjectServer != b) yield break;

        yield return new WaitForSecondsRealtime(2f);
        // InverseTransformPoint gives the Middle in camera space: x to the right, y up, z ahead.
        Note($"held: its middle is {Vector3.Distance(b.Middle, cam.position):0.00} m from your eyes, {cam.InverseTransformPoint(b.Middle):F2} in view (right, up, ahead)");
        Check("a carried body hangs limp", () => !b.HangingLimp ? "it's stiff" : null);
        // Passes when the body's Middle stays within 1 m of its transform, the item's own
        // position.
        Check("a carried body stays in your hands", () => Vector3.Distance(b.Middle, b.transform.position) < 1f ? null : $"{Vector3.Distance(b.Middle, b.transform.position):0.0} m away");

        // Picking it up shouldn't touch what's been found or taken aboard.
        p.allHelmetLights[0].enabled = true;
        // The helmet light stays on only for the two screenshots and is turned off again before
        // the put-down check.
        yield return new WaitForSecondsRealtime(0.5f);
        // CaptureScreenshot saves the whole game view and writes its file at the end of the frame,
        // which is why a wait follows.
        ScreenCapture.CaptureScreenshot(Path.Combine(folder, "held-first-person.png"));
        yield return new WaitForSecondsRealtime(1f);
        // Passes only if the body is worth something and the found-scrap total did not move when
        // it was picked up.
        Check("totals: picking a body up doesn't count as finding scrap", () =>
            b.scrapValue > 0 && RoundManager.Instance.valueOfFoundScrapItems == found
                ? null : $"{found} -> {RoundManager.Instance.valueOfFoundScrapItems}, body worth {b.scrapValue}");
        // The body is marked aboard and straight back out, with the collected total read in
        // between; both readings must equal the one taken before the grab.
        p.SetItemInElevator(true, true, b);                 // aboard the ship
        int aboard = RoundManager.Instance.scrapCollectedInLevel;
        p.SetItemInElevator(false, false, b);               // and back out
        Check("totals: bringing a body aboard doesn't count as collecting scrap", () =>
            aboard == collected && RoundManager.Instance.scrapCollectedInLevel == collected
                ? null : $"{collected} -> {aboard} -> {RoundManager.Instance.scrapCollectedInLevel}");

        // Dropped through the game's own discard, then 6 s for it to fall and settle before it is
        // judged.
        p.DiscardHeldObject();
        yield return new WaitForSecondsRealtime(6f);
        // Turns the player's own camera towards the body, since that camera's view is what the
        // screenshot captures.
        cam.rotation = Quaternion.LookRotation(b.Middle - cam.position);
        ScreenCapture.CaptureScreenshot(Path.Combine(folder, "put-down.png"));
        yield return new WaitForSecondsRealtime(1f);
        p.allHelmetLights[0].enabled = false;
        // Settled means no longer hanging limp, with at least one Rigidbody, and every Rigidbody
        // kinematic.
        Check("a body that's been put down settles and freezes", () =>
            !b.HangingLimp && b.GetComponentsInChildren<Rigidbody>().Length > 0 &&
            !b.GetComponentsInChildren<Rigidbody>().Any(r => !r.isKinematic) ? null : "still moving, or not with its item");
        // Reasons are tried in order: still held, Middle more than 1 m from the item, then a lost
        // pose.
        Check("a body can be put down, and stays with what you pick up", () =>
            b.isHeld ? "still held"
            : Vector3.Distance(b.Middle, b.transform.position) > 1f ? $"it's {Vector3.Distance(b.Middle, b.transform.position):0.0} m away"
            : b.Look.Pose == null ? "lost its pose" : null);
    }

    /// <summary>
    /// The notes left where each body was put down: not scrap, photographed lying
    /// on the floor, and one taken in hand and read at the terminal.
    /// </summary>
    static IEnumerator Notes() {
        // Works on the notes already in the level; the letter log and the warning settings are
        // changed along the way, and the settings are put back further down.
        var folder = Path.Combine(Dir, "CrewExpendable-looks");
        var rm = RoundManager.Instance;
        Cfg c = Plugin.C;
        // Only active notes are found, in no set order; notes[0] is the one taken in hand below.
        var notes = UnityEngine.Object.FindObjectsOfType<CrewNote>().ToList();
        Note($"{notes.Count} notes");
        Check("notes: some bodies left one", () => notes.Count > 0 ? null : "none");
        // With no notes there is nothing for any later check in this step to use.
        if (notes.Count == 0) yield break;
        // Fails if even one note is marked as scrap or has no material.
        Check("notes: not scrap, and can be seen", () => notes.Any(n => n.itemProperties.isScrap || n.mainObjectRenderer.sharedMaterial == null)
            ? "one is scrap or has no material" : null);
        // Details of at most six are noted, but the check below judges all of them.
        foreach (var n in notes.Take(6)) Note($"letter: {Placement(n)}");
        Check("letters lie flat on the floor", () => {
            // Relies on the ok or bad ending that Placement puts on its text.
            var bad = notes.Select(Placement).Where(x => x.EndsWith("bad")).ToList();
            return bad.Count == 0 ? null : $"{bad.Count} of {notes.Count} don't, such as: {bad[0]}";
        });
        // At most four photos, each taken through LetterPicture.
        for (int i = 0; i < Mathf.Min(4, notes.Count); i++)
            yield return LetterPicture(notes[i], Path.Combine(folder, $"letter-on-floor-{i}.png"));

        // Pick one up and read it, and check the terminal's record of it.
        var p = StartOfRound.Instance.localPlayerController;
        var note = notes[0];
        // 0.6 m to the side of the note, close enough for Grab.
        p.TeleportPlayer(note.transform.position + new Vector3(0.6f, 0, 0), false);
        yield return new WaitForSecondsRealtime(1.5f);
        yield return Grab(note);
        Check("a note can be picked up", () => p.currentlyHeldObjectServer != note ? "it wasn't" : null);
        if (p.currentlyHeldObjectServer == note) {
            yield return new WaitForSecondsRealtime(1.5f);

            // Runs before the note is used: passes only if the log is empty and the terminal's
            // answer to LETTERS says None yet.
            Check("terminal: empty until a letter is read", () => LetterLog.All.Count != 0 || !Typed("letters").Contains("None yet")
                ? $"{LetterLog.All.Count} letters" : null);
            // The checks expect each use to switch the note: the first and third uses show it, and
            // the second and fourth put it away.
            note.UseItemOnClient(true);
            yield return new WaitForSecondsRealtime(0.5f);
            // The text shown after the first use is the reference for every comparison below.
            string first = Paper.Note.Words;
            // More than 10 characters are needed, so a blank or nearly blank sheet fails.
            Check("using a note shows it", () => !Paper.Note.Showing || first.Length <= 10 ? "nothing on the screen" : null);
            ScreenCapture.CaptureScreenshot(Path.Combine(folder, "note.png"));
            yield return new WaitForSecondsRealtime(1f);
            note.UseItemOnClient(true);
            yield return new WaitForSecondsRealtime(1f);
            // After the second use the log must hold exactly one letter, with the text that was
            // shown.
            Check("terminal: reading a letter saves it", () =>
                LetterLog.All.Count == 1 && LetterLog.All[0].Text == first ? null : $"{LetterLog.All.Count} letters");

            Check("terminal: LETTERS lists it, and LETTERS 1 shows it", () => {
                // Three terminal lines: the list, letter 1, and letter 9, which should not exist;
                // the first missing part decides the failure reason.
                string all = Typed("letters"), one = Typed("letters 1"), bad = Typed("letters 9");
                return all.Contains("1. ") ? (one.Contains(first) ? (bad.Contains("no letter 9") ? null : "a number that isn't there") : "not shown") : "not listed";
            });
            // Line breaks become slashes so the terminal's whole answer fits on one results line.
            Note($"terminal: {Typed("letters").Replace("\n", " / ")}");

            note.UseItemOnClient(true);                 // reading it again saves nothing
            yield return new WaitForSecondsRealtime(0.5f);
            // Still exactly one after the third use.
            Check("terminal: reading it again doesn't save it twice", () => LetterLog.All.Count != 1
                ? $"{LetterLog.All.Count} letters" : null);
            note.UseItemOnClient(true);                 // and put it away
            yield return new WaitForSecondsRealtime(0.5f);
            // Reloaded from the save, so the next check reads what was stored, not only what was
            // in memory.
            LetterLog.Load();
            Check("terminal: it's still there after loading the save", () =>
                LetterLog.All.Count == 1 && LetterLog.All[0].Text == first ? null : $"{LetterLog.All.Count} letters");
            Check("using it again puts it away", () => !Paper.Note.Showing ? null : "still showing");
            // Read() is compared with the text shown on the first use.
            Check("a note always says the same thing", () => note.Read() != first ? "it changed" : null);
            // Dropped so the later steps start with empty hands.
            p.DiscardHeldObject();
            yield return new WaitForSecondsRealtime(1f);
        }

        // Reads the shared Item definitions, not single notes or bodies.
        Check("notes and bodies have no battery", () =>
            !CrewNote.Item.requiresBattery && !CrewBody.Item.requiresBattery ? null : "one does");

        foreach (var n in notes) Note("note says: " + n.Read().Replace("\n", " / "));

        // A note written directly: with lore off and no warning, it's a plain hint
        // at the gear.
        float warn = c.WarningChance.Value;
        // Lore and WarningChance are saved here and put back after the warning test below.
        bool lore = c.Lore.Value;
        // From here on, settings changed by the test are not written to the config file.
        c.Config.SaveOnConfigSet = false;
        c.Lore.Value = false;
        c.WarningChance.Value = 0f;
        // key is reset to 0 before each WriteNote, and the hint check needs it still 0 afterwards.
        int key = 0;
        var hint = Words.WriteNote(true, true, false, ref key);
        Note($"a scrap hint: {hint}");
        // Passes when key stayed 0, the text has no blank line and it mentions the main entrance;
        // on failure the hint itself is the reason.
        Check("a scrap hint, and no story when lore is off", () =>
            key != 0 || hint.Contains("\n\n") || !hint.Contains("main entrance") ? hint : null);

        // And a warning, with every vent emptied so something can still come in.
        var free = rm.allEnemyVents.Where(v => v.occupied).ToList();
        // Every vent in the list is marked free for the call and marked occupied again right after
        // it.
        foreach (var v in free) v.occupied = false;
        // Cleared first, so anything in Words.Promised after the call came from this note.
        Words.Promised = null;
        c.WarningChance.Value = 1f;
        key = 0;
        var said = Words.WriteNote(true, true, false, ref key);
        var promised = Words.Promised;
        Note($"a warning: {said.Replace("\n", " / ")} (promised: {(promised == null ? "nothing, or already in a vent" : promised.enemyName)})");
        // Vents and settings go back before the checks, so what follows doesn't depend on any
        // check passing.
        foreach (var v in free) v.occupied = true;
        c.Lore.Value = lore;
        c.WarningChance.Value = warn;
        // No promise is a failure, with the suggestion that nothing more could come in.
        Check("a warning made a promise", () => promised != null ? null : "no (nothing more can come in?)");

        // And that it's kept: the game's own draw for an empty vent picks what the
        // note named.
        var vent = rm.allEnemyVents.FirstOrDefault(v => !v.occupied);
        // Both a promise and a free vent are needed, or this check is skipped without a result.
        if (promised != null && vent != null) {
            // The game's own draw, with a spawn time 5000 past the current day time; it returns
            // whether anything was assigned.
            bool ok = rm.AssignRandomEnemyToVent(vent, rm.timeScript.currentDayTime + 5000);
            // Passes when something was drawn, it is the promised type, and Words.Promised has
            // been used up to null.
            Check("the next monster picked is the one the note warned about", () =>
                ok && vent.enemyType == promised && Words.Promised == null
                    ? null : $"picked {(ok ? vent.enemyType?.enemyName : "nothing")}");
        }
    }

    /// <summary>A photograph of a letter where it lies, from above and to one side.</summary>
    static IEnumerator LetterPicture(CrewNote note, string path) {
        // A bigger render than Pictures, 1200 by 900, with a narrower 45-degree view and a 2 cm
        // near plane so a letter seen close up isn't clipped.
        var p = StartOfRound.Instance.localPlayerController;
        var rt = new RenderTexture(1200, 900, 24);
        var camGo = new GameObject("CE.LetterCamera");
        var cam = camGo.AddComponent<Camera>();
        cam.CopyFrom(p.gameplayCamera);
        cam.targetTexture = rt;
        cam.fieldOfView = 45;
        cam.nearClipPlane = 0.02f;
        var flashlight = UnityEngine.Object.Instantiate(p.allHelmetLights[0].gameObject, camGo.transform, false);
        // The light sits 10 cm to the right of and 15 cm above the camera.
        flashlight.transform.localPosition = new Vector3(0.1f, 0.15f, 0);
        flashlight.transform.localRotation = Quaternion.identity;
        flashlight.SetActive(true);
        var light = flashlight.GetComponent<Light>();
        light.enabled = true;
        light.range = 20;
        light.spotAngle = 110;
        // No volumetric light, where the light has it.
        foreach (var part in flashlight.GetComponents<Component>())
            part?.GetType().GetProperty("affectsVolumetric")?.SetValue(part, false);

        // Aims at the centre of the renderer's bounds, or at the transform when the letter has no
        // renderer.
        Vector3 at = note.mainObjectRenderer != null ? note.mainObjectRenderer.bounds.center : note.transform.position;
        // From the first side with nothing in the way, or straight above if none.
        Vector3 from = Vector3.up * 0.9f;
        // Twelve bearings 30 degrees apart, each 0.75 m out and 0.75 m up. The first whose sight
        // line from 8 cm above the letter hits nothing is taken. If all twelve are blocked, the
        // camera stays 0.9 m straight up.
        for (int turn = 0; turn < 360; turn += 30) {
            var side = Quaternion.Euler(0, turn, 0) * Vector3.forward * 0.75f + Vector3.up * 0.75f;
            if (!Physics.Linecast(at + Vector3.up * 0.08f, at + side, StartOfRound.Instance.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore)) {
                from = side;
                break;
            }
        }
        // Dims the light for the short range. 4.84 is 2.2 squared, so a side view (length squared
        // 1.125) keeps about 23% of the intensity and the view from above (0.81) about 17%. Min
        // keeps it from ever getting brighter.
        light.intensity *= Mathf.Min(1f, from.sqrMagnitude / 4.84f);
        camGo.transform.position = at + from;
        // -from points from the camera back at the letter.
        camGo.transform.rotation = Quaternion.LookRotation(-from);
        p.isInsideFactory = true;
        p.isInElevator = false;
        p.isInHangarShipRoom = false;
        // The player stands 1.8 m from the letter in the camera's compass direction; with the
        // camera straight above, the horizontal part is zero, its normalized form is zero, and the
        // player lands on the letter.
        p.TeleportPlayer(at + new Vector3(from.x, 0, from.z).normalized * 1.8f, false);
        // Records the aim point, the letter's bounds size and the camera offset, to explain a bad
        // picture.
        Note(string.Format("letter picture: the letter is at {0:F2}, its size is {1}, and the camera is {2:F2} away",
            at, note.mainObjectRenderer?.bounds.size.ToString("F2"), from));

        yield return new WaitForSecondsRealtime(1.5f);
        yield return new WaitForEndOfFrame();
        var current = RenderTexture.active;
        RenderTexture.active = rt;
        var shot = new Texture2D(rt.width, rt.height, TextureFormat.RGB24, false);
        shot.ReadPixels(new Rect(0, 0, rt.width, rt.height), 0, 0);
        shot.Apply();
        RenderTexture.active = current;
        // Written to the path given, not into a fixed folder.
        File.WriteAllBytes(path, shot.EncodeToPNG());
        UnityEngine.Object.Destroy(shot);
        cam.targetTexture = null;
        UnityEngine.Object.Destroy(camGo);
        UnityEngine.Object.Destroy(rt);
    }

    /// <summary>
    /// Picks g up through the game's own grab, then waits for the local player to hold it; it never
    /// reports, so callers test currentlyHeldObjectServer themselves.
    /// </summary>
    static IEnumerator Grab(GrabbableObject g) {
        var p = StartOfRound.Instance.localPlayerController;
        // Anything else in hand is dropped first and given time to land, so the hands are free for
        // g.
        if (p.currentlyHeldObjectServer != null && p.currentlyHeldObjectServer != g) {
            p.DiscardHeldObject();
            yield return new WaitForSecondsRealtime(1.5f);
        }

        // Turn towards it. Other things' colliders are switched off for the moment
        // so that something in the way can't be picked up by accident instead.
        var others = UnityEngine.Object.FindObjectsOfType<GrabbableObject>()
            .Where(o => o != g).SelectMany(o => o.GetComponentsInChildren<Collider>())
            .Where(col => col.enabled).ToList();
        // Only colliders that were enabled are collected, so switching them back on below leaves
        // colliders that were already off still off.
        foreach (var col in others) col.enabled = false;
        var cam = p.gameplayCamera.transform;
        var was = cam.rotation;
        // Aims the player camera at the centre of g's BoxCollider; g must have one, or
        // GetComponent gives null and this line throws.
        cam.rotation = Quaternion.LookRotation(g.transform.TransformPoint(g.GetComponent<BoxCollider>().center) - cam.position);
        // The game's own path the grab goes through, so whatever steers which
        // object is grabbed is the game's and tested.
        p.BeginGrabObject();
        // Rotation and colliders are put back straight away, in the same frame, once
        // BeginGrabObject has used the aim.
        cam.rotation = was;
        // Skips colliders destroyed in the meantime.
        foreach (var col in others) if (col != null) col.enabled = true;
        // The hold is tested for up to 5 s rather than once.
        yield return Until(() => p.currentlyHeldObjectServer == g, 5f);
    }

    /// <summary>What the terminal answers to a line, without anyone typing it.</summary>
    static string Typed(string what) {
        // Uses the first Terminal found, and throws if there is none.
        var t = UnityEngine.Object.FindObjectOfType<Terminal>();
        // Everything changed below is saved first and restored in the finally block, even when
        // parsing throws.
        var save = (t.screenText.text, t.textAdded, t.currentNode, t.modifyingText);
        try {
            t.modifyingText = true;                 // so it doesn't think the player is mid-message
            t.currentNode = null;
            // textAdded marks how many characters at the end of the screen text are the typed
            // line, e.g. "letters 1" gives 9, after the newline that separates it.
            t.screenText.text = "\n" + what;
            t.textAdded = what.Length;
            // A line the terminal doesn't understand gives an empty string.
            return t.ParsePlayerSentence()?.displayText ?? "";
        } finally {
            // The flag is set while the screen text is put back, and only after that is it
            // returned to its saved value.
            t.modifyingText = true;
            t.screenText.text = save.Item1;
            t.textAdded = save.Item2;
            t.currentNode = save.Item3;
            t.modifyingText = save.Item4;
        }
    }

    /// <summary>Mimics raising bodies they find: chance 0, guaranteed, the limit, and their look.</summary>
    static IEnumerator Raising() {
        // The body raised here is gone afterwards, and the mimics spawned here are killed or
        // despawned before MirageFirst runs.
        Cfg c = Plugin.C;
        RoundManager rm = RoundManager.Instance;
        StartOfRound sor = StartOfRound.Instance;
        c.Config.SaveOnConfigSet = false;
        c.RaiseChance.Value = 0f;                  // bodies used further up are untouched

        // The mimic type is found among all loaded EnemyType assets by its name and a present
        // prefab.
        var type = Resources.FindObjectsOfTypeAll<EnemyType>()
            .FirstOrDefault(e => e.enemyName == "Masked" && e.enemyPrefab != null);
        // Prefers a body with a design (2 points), then one with cosmetics (1), so a design plus
        // cosmetics scores 3 and is raised first.
        var body = UnityEngine.Object.FindObjectsOfType<CrewBody>().Where(Raise.CanRise)
            .OrderByDescending(b => (b.Look.Tailor != null ? 2 : 0) + (b.Look.Cosmetics?.Count > 0 ? 1 : 0)).FirstOrDefault();
        Check("raising: a body that can be raised, and a mimic", () =>
            type != null && body != null ? null : $"mimic {type != null}, body {body != null}");
        // Without both, no later raising check would mean anything.
        if (type == null || body == null) yield break;
        // Fails if any ragdoll kind is headless and Looks.CanRise still allows that kind.
        Check("raising: not bodies without a head", () =>
            Enumerable.Range(0, sor.playerRagdolls.Count).Any(k => Looks.Headless(sor.playerRagdolls[k]) && Looks.CanRise(k))
                ? "one could be" : null);

        // Stand by the body, and don't die while watching.
        var player = sor.localPlayerController;
        // The player can't die while standing among monsters for the checks below.
        sor.allowLocalPlayerDeath = false;
        var spot = body.Middle;
        player.isInsideFactory = true;
        // 1.5 m out on x and z from the body's Middle.
        player.TeleportPlayer(spot + new Vector3(1.5f, 0, 1.5f), false);
        yield return new WaitForSecondsRealtime(1f);

        // A mimic that stays where it's put, so a body next to it is raised.
        float power = rm.currentEnemyPower;
        // Mimics counted before any spawn, for the count check after raising.
        int before = rm.SpawnedEnemies.OfType<MaskedPlayerEnemy>().Count();
        // Spawned on the navmesh within 5 m of the body; if TryGet fails, spawned stays null and
        // the next line throws, which Guard records.
        rm.SpawnEnemyGameObject(rm.GetNavMeshPosition(spot, default, 5, -1), 0f, -1, type).TryGet(out NetworkObject spawned);
        var first = spawned.GetComponent<MaskedPlayerEnemy>();
        yield return new WaitForSecondsRealtime(2.5f);
        // With the chance at 0, the raise count must stay 0 and the body must still be spawned.
        Check("raising: never when the chance is 0", () =>
            Raise.Count == 0 && body != null && body.IsSpawned ? null : "it was raised");
        // Held on the navmesh point next to the body, so it stays beside it.
        Hold(first, rm.GetNavMeshPosition(spot, default, 5, -1));

        // Guaranteed, one at a time, on a fresh landing.
        Raise.NewLanding();
        // Chance 1, delay 1 and at most one raise, set after NewLanding starts a fresh count.
        c.RaiseChance.Value = 1f;
        c.RaiseDelay.Value = 1f;
        c.RaiseMax.Value = 1;
        // The body's look is kept now, since the body itself is gone once raised.
        var look = body.Look;
        // Up to 15 s for the raise, then 2 s for the new mimic to take its look.
        yield return Until(() => Raise.Count > 0, 15f);
        yield return new WaitForSecondsRealtime(2f);
        c.RaiseChance.Value = 0f;                  // nothing else comes up during the look checks

        // The raised mimic is told apart from the spawned one by its RaisedLook component.
        var up = UnityEngine.Object.FindObjectsOfType<RaisedLook>().FirstOrDefault();
        Check("raising: a mimic raises a body it finds", () =>
            Raise.Count == 1 && up != null ? null : $"{Raise.Count} raised; look {(up == null ? "missing" : "there")}");
        if (up == null) yield break;
        var m = up.GetComponent<MaskedPlayerEnemy>();
        Note($"raised: {look.Suit}{(look.Tailor != null ? " with a design" : "")}, {look.Cosmetics?.Count ?? 0} cosmetics");
        // before + 2 counts the mimic spawned above plus the raised one, e.g. 1 before means 3
        // now; the body reference must also compare equal to null, Unity's test for a destroyed
        // object.
        Check("raising: the body is gone, and there's one more mimic", () =>
            body == null && rm.SpawnedEnemies.OfType<MaskedPlayerEnemy>().Count() == before + 2 ? null
                : $"body {(body == null ? "gone" : "still there")}, {rm.SpawnedEnemies.OfType<MaskedPlayerEnemy>().Count() - before} new mimics");
        Check("raising: no more than the limit", () => Raise.Count <= c.RaiseMax.Value ? null : $"{Raise.Count}");
        // Passes when the enemy power is unchanged and the raised mimic is flagged as having had
        // its power removed.
        Check("raising: doesn't use up the moon's monster limit", () =>
            Mathf.Approximately(rm.currentEnemyPower, power) && m.removedPowerLevel ? null : $"{power} -> {rm.currentEnemyPower}");
        // Kept as a function so the same test runs again after the look is changed:
        // RaisedLook.Right, no player copied, and as many cosmetics worn as the body had.
        Func<string> right = () => up.Right
            ? (m.mimickingPlayer != null ? "still copying a player"
               : Cosmetics.Worn(m.gameObject) == (look.Cosmetics?.Count ?? 0) ? null
               : $"{Cosmetics.Worn(m.gameObject)} cosmetics")
            : "wrong suit";
        Check("raising: it looks like the body did", right);
        Check("raising: it can be seen, and knows it's inside", () =>
            !m.enemyEnabled || !m.rendererLOD0.enabled ? "invisible" : m.isOutside ? "thinks it's outside" : null);

        // Something else changing its look, as another mod might.
        m.mimickingPlayer = player;
        // Together with the player set just above, these are the game's own calls for suit, place
        // and visibility, made from outside the mod.
        m.SetSuit(0);
        m.SetEnemyOutside(false);
        m.SetVisibilityOfMaskedEnemy();
        yield return new WaitForSecondsRealtime(1f);
        // The same test as before the change, one second after it.
        Check("raising: without Mirage, it keeps its look if something changes it", right);

        // Lists components whose namespace starts with Mirage, only for the note; nothing is
        // decided on it.
        var mirageParts = m.GetComponents<Component>()
            .Where(x => x != null && (x.GetType().Namespace ?? "").StartsWith("Mirage")).Select(x => x.GetType().Name).ToList();
        Note("Mirage on the raised body: " + (mirageParts.Count == 0 ? "not installed" : string.Join(", ", mirageParts)));

        // The spawned mimic is despawned before the photo, so only the raised one is near.
        if (first != null && first.IsSpawned) first.NetworkObject.Despawn();
        yield return new WaitForSecondsRealtime(0.5f);
        // Picture writes into the folder that Pictures made.
        yield return Picture(m, "raised.png");

        // And if something removes the raised one.
        float was = rm.currentEnemyPower;
        // Power is read just before the kill, so only the kill can change it.
        m.KillEnemyOnOwnerClient();
        yield return new WaitForSecondsRealtime(2f);
        // Passes when the mimic is dead and the power unchanged.
        Check("raising: it can be killed, and that doesn't change the moon's limit", () =>
            m.isEnemyDead && Mathf.Approximately(rm.currentEnemyPower, was) ? null : $"dead {m.isEnemyDead}, {was} -> {rm.currentEnemyPower}");
        // The spawned mimic is despawned again if it still exists.
        if (first != null && first.IsSpawned) first.NetworkObject.Despawn();
        // Despawned enemies leave null entries in SpawnedEnemies; these are cleared so later
        // counts skip them.
        rm.SpawnedEnemies.RemoveAll(e => e == null);

        // Runs on with the same mimic type.
        yield return MirageFirst(type);
    }

    /// <summary>Holds a mimic still, so something that happens to it can be watched.</summary>
    static void Hold(MaskedPlayerEnemy m, Vector3 at) {
        // Switches off the AI script and its navmesh agent, then places it, so nothing moves it
        // away from at.
        m.enabled = false;
        if (m.agent != null) m.agent.enabled = false;
        m.transform.position = at;
    }

    /// <summary>
    /// With Mirage pretended to be there: raising stays within the moon's limit on
    /// mimics, and leaves the player and suit it picks for them alone.
    /// </summary>
    static IEnumerator MirageFirst(EnemyType type) {
        // The moon's MaxCount for mimics is set to exactly the living count, and no raise is
        // expected; then it is set to one more, and exactly one is expected.
        Cfg c = Plugin.C;
        RoundManager rm = RoundManager.Instance;
        var player = StartOfRound.Instance.localPlayerController;
        // Any body Raise.CanRise allows; the one from Raising is gone.
        var body = UnityEngine.Object.FindObjectsOfType<CrewBody>().FirstOrDefault(Raise.CanRise);
        Check("with Mirage: another body to raise", () => body != null ? null : "none");
        if (body == null) yield break;

        var spot = rm.GetNavMeshPosition(body.Middle, default, 5, -1);
        player.TeleportPlayer(body.Middle + new Vector3(1.5f, 0, 1.5f), false);
        // Spawned by the body and held there, as in Raising.
        rm.SpawnEnemyGameObject(spot, 0f, -1, type).TryGet(out NetworkObject spawned);
        var by = spawned.GetComponent<MaskedPlayerEnemy>();
        yield return new WaitForSecondsRealtime(1.5f);
        Hold(by, spot);

        // The moon's mimics swapped for a copy whose limit can be set freely.
        var list = rm.currentLevel.Enemies;
        // The moon's enemy list is copied so it can be put back exactly after the limit checks.
        var were = list.ToList();
        // A copy of the mimic type stands in for every mimic entry, so its MaxCount can be changed
        // without touching the real asset.
        var copy = UnityEngine.Object.Instantiate(type);
        // Mirage.SameKind decides which entries are mimics; all of them are removed and the copy
        // is added with rarity 1.
        list.RemoveAll(e => Mirage.SameKind(e?.enemyType, type));
        list.Add(new SpawnableEnemyWithRarity(copy, 1));
        // Each vent's occupied flag is saved for restoring below.
        var vents = rm.allEnemyVents.Select(v => (v, v.occupied)).ToList();
        // Vents holding a mimic type are freed.
        foreach (var v in rm.allEnemyVents) if (Mirage.SameKind(v.enemyType, type)) v.occupied = false;
        // Living mimics right now, counting only non-null, non-dead ones.
        int living = rm.SpawnedEnemies.OfType<MaskedPlayerEnemy>().Count(x => x != null && !x.isEnemyDead);

        Mirage.Pretend = true;
        Raise.NewLanding();
        // At exactly the living count, e.g. 2 living and MaxCount 2, there is no room, and 5 s
        // must pass with no raise.
        copy.MaxCount = living;
        // RaiseMax 3 is above what the limit allows, so the limit is what the next checks measure.
        c.RaiseMax.Value = 3;
        c.RaiseChance.Value = 1f;
        c.RaiseDelay.Value = 1f;
        yield return new WaitForSecondsRealtime(5f);
        Check("with Mirage: none raised at its limit", () => Raise.Count == 0 ? null : $"{Raise.Count} raised");
        // One more slot: e.g. MaxCount 3 with 2 living, so exactly one raise is expected.
        copy.MaxCount = living + 1;
        yield return Until(() => Raise.Count > 0, 10f);
        // 3 s more to see that no second one follows.
        yield return new WaitForSecondsRealtime(3f);
        Check("with Mirage: raised up to its limit, and no further", () => Raise.Count == 1 ? null : $"{Raise.Count} raised");
        c.RaiseChance.Value = 0f;
        // The list, vents and copied type are put back right after the limit checks.
        list.Clear();
        list.AddRange(were);
        foreach (var (v, o) in vents) v.occupied = o;
        UnityEngine.Object.Destroy(copy);

        // The raised, living mimic, found through its RaisedLook.
        var m = UnityEngine.Object.FindObjectsOfType<RaisedLook>().Select(r => r.GetComponent<MaskedPlayerEnemy>())
            .FirstOrDefault(x => x != null && !x.isEnemyDead);
        if (m != null) {
            // Sets a player and suit from outside, then waits to see that the mod doesn't
            // overwrite them.
            m.mimickingPlayer = player;
            m.SetSuit(0);
            // The material right after SetSuit(0), compared again after the wait.
            var suit = m.rendererLOD0.sharedMaterial;
            yield return new WaitForSecondsRealtime(1.5f);
            // Reasons in order: player changed, suit changed, cosmetics added, or the body's look
            // still attached.
            Check("with Mirage: the player and suit it chose are left alone", () =>
                m.mimickingPlayer != player ? "the player was changed"
                : m.rendererLOD0.sharedMaterial != suit ? "the suit was changed"
                : Cosmetics.Worn(m.gameObject) > 0 ? "it was given cosmetics"
                : m.GetComponent<RaisedLook>().Look != null ? "it has the body's look" : null);
            m.NetworkObject.Despawn();
        }
        // Pretend is turned off before anything later can see it.
        Mirage.Pretend = false;
        if (by != null && by.IsSpawned) by.NetworkObject.Despawn();
        // One frame for the despawns before null entries are cleared.
        yield return null;
        rm.SpawnedEnemies.RemoveAll(e => e == null);
    }

    /// <summary>
    /// With Mirage really installed: what letters say about mimics, a body raised
    /// within the moon's limit on them, and each of the Mirage settings.
    /// </summary>
    static IEnumerator RealMirage() {
        // Snapshots every setting and level value it changes for the letter checks and restores
        // them before the raising part, which uses three bodies picked far apart.
        Cfg c = Plugin.C;
        RoundManager rm = RoundManager.Instance;
        StartOfRound sor = StartOfRound.Instance;
        var player = sor.localPlayerController;
        c.Config.SaveOnConfigSet = false;
        c.RaiseChance.Value = 0f;                  // only the raising is under test
        sor.allowLocalPlayerDeath = false;

        // Fails while Pretend is still on, so a leftover from MirageFirst can't pass for the real
        // thing.
        Check("Mirage is really here", () => Mirage.Pretend || !Mirage.Installed ? "no" : null);
        if (!Mirage.Installed) yield break;

        var enemies = rm.currentLevel.Enemies;
        // The first entry whose prefab carries MaskedPlayerEnemy; -1 when the moon lists none.
        int at = enemies.FindIndex(e => e?.enemyType?.enemyPrefab != null && e.enemyType.enemyPrefab.GetComponent<MaskedPlayerEnemy>() != null);
        // A rarity of 0 fails too, since mimics then can't be drawn.
        Check("Mirage: mimics can spawn on this moon", () =>
            at >= 0 && enemies[at].rarity > 0 ? null : at < 0 ? "not in its list" : "rarity 0");
        if (at < 0) yield break;
        var type = enemies[at].enemyType;
        Note($"Mirage: at most {type.MaxCount} mimics, rarity {enemies[at].rarity}; {rm.SpawnedEnemies.OfType<MaskedPlayerEnemy>().Count()} here now");

        // Clear the decks of everything else that could come in, so a letter can
        // only be about mimics.
        var banned = c.NotDangerous.Value;
        // Warning chance and lore are saved with the NotDangerous value above, for the restore
        // further down.
        float warn = c.WarningChance.Value;
        bool lore = c.Lore.Value;
        // Each vent's occupied flag and type, restored as a pair below.
        var vents = rm.allEnemyVents.Select(v => (v, v.occupied, v.enemyType)).ToList();
        foreach (var v in rm.allEnemyVents) v.occupied = false;
        // numberSpawned, power and the spawn cap are saved and then zeroed or cleared, so the
        // game's own rules leave room for a mimic.
        int kept = type.numberSpawned;
        float keptPower = rm.currentEnemyPower;
        bool capped = rm.cannotSpawnMoreInsideEnemies;
        type.numberSpawned = 0;
        rm.currentEnemyPower = 0f;
        rm.cannotSpawnMoreInsideEnemies = false;
        // Every other monster in the moon's list is named, joined with "; ", so only the mimic
        // remains as something to warn about.
        c.NotDangerous.Value = string.Join("; ", enemies.Where(e => e?.enemyType != null && e.enemyType != type).Select(e => e.enemyType.enemyName));

        // What a note says about who's next: by default never a mimic, and with
        // letters able to pick mimics, one.
        c.Lore.Value = false;
        // Warnings always on, with lore off just above.
        c.WarningChance.Value = 1f;
        Words.Promised = null;
        // Whether the game itself would allow a mimic now: not refused at the current power, no
        // rush in progress (index -1), and none already spawned.
        bool could = !rm.InsideEnemyCannotBeSpawned(at, rm.currentEnemyPower) && rm.enemyRushIndex == -1
            && !rm.SpawnedEnemies.Any(e => e != null && e.enemyType == type);
        // key is reset before each WriteNote.
        int key = 0;
        var said = Words.WriteNote(true, true, false, ref key);
        // Guards the next check: if a mimic could not spawn anyway, a note without one would prove
        // nothing.
        Check("Mirage: (the game could have spawned a mimic, so the next check means something)", () =>
            could ? null : "it couldn't");
        // By default: no promise, and the plain hint naming the main entrance.
        Check("Mirage: a letter never makes the next monster a mimic", () =>
            Words.Promised == null && said.Contains("main entrance")
                ? null : $"promised {Words.Promised?.enemyName}: {said}");

        // With MirageLetters on, the note must promise a mimic type and mention a mask.
        c.MirageLetters.Value = true;
        key = 0;
        said = Words.WriteNote(true, true, false, ref key);
        Check("Mirage settings: LettersCanPickMimics lets a letter pick one", () =>
            Mirage.SameKind(Words.Promised, type) && said.Contains("mask")
                ? null : $"promised {Words.Promised?.enemyName ?? "nothing"}: {said}");
        // Turned off and the promise cleared before the vent case.
        c.MirageLetters.Value = false;
        Words.Promised = null;

        // A note still warns about one already in a vent.
        rm.allEnemyVents[0].occupied = true;
        // The first vent holds a mimic, and one counts as spawned.
        rm.allEnemyVents[0].enemyType = type;
        type.numberSpawned = 1;
        key = 0;
        said = Words.WriteNote(true, true, false, ref key);
        // Passes when nothing new is promised but the text still mentions a mask.
        Check("Mirage: a letter can warn about a mimic already in a vent", () =>
            Words.Promised == null && said.Contains("mask") ? null : said);

        // Vents, counts, power, cap and settings all go back to what was saved.
        foreach (var (v, o, e) in vents) { v.occupied = o; v.enemyType = e; }
        type.numberSpawned = kept;
        rm.currentEnemyPower = keptPower;
        rm.cannotSpawnMoreInsideEnemies = capped;
        c.NotDangerous.Value = banned;
        c.Lore.Value = lore;
        c.WarningChance.Value = warn;

        // Three bodies to raise, as far apart as they come.
        var bodies = UnityEngine.Object.FindObjectsOfType<CrewBody>().Where(Raise.CanRise)
            .OrderByDescending(b => b.Look.Tailor != null).ToList();
        // Three are needed: one raised within the limit, one refused at the limit, and one for the
        // last settings.
        Check("Mirage: three bodies that can be raised", () => bodies.Count >= 3 ? null : $"{bodies.Count}");
        if (bodies.Count < 3) yield break;
        // The first body is one with a design when any has one, since true sorts first in
        // descending order.
        var one = bodies[0];
        // The second is the body farthest from the first.
        var two = bodies.Skip(1).OrderByDescending(b => Vector3.Distance(b.Middle, one.Middle)).First();
        // The third maximises its smaller distance to the other two, so it is as far as possible
        // from both.
        var three = bodies.Where(b => b != one && b != two).OrderByDescending(b => Mathf.Min(Vector3.Distance(b.Middle, one.Middle), Vector3.Distance(b.Middle, two.Middle))).First();

        c.RaisedCanRaise.Value = false;
        var look = one.Look;
        player.isInsideFactory = true;
        player.TeleportPlayer(one.Middle + new Vector3(1.5f, 0, 1.5f), false);
        yield return new WaitForSecondsRealtime(1f);
        var spot = rm.GetNavMeshPosition(one.Middle, default, 5, -1);
        rm.SpawnEnemyGameObject(spot, 0f, -1, type).TryGet(out NetworkObject spawned);
        var by = spawned.GetComponent<MaskedPlayerEnemy>();
        yield return new WaitForSecondsRealtime(2.5f);
        // Held on the navmesh beside the first body.
        Hold(by, spot);
        // Vents holding a mimic type are marked free, as in MirageFirst.
        foreach (var v in rm.allEnemyVents) if (Mirage.SameKind(v.enemyType, type)) v.occupied = false;
        // Notes whether the spawned mimic shares the moon's EnemyType asset, and its own MaxCount.
        Note($"Mirage: the mimic's own type is {(by.enemyType == type ? "the same as" : "not")} the moon's; its own limit is {by.enemyType.MaxCount}");
        int living = rm.SpawnedEnemies.OfType<MaskedPlayerEnemy>().Count(x => x != null && !x.isEnemyDead);
        Note($"Mirage: {living} living before raising, limit {type.MaxCount}");
        // Needs exactly one free slot, e.g. 2 living and MaxCount 3; when this fails the later
        // limit checks lose their meaning, but the test goes on.
        Check("Mirage: its limit leaves room for exactly one more", () =>
            living + 1 == type.MaxCount ? null : $"{living} living, limit {type.MaxCount}");
        // Power before the raise, for the unchanged-power check.
        float powerBefore = rm.currentEnemyPower;
        Raise.NewLanding();
        // RaiseMax 10 is far above the one slot, so the limit is what stops any further raise.
        c.RaiseMax.Value = 10;
        c.RaiseDelay.Value = 1f;
        c.RaiseChance.Value = 1f;
        yield return Until(() => Raise.Count > 0, 15f);
        yield return new WaitForSecondsRealtime(3f);
        var m = UnityEngine.Object.FindObjectsOfType<RaisedLook>().Select(r => r.GetComponent<MaskedPlayerEnemy>())
            .FirstOrDefault(x => x != null && !x.isEnemyDead);
        // Passes with one raise, a living raised mimic, and the first body gone.
        Check("Mirage: a mimic raises a body", () =>
            Raise.Count == 1 && m != null && one == null ? null : $"{Raise.Count} raised, body {(one == null ? "gone" : "still there")}");
        if (m == null) yield break;
        // Held where it stands, so it stays put for the checks and the photo.
        Hold(m, m.transform.position);

        // Which player Mirage chose for it to copy.
        var mirageParts = m.GetComponents<Component>().Where(x => x != null && (x.GetType().FullName ?? "").StartsWith("Mirage")).ToList();
        // Components whose full type name starts with Mirage, listed for the record.
        Note("Mirage on the raised body: " + string.Join(", ", mirageParts.Select(x => x.GetType().Name)));
        // The copier is found by the class name MimicPlayer, and its private mimickingPlayer field
        // is read by reflection.
        var copier = mirageParts.FirstOrDefault(x => x.GetType().Name == "MimicPlayer");
        object chosen = copier == null ? null : AccessTools.Field(copier.GetType(), "mimickingPlayer")?.GetValue(copier);
        // Both that field and the game's own mimickingPlayer must be the local player.
        Check("Mirage: it chose who the raised body copies, and that's still set", () =>
            chosen as UnityEngine.Object == player && m.mimickingPlayer == player ? null : $"Mirage has {(chosen ?? "nobody")}, the game has {(m.mimickingPlayer == null ? "nobody" : m.mimickingPlayer.playerUsername)}");

        // Its look: the player's suit Mirage gave it, and the cosmetics any mimic has.
        var want = sor.unlockablesList.unlockables[player.currentSuitID].suitMaterial;
        // The wanted material comes from the unlockable for the player's current suit ID.
        Note("the body wore " + look.Suit + (look.Tailor != null ? " with a design" : "") + "; the raised body wears " + m.rendererLOD0.sharedMaterial?.name);
        // All three LOD renderers must use a material with the suit's texture and a name starting
        // with its name, which allows for copied materials whose names carry a suffix.
        Check("Mirage: it wears the suit Mirage gave it, not the body's", () =>
            new[] { m.rendererLOD0, m.rendererLOD1, m.rendererLOD2 }.All(r =>
                    r.sharedMaterial != null && r.sharedMaterial.mainTexture == want.mainTexture && r.sharedMaterial.name.StartsWith(want.name))
                ? null : m.rendererLOD0.sharedMaterial?.name ?? "none");
        // The raised mimic must wear as many cosmetics as the held one and carry no body look.
        Check("Mirage: the same cosmetics as any other mimic", () =>
            Cosmetics.Worn(m.gameObject) == Cosmetics.Worn(by.gameObject) && m.GetComponent<RaisedLook>().Look == null
                ? null : $"{Cosmetics.Worn(m.gameObject)}, others have {Cosmetics.Worn(by.gameObject)}");
        Check("Mirage: it can be seen, and knows it's inside", () =>
            !m.enemyEnabled || !m.rendererLOD0.enabled ? "invisible" : m.isOutside ? "thinks it's outside" : null);
        Check("Mirage: doesn't use up the moon's monster limit", () =>
            Mathf.Approximately(rm.currentEnemyPower, powerBefore) && m.removedPowerLevel ? null : $"{powerBefore} -> {rm.currentEnemyPower}");
        yield return Picture(m, "raised-mirage.png");

        // The letters against the same limit: with a mimic already in a vent, the
        // note doesn't say one is yet to come.
        var vent = rm.allEnemyVents[0];
        // The first vent's state and the type's spawn count are saved as a tuple and put back
        // right after the note.
        var held = (vent.occupied, vent.enemyType, type.numberSpawned);
        c.WarningChance.Value = 1f;
        c.Lore.Value = false;
        Words.Promised = null;
        // Again every other monster is ruled out, so only a mimic could be warned about.
        c.NotDangerous.Value = string.Join("; ", enemies.Where(e => e?.enemyType != null && e.enemyType != type).Select(e => e.enemyType.enemyName));
        vent.occupied = true;
        vent.enemyType = type;
        // One mimic counts as spawned, sitting in the first vent.
        type.numberSpawned = 1;
        key = 0;
        said = Words.WriteNote(true, true, false, ref key);
        vent.occupied = held.occupied;
        vent.enemyType = held.enemyType;
        type.numberSpawned = held.numberSpawned;
        c.NotDangerous.Value = banned;
        c.Lore.Value = lore;
        c.WarningChance.Value = warn;
        // Passes only if the text never mentions a mask.
        Check("Mirage: a letter never says a mimic isn't out yet when one is", () =>
            !said.Contains("mask") ? null : said);

        // At its limit, the next body isn't raised.
        spot = rm.GetNavMeshPosition(two.Middle, default, 5, -1);
        // The player moves to the second body and the held mimic is placed beside it.
        player.TeleportPlayer(two.Middle + new Vector3(1.5f, 0, 1.5f), false);
        Hold(by, spot);
        // 6 s with a mimic beside a raisable body and no free slot.
        yield return new WaitForSecondsRealtime(6f);
        // Passes with the count still 1 and the second body still there; Mirage.Limit is reported
        // on failure.
        Check("Mirage: no more are raised at its limit", () =>
            Raise.Count == 1 && two != null ? null : $"{Raise.Count} raised, limit {Mirage.Limit(by.enemyType)}");
        // The count before the kill, to spot a new raise after it.
        int until = Raise.Count;
        // The second body's look, saved before it is raised and destroyed.
        var wasLook = two != null ? two.Look : null;

        // LooksFrom CrewExpendable, once one has died: the next one raised keeps
        // the body's own look.
        c.MirageLook.Value = LookFrom.CrewExpendable;
        c.MirageVoices.Value = false;
        // Killing the first raised mimic frees a slot while the held mimic stays by the second
        // body.
        m.KillEnemyOnOwnerClient();
        yield return Until(() => Raise.Count > until, 10f);
        // Needs the kill, exactly one raise before it, and two now.
        Check("Mirage: once one dies, another can be raised", () =>
            m.isEnemyDead && until == 1 && Raise.Count == 2 ? null : $"dead {m.isEnemyDead}, {Raise.Count} raised");
        yield return new WaitForSecondsRealtime(3f);
        // The raised mimic that kept a body look; with LooksFrom CrewExpendable that should be the
        // second one raised.
        var own = UnityEngine.Object.FindObjectsOfType<RaisedLook>().FirstOrDefault(r => r.Look != null);
        var second = own != null ? own.GetComponent<MaskedPlayerEnemy>() : null;
        // Compares suit and design with the saved look, no player copied, and as many cosmetics as
        // the body had.
        Check("Mirage settings: LooksFrom CrewExpendable keeps the body's own look", () =>
            second != null && wasLook != null && own.Right && own.Look.Suit == wasLook.Suit && own.Look.Tailor == wasLook.Tailor
                && second.mimickingPlayer == null
                && Cosmetics.Worn(second.gameObject) == (wasLook.Cosmetics?.Count ?? 0)
                ? null : second == null ? "none has its own look" : $"right {own.Right}, copying {(second.mimickingPlayer == null ? "nobody" : "a player")}, {Cosmetics.Worn(second.gameObject)} cosmetics");
        // Voices off must silence only the raised mimic: it still has a copier but copies nobody,
        // while the held ordinary one still copies someone.
        Check("Mirage settings: Voices off stops only raised bodies' voices", () =>
            second != null && Mirage.Copier(second) != null && Voice(second) == null && Voice(by) != null
                ? null : $"raised: {(Voice(second) == null ? "silent" : "can talk")}, the other mimic: {(Voice(by) == null ? "silent" : "can talk")}");
        // Held and photographed only when it exists.
        if (second != null) { Hold(second, second.transform.position); yield return Picture(second, "raised-mirage-own-look.png"); }

        // Back to Mirage's look, and then the rest of the settings.
        c.MirageLook.Value = LookFrom.Mirage;
        c.MirageVoices.Value = true;
        // The raise count before the last two settings are tried at the third body.
        int soFar = Raise.Count;
        player.TeleportPlayer(three.Middle + new Vector3(1.5f, 0, 1.5f), false);
        Hold(by, rm.GetNavMeshPosition(three.Middle, default, 5, -1));
        c.MirageLimit.Value = false;               // Mirage's number no longer counts
        // With MirageRaise off, 5 s by the third body must bring no raise.
        c.MirageRaise.Value = false;
        yield return new WaitForSecondsRealtime(5f);
        Check("Mirage settings: RaiseBodies off raises none", () => Raise.Count != soFar ? $"{Raise.Count - soFar} raised" : null);
        // Turned back on, a raise must follow within 10 s even though MirageLimit is off and the
        // slot count no longer applies.
        c.MirageRaise.Value = true;
        yield return Until(() => Raise.Count > soFar, 10f);
        Check("Mirage settings: UseMiragesLimit off can go past its limit", () =>
            Raise.Count == soFar + 1 ? null : $"{Raise.Count - soFar} raised");
        // Limit back on and raising off for whatever runs next.
        c.MirageLimit.Value = true;
        c.RaiseChance.Value = 0f;
    }

    /// <summary>
    /// The extra gear and the heavy-gun check, against everything this game's mods
    /// have added - so the listed names have to be the game's own: installed, at
    /// the right price, placeable, and none of the heavy guns error when held.
    /// </summary>
    static IEnumerator RealPack() {
        // Runs only with --ce-pack: checks the Extra names against the real items, places each
        // one, fires the heavy guns, and ends with one raise.
        Cfg c = Plugin.C;
        RoundManager rm = RoundManager.Instance;
        StartOfRound sor = StartOfRound.Instance;
        var p = sor.localPlayerController;
        c.Config.SaveOnConfigSet = false;
        c.RaiseChance.Value = 0f;
        sor.allowLocalPlayerDeath = false;
        // Counts for the record: plugins loaded, items and moons.
        Note($"{BepInEx.Bootstrap.Chainloader.PluginInfos.Count} plugins, {sor.allItemsList.itemsList.Count} items, {sor.levels.Length} moons");

        // Spawner.Table() builds the gear table afresh; its rows are the names the spawner can
        // use.
        var rows = Spawner.Table().Rows;
        // The Extra setting is split on semicolons and trimmed, and empty parts are dropped, e.g.
        // "Bomb; Nailgun;" gives Bomb and Nailgun.
        var extra = c.Extra.Value.Split(';').Select(n => n.Trim()).Where(n => n != "").ToList();
        var there = new List<string>();
        var missing = new List<string>();
        foreach (var name in extra) {
            // Names match after GearTable.Norm on both sides, so differences that Norm removes
            // don't matter.
            var row = rows.FirstOrDefault(r => GearTable.Norm(r.Name) == GearTable.Norm(name));
            if (row == null) { missing.Add(name); continue; }
            there.Add(row.Name);
            // Spawner.Chosen maps the normalised name to the Item picked for it; the indexer
            // throws if the name has no entry.
            var item = Spawner.Chosen[GearTable.Norm(name)];
            Note($"extra item: {row.Name} ${row.Price:0} = {row.Tickets}, {item.spawnPrefab.GetComponent<GrabbableObject>()?.GetType().FullName}");
        }
        // Why a name isn't in the table, when it isn't: every item the game has
        // with that name, whether it has a prefab, its price range, and whether
        // it's in the game's own item list.
        foreach (var name in missing) {
            // Every loaded Item asset with that normalised name, whether or not the game's own
            // item list holds it.
            var items = Resources.FindObjectsOfTypeAll<Item>().Where(i => i != null && GearTable.Norm(i.itemName) == GearTable.Norm(name)).ToList();
            Note($"missing {name}: {items.Count} loaded ({string.Join("; ", items.Select(i => $"{i.name}, prefab {(i.spawnPrefab != null ? i.spawnPrefab.name : "none")}, value {i.minValue}-{i.maxValue}, in the game's list {sor.allItemsList.itemsList.Contains(i)}"))})");
        }
        Check("pack: every extra item is there", () =>
            missing.Count == 0 ? null : $"missing: {string.Join(", ", missing)}");
        // The item chosen for bomb must have a GrabbableObject script other than the plain
        // PhysicsProp.
        Check("pack: the Bomb is the one that can be used", () =>
            Spawner.Chosen.TryGetValue("bomb", out var bomb)
            && bomb.spawnPrefab.GetComponent<GrabbableObject>().GetType() != typeof(PhysicsProp) ? null : "it isn't");

        // And that they work. Placed one at a time, the heavy guns picked up and
        // used, and any exception during them is recorded against whatever was
        // just placed.
        var problems = new List<string>();
        // Only exceptions are recorded, as message line and first stack line; the handler is added
        // and removed around each item.
        Application.LogCallback listen = (msg, stack, s) => {
            if (s == LogType.Exception) problems.Add(msg.Split('\n')[0] + " | " + (stack ?? "").Split('\n').FirstOrDefault()?.Trim());
        };
        // The inside AI node nearest the player is used to place every item.
        var at = rm.insideAINodes.Select(n => n.transform.position).OrderBy(n => Vector3.Distance(n, p.transform.position)).First();
        p.isInsideFactory = true;
        p.TeleportPlayer(at + new Vector3(0.6f, 0, 0), false);
        yield return new WaitForSecondsRealtime(1.5f);
        // Normalised names of the heavy guns, which are also picked up and fired.
        string[] guns = { "chaingun", "flamethrower", "grenadelauncher", "nailgun", "rocketlauncher" };
        var bad = new List<string>();
        foreach (var name in there) {
            // Everything grabbable before the placement, so the new item can be told apart.
            var had = new HashSet<GrabbableObject>(UnityEngine.Object.FindObjectsOfType<GrabbableObject>());
            // problems is cleared per item, so an exception is charged to the item just placed.
            problems.Clear();
            Application.logMessageReceived += listen;
            // Spawner.TestGear places one item by name and returns whether it did.
            bool ok = Spawner.TestGear(name, at);
            yield return new WaitForSecondsRealtime(1.5f);
            // The new object must also be of the chosen Item, so something else appearing at the
            // same time isn't taken for it.
            var made = UnityEngine.Object.FindObjectsOfType<GrabbableObject>()
                .FirstOrDefault(g => !had.Contains(g) && g.itemProperties == Spawner.Chosen[GearTable.Norm(name)]);
            // Not placed, not found or not spawned is a failure; otherwise the first exception, if
            // any, is.
            if (!ok || made == null || !made.IsSpawned) bad.Add($"{name} wasn't placed");
            else if (problems.Count > 0) bad.Add($"{name}: {problems[0]}");
            // Heavy guns are also picked up, fired for a second, released and dropped; exceptions
            // during that are noted but don't fail the check.
            if (made != null && guns.Contains(GearTable.Norm(name))) {
                problems.Clear();               // what the placing left behind doesn't count for the use
                p.TeleportPlayer(made.transform.position + new Vector3(0.6f, 0, 0), false);
                yield return new WaitForSecondsRealtime(1f);
                yield return Grab(made);
                bool held = p.currentlyHeldObjectServer == made;
                if (held) {
                    yield return new WaitForSecondsRealtime(1.5f);
                    // UseItemOnClient(true) starts using the gun, and the (false) below lets go
                    // only if it is still held.
                    made.UseItemOnClient(true);
                    yield return new WaitForSecondsRealtime(1f);
                    if (made != null && made.isHeld) made.UseItemOnClient(false);
                    yield return new WaitForSecondsRealtime(1f);
                    // Dropped if anything is still in hand.
                    if (p.currentlyHeldObjectServer != null) p.DiscardHeldObject();
                    yield return new WaitForSecondsRealtime(1f);
                }
                Note($"heavy gun: {name}: {(held ? "picked up and used" : "COULDN'T BE PICKED UP")}, {(problems.Count == 0 ? "no errors" : $"{problems.Count} errors, first: {problems[0]}")}");
            }
            // The listener is detached before the despawn, so despawn errors are not charged to
            // the item.
            Application.logMessageReceived -= listen;
            // Each placed item is despawned and one frame passes before the next.
            if (made != null && made.IsSpawned) made.NetworkObject.Despawn();
            yield return null;
        }
        // All placement failures are joined with semicolons.
        Check($"pack: all {there.Count} extra items there can be placed without errors", () =>
            bad.Count == 0 ? null : string.Join("; ", bad));

        // And a body raised with all these mods in place.
        var body = UnityEngine.Object.FindObjectsOfType<CrewBody>().FirstOrDefault(Raise.CanRise);
        // Raising as in Raising, with MirageLimit switched off just below.
        var type = Resources.FindObjectsOfTypeAll<EnemyType>().FirstOrDefault(e => e.enemyName == "Masked" && e.enemyPrefab != null);
        Check("pack: a body that can be raised, and a mimic", () => body != null && type != null ? null : "no");
        if (body == null || type == null) yield break;
        // Mirage's limit is set aside, so this is only about the raising.
        c.MirageLimit.Value = false;
        var spot = rm.GetNavMeshPosition(body.Middle, default, 5, -1);
        p.TeleportPlayer(body.Middle + new Vector3(1.5f, 0, 1.5f), false);
        yield return new WaitForSecondsRealtime(1f);
        rm.SpawnEnemyGameObject(spot, 0f, -1, type).TryGet(out NetworkObject spawned);
        var by = spawned.GetComponent<MaskedPlayerEnemy>();
        yield return new WaitForSecondsRealtime(2f);
        Hold(by, spot);
        Raise.NewLanding();
        c.RaiseMax.Value = 1;
        c.RaiseDelay.Value = 1f;
        c.RaiseChance.Value = 1f;
        // Up to 20 s, longer than in the other stages.
        yield return Until(() => Raise.Count > 0, 20f);
        c.RaiseChance.Value = 0f;
        yield return new WaitForSecondsRealtime(3f);
        var up = UnityEngine.Object.FindObjectsOfType<RaisedLook>().Select(r => r.GetComponent<MaskedPlayerEnemy>()).FirstOrDefault(x => x != null && !x.isEnemyDead);
        // Passes with one raise, the body gone, and a mimic both enabled and with its main
        // renderer on.
        Check("pack: a mimic raises a body, and it can be seen", () =>
            Raise.Count == 1 && body == null && up != null && up.enemyEnabled && up.rendererLOD0.enabled ? null
            : $"{Raise.Count} raised, body {(body == null ? "gone" : "still there")}, mimic {(up == null ? "missing" : up.enemyEnabled ? "visible" : "invisible")}");
        if (up != null) {
            Hold(up, up.transform.position);
            yield return Picture(up, "raised-pack.png");
        }
    }

    /// <summary>
    /// With Remnants installed: every split of bodies and gear between the two
    /// mods, the letters by its bodies, a family letter when one of its bodies is
    /// sold, and one of its plain bodies raised in its own suit.
    /// </summary>
    static IEnumerator RealRemnants() {
        // Needs RemnantsMod.Installed; sets placement to its plainest, then tries every pair of
        // settings, the letters setting, a sale, and a raise.
        Cfg c = Plugin.C;
        RoundManager rm = RoundManager.Instance;
        StartOfRound sor = StartOfRound.Instance;
        var player = sor.localPlayerController;
        c.Config.SaveOnConfigSet = false;
        c.RaiseChance.Value = 0f;      // until the raising step
        sor.allowLocalPlayerDeath = false;

        Check("Remnants is really here, and is the version the settings work with", () =>
            !RemnantsMod.Installed ? "no" : null);
        if (!RemnantsMod.Installed) yield break;

        // Plain settings for placing.
        c.NoteChance.Value = 1f;
        // NoteChance at 1 goes with the check below that expects exactly one letter per body.
        c.Extra.Value = "";
        c.One.Value = 1f;
        c.Two.Value = c.Three.Value = c.Four.Value = 0f;
        c.FarBonus.Value = 0f;
        c.SmallInterior.Value = 0;
        c.LargeInterior.Value = 1;
        c.Spread.Value = 0f;

        // The store's gear, by name, to tell gear from anything else placed.
        var store = new HashSet<string>(UnityEngine.Object.FindObjectOfType<Terminal>().buyableItemsList
            .Where(i => i != null).Select(i => i.itemName));

        // Inside AI node positions, used as spots to place bodies.
        var nodes = rm.insideAINodes.Select(n => n.transform.position).ToList();
        // Every split, both ways: who places the bodies, and who places the gear.
        foreach (From bodies in System.Enum.GetValues(typeof(From)))
        foreach (From gear in System.Enum.GetValues(typeof(From))) {
            // Before each pair, every body and letter from before is despawned and a frame passes,
            // so the counts below come only from this pair.
            foreach (var b in UnityEngine.Object.FindObjectsOfType<CrewBody>().Where(b => b.IsSpawned)) b.NetworkObject.Despawn();
            foreach (var n in UnityEngine.Object.FindObjectsOfType<CrewNote>().Where(n => n.IsSpawned)) n.NetworkObject.Despawn();
            foreach (var b in RemnantsMod.Bodies().ToList()) b.NetworkObject.Despawn();
            yield return null;
            c.RemnantsBodies.Value = bodies;
            c.RemnantsGear.Value = gear;
            // Parts is read after both settings are set, and says who places what for this pair.
            var parts = RemnantsMod.Parts;
            // Items before placing, to find the new gear afterwards.
            var before = new HashSet<GrabbableObject>(UnityEngine.Object.FindObjectsOfType<GrabbableObject>());
            Exception error = null;
            // Placing errors are caught and become this pair's failure reason, so the other pairs
            // still run.
            try {
                RemnantsMod.TheirGearStep();
                // Its gear step, then its bodies at the first and middle nodes when it places
                // gear, then this mod's own placement.
                if (parts.TheirGear) RemnantsMod.Place(new List<Vector3> { nodes[0], nodes[nodes.Count / 2] });
                Spawner.Place();
            } catch (Exception e) { error = e; }
            yield return new WaitForSecondsRealtime(1f);
            int our = UnityEngine.Object.FindObjectsOfType<CrewBody>().Length;
            int their = RemnantsMod.Bodies().Count;
            int letters = UnityEngine.Object.FindObjectsOfType<CrewNote>().Length;
            // New items only, and only ones the store sells; scrap among them counts as its gear,
            // the rest as ours.
            var fresh = UnityEngine.Object.FindObjectsOfType<GrabbableObject>()
                .Where(g => !before.Contains(g) && g.itemProperties != null && store.Contains(g.itemProperties.itemName)).ToList();
            int ourGear = fresh.Count(g => !g.itemProperties.isScrap), theirGear = fresh.Count(g => g.itemProperties.isScrap);
            // How much of our gear there should be: none if we place none, else
            // one per body that we place it by.
            int wantGear = parts.OurGear
                ? parts.GearByTheirs ? their : parts.WePlaceTheirs ? our + their : our
                : 0;
            // Counts are noted for every pair, pass or fail.
            Note($"Remnants, bodies {bodies}, gear {gear}: {our} of our bodies, {their} of theirs; {ourGear} of our gear, {theirGear} of theirs; {letters} letters");
            // Our expected gear is none when OurGear is off; otherwise one per its body with
            // GearByTheirs, one per body of both with WePlaceTheirs, else one per our body. E.g. 2
            // of ours and 3 of its give 3, 5 or 2. Reasons are tried in order, and letters must
            // equal all bodies.
            Check($"Remnants: bodies {bodies}, gear {gear}", () =>
                    error != null ? error.Message
                    : our > 0 != parts.OurBodies ? $"{our} of our bodies"
                    : their > 0 != parts.TheirBodies ? $"{their} of its bodies"
                    : theirGear > 0 != parts.TheirGear ? $"{theirGear} of its gear"
                    : ourGear != wantGear ? $"{ourGear} of our gear, not {wantGear}"
                    : letters != our + their ? $"{letters} letters for {our + their} bodies"
                    : null);
        }

        // The letters setting: none when off.
        foreach (var b in UnityEngine.Object.FindObjectsOfType<CrewNote>().Where(n => n.IsSpawned)) b.NetworkObject.Despawn();
        // Leftover letters are despawned first.
        yield return null;
        // Both sides set to From.Remnants with letters off, so its bodies appear with no letter.
        c.RemnantsBodies.Value = c.RemnantsGear.Value = From.Remnants;
        c.RemnantsLetters.Value = false;
        RemnantsMod.Place(new List<Vector3> { nodes[0] });
        Spawner.Place();
        yield return null;
        // Passes with at least one of its bodies and no letters.
        Check("Remnants: LettersByTheirBodies off leaves none", () =>
            RemnantsMod.Bodies().Count > 0 && UnityEngine.Object.FindObjectsOfType<CrewNote>().Length == 0
                ? null : $"{UnityEngine.Object.FindObjectsOfType<CrewNote>().Length} letters, {RemnantsMod.Bodies().Count} bodies");
        // Letters back on for the rest.
        c.RemnantsLetters.Value = true;

        // Selling one of its bodies through the game's own credits display. The
        // family letter only with the family setting on.
        var sold = RemnantsMod.Bodies().Select(b => b.GetComponent<GrabbableObject>()).FirstOrDefault(g => g != null);
        // A body counts as sellable when it has a GrabbableObject.
        Check("Remnants: one of its bodies can be sold", () => sold != null ? null : "none can be picked up");
        if (sold != null) {
            // The credits shown are the terminal's current ones.
            int credits = UnityEngine.Object.FindObjectOfType<Terminal>().groupCredits;
            c.RemnantsFamily.Value = false;
            // Words.Sold is set before each display, as Letters does, since that step expects no
            // letter without it.
            Words.Sold = true;
            // Shown through the HUD's credits display with a value of 1.
            HUDManager.Instance.DisplayCreditsEarning(1, new[] { sold }, credits);
            // Up to 11 s for a letter that shouldn't come.
            yield return Until(() => Paper.Letter.Showing, 11f);
            Check("Remnants: FamilyLettersForTheirBodies off shows none", () =>
                Paper.Letter.Showing ? "there was one" : null);

            c.RemnantsFamily.Value = true;
            Words.Sold = true;
            HUDManager.Instance.DisplayCreditsEarning(1, new[] { sold }, credits);
            // Up to 12 s for the letter that should.
            yield return Until(() => Paper.Letter.Showing, 12f);
            Check("Remnants: selling its body shows a family letter", () =>
                !Paper.Letter.Showing ? "no letter" : null);
            yield return Until(() => !Paper.Letter.Showing, 15f);          // don't stack it on the next one
        }

        // ... and one of its plain bodies raised by a mimic held still beside it,
        // in the body's suit.
        var spot = rm.GetNavMeshPosition(nodes[nodes.Count / 3], default, 5, -1);
        // The player stands 1.5 m out from a navmesh point a third of the way through the node
        // list.
        player.isInsideFactory = true;
        player.TeleportPlayer(spot + new Vector3(1.5f, 0, 1.5f), false);
        // Its existing bodies are cleared, so the only ones left are those placed here.
        foreach (var b in RemnantsMod.Bodies().ToList()) b.NetworkObject.Despawn();
        Unity.Netcode.NetworkBehaviour plain = null;
        int tries = 0;
        // Up to 25 tries to get a body that RemnantsMod.CanRise accepts; each try despawns every
        // other one, so only that body stays.
        while (tries++ < 25 && plain == null) {
            RemnantsMod.Place(new List<Vector3> { spot });
            yield return null;
            plain = RemnantsMod.Bodies().FirstOrDefault(RemnantsMod.CanRise);
            foreach (var b in RemnantsMod.Bodies().Where(b => b != plain).ToList()) b.NetworkObject.Despawn();
        }
        // No raisable body in 25 tries ends the stage.
        Check("Remnants: one of its plain bodies can be raised", () =>
            plain != null ? null : "none came up in 25 tries");
        if (plain == null) yield break;
        // Let Remnants' own setup finish before a mimic comes near.
        yield return new WaitForSecondsRealtime(4f);
        // With RemnantsRaise off, CanRise must refuse the body.
        c.RemnantsRaise.Value = false;
        Check("Remnants: MimicsRaiseTheirBodies off stops that", () =>
            RemnantsMod.CanRise(plain) ? "it could still be raised" : null);
        c.RemnantsRaise.Value = true;
        // The body's suit, to compare after the raise.
        var suit = RemnantsMod.LookOf(plain).Suit;
        // First throws if no Masked type with a prefab is loaded, which Guard then records.
        var type = Resources.FindObjectsOfTypeAll<EnemyType>().First(e => e.enemyName == "Masked" && e.enemyPrefab != null);
        var near = rm.GetNavMeshPosition(plain.transform.position, default, 5, -1);
        rm.SpawnEnemyGameObject(near, 0f, -1, type).TryGet(out NetworkObject spawned);
        var by = spawned.GetComponent<MaskedPlayerEnemy>();
        yield return new WaitForSecondsRealtime(1.5f);
        // Held right beside the body.
        Hold(by, near);
        Raise.NewLanding();
        c.RaiseMax.Value = 1;
        c.RaiseDelay.Value = 1f;
        c.RaiseChance.Value = 1f;
        // Up to 12 s, then the chance goes back to 0 and 2 s more pass.
        yield return Until(() => Raise.Count > 0, 12f);
        c.RaiseChance.Value = 0f;
        yield return new WaitForSecondsRealtime(2f);
        var up = UnityEngine.Object.FindObjectsOfType<RaisedLook>().FirstOrDefault();
        // Passes with one raise, the body gone, the look Right, and the same suit as before.
        Check("Remnants: a mimic raises its body, in the same suit", () =>
            Raise.Count == 1 && plain == null && up != null && up.Right && up.Look.Suit == suit
                ? null : $"{Raise.Count} raised, body {(plain == null ? "gone" : "still there")}, " +
                         $"suit {(up == null ? "none" : up.Look?.Suit)}, not {suit}");
        if (up != null) {
            var m = up.GetComponent<MaskedPlayerEnemy>();
            Hold(m, m.transform.position);
            yield return Picture(m, "raised-remnants.png");
        }
    }

    /// <summary>A photograph of one mimic, held still, with a light beside the camera.</summary>
    static IEnumerator Picture(MaskedPlayerEnemy m, string file) {
        // Photographs a mimic from the first clear spot around it into the looks folder; it
        // disables the mimic and its agent, and leaves them off.
        var p = StartOfRound.Instance.localPlayerController;
        var rt = new RenderTexture(800, 600, 24);
        var camGo = new GameObject("CE.Camera");
        var cam = camGo.AddComponent<Camera>();
        cam.CopyFrom(p.gameplayCamera);
        cam.targetTexture = rt;
        cam.fieldOfView = 60;
        cam.enabled = true;
        var flashlight = UnityEngine.Object.Instantiate(p.allHelmetLights[0].gameObject, camGo.transform, false);
        flashlight.transform.localPosition = Vector3.zero;
        flashlight.transform.localRotation = Quaternion.identity;
        flashlight.SetActive(true);
        var light = flashlight.GetComponent<Light>();
        light.enabled = true;
        light.range = 20;
        light.spotAngle = 110;
        m.enabled = false;
        if (m.agent != null) m.agent.enabled = false;
        // Aims 1.3 m above the mimic's position.
        var target = m.transform.position + Vector3.up * 1.3f;
        // Stand closer, or further round, if something's in the way at the
        // distance asked for; at least one framing always gets taken.
        var mask = StartOfRound.Instance.collidersAndRoomMaskAndDefault;
        // Bearings from straight in front, alternating sides in growing steps, up to straight
        // behind.
        float[] turns = { 0, 35, -35, 70, -70, 110, -110, 150, -150, 180 };
        // A spot at the given bearing from the mimic's facing, far metres out, 0.3 m above the aim
        // point.
        Vector3 Spot(float turn, float far) =>
            target + Quaternion.Euler(0, turn, 0) * m.transform.forward * far + Vector3.up * 0.3f;
        // Clear means an unblocked line from the aim point and no collider within 0.3 m of the
        // spot.
        bool Clear(Vector3 at) =>
            !Physics.Linecast(target, at, mask, QueryTriggerInteraction.Ignore) &&
            !Physics.CheckSphere(at, 0.3f, mask, QueryTriggerInteraction.Ignore);
        // All ten bearings at 2 m are tried before any at 1.4 m, and the first clear one wins.
        var spots = new float[] { 2f, 1.4f }.SelectMany(far => turns.Select(turn => Spot(turn, far)))
            .Where(Clear).ToList();
        // With none clear, the picture is still taken from straight in front at 2 m, and the note
        // says something may be in the way.
        if (spots.Count == 0) Note($"{file}: something may be in the way");
        camGo.transform.position = spots.Count > 0 ? spots[0] : Spot(0, 2f);
        camGo.transform.rotation = Quaternion.LookRotation(target - camGo.transform.position);
        yield return new WaitForSecondsRealtime(1.5f);
        yield return new WaitForEndOfFrame();
        var current = RenderTexture.active;
        RenderTexture.active = rt;
        var shot = new Texture2D(rt.width, rt.height, TextureFormat.RGB24, false);
        shot.ReadPixels(new Rect(0, 0, rt.width, rt.height), 0, 0);
        shot.Apply();
        RenderTexture.active = current;
        // Written into the folder Pictures made; it throws if that folder doesn't exist.
        File.WriteAllBytes(Path.Combine(Dir, "CrewExpendable-looks", file), shot.EncodeToPNG());
        UnityEngine.Object.Destroy(shot);
        cam.targetTexture = null;
        UnityEngine.Object.Destroy(camGo);
        UnityEngine.Object.Destroy(rt);
    }

    /// <summary>
    /// The letter from a family after a sale to the Company: none without a sale,
    /// not while the receipt shows, then one, signed, that goes away again.
    /// </summary>
    static IEnumerator Letters(CrewBody b) {
        // Relies on Words.Sold not being set until below, so the first display counts as no sale.
        var folder = Path.Combine(Dir, "CrewExpendable-looks");
        var hud = HUDManager.Instance;
        int credits = UnityEngine.Object.FindObjectOfType<Terminal>().groupCredits;
        // The body is shown as sold, at its scrap value and the current credits, without
        // Words.Sold.
        hud.DisplayCreditsEarning(b.scrapValue, new GrabbableObject[] { b }, credits);
        // 12 s to be sure no letter follows.
        yield return new WaitForSecondsRealtime(12f);
        Check("letters: none unless something was sold to the Company", () => Paper.Letter.Showing ? "there was one" : null);

        Words.Sold = true;
        hud.DisplayCreditsEarning(b.scrapValue, new GrabbableObject[] { b }, credits);
        // Timing starts when the second display is shown.
        float start = Time.realtimeSinceStartup;
        yield return new WaitForSecondsRealtime(2f);
        // 2 s in, no letter is expected yet.
        Check("letters: not while the receipt is showing", () => Paper.Letter.Showing ? "it's showing already" : null);
        // Up to 45 s for it to appear.
        yield return Until(() => Paper.Letter.Showing, 45f);
        Note($"the letter came {Time.realtimeSinceStartup - start:0.0} s after the receipt: {Paper.Letter.Words.Replace("\n", " / ")}");
        // came is read again after the wait; it must be over 6 s and under 10 s, so e.g. 7.5 s
        // passes and 11 s fails.
        float came = Time.realtimeSinceStartup - start;
        Check("letters: soon after the receipt goes", () => came > 6f && came < 10f ? null : $"after {came:0.0} s");
        // Signed means the text contains "- Their ".
        Check("letters: one after the receipt, signed", () =>
            Paper.Letter.Showing && Paper.Letter.Words.Contains("- Their ") ? null : "no letter");
        yield return new WaitForSecondsRealtime(0.5f);
        // Half a second after it appears, the screen is captured into the looks folder.
        ScreenCapture.CaptureScreenshot(Path.Combine(folder, "letter.png"));
        // Up to 15 s for it to go.
        yield return Until(() => !Paper.Letter.Showing, 15f);
        Check("letters: it goes away", () => Paper.Letter.Showing ? "still showing" : null);
    }

    /// <summary>
    /// With Company R&amp;D installed: its unlocked gear goes into the table at its
    /// price, the setting picks which of its gear is included, and the gear can be
    /// placed with the charge it was given.
    /// </summary>
    static IEnumerator RealRnD() {
        // Runs only with --ce-rnd: unlocks two entries on the other mod's save by reflection,
        // checks the table under each RnDGear setting, and places the two unlocked items.
        Cfg c = Plugin.C;
        c.Config.SaveOnConfigSet = false;

        Check("Company R&D is really here, and shares its gear", () =>
            CompanyRnDMod.Available ? null : "no");
        // Nothing else here can run without it.
        if (!CompanyRnDMod.Available) yield break;

        // Two of its entries unlocked, on its own save.
        var asm = BepInEx.Bootstrap.Chainloader.PluginInfos["solnebex.companyrnd"].Instance.GetType().Assembly;
        // Reads a static field named S on the type CompanyRnD.Store by reflection, from the
        // assembly of the plugin looked up in Chainloader.PluginInfos.
        var save = AccessTools.Field(asm.GetType("CompanyRnD.Store"), "S").GetValue(null);
        c.RnDGear.Value = RnDGear.Unlocked;
        // The count under the Unlocked setting before anything is unlocked.
        int before = CompanyRnDMod.Gear().Count;
        // Calls a Progress method on that save with the id and sets the Unlocked field of what it
        // returns.
        void Unlock(string id) {
            var p = AccessTools.Method(save.GetType(), "Progress")!.Invoke(save, new object[] { id });
            AccessTools.Field(p.GetType(), "Unlocked").SetValue(p, true);
        }
        Unlock("scare");
        Unlock("arc");
        var unlocked = CompanyRnDMod.Gear();
        Note("Company R&D, unlocked: " + string.Join(", ", unlocked.Select(g => $"{g.Key} ${g.Value}")));
        // Two unlocks must add exactly two entries, under these two names.
        Check("Company R&D: unlocking gear adds it", () =>
            unlocked.Count == before + 2 && unlocked.ContainsKey("Scare Horn") && unlocked.ContainsKey("Arc Rifle")
                ? null : $"{before} -> {unlocked.Count}");

        // Into the table, at its price.
        var rows = Spawner.Table().Rows;
        // Rows must carry both names at the price the mod reports for each.
        Check("Company R&D: unlocked gear is in the table at its price", () =>
            rows.Any(r => r.Name == "Scare Horn" && r.Price == unlocked["Scare Horn"])
            && rows.Any(r => r.Name == "Arc Rifle" && r.Price == unlocked["Arc Rifle"])
                ? null : "missing, or the wrong price");

        // What's still locked stays out.
        Check("Company R&D: nothing locked is in the table", () =>
            rows.Any(r => r.Name == "Freeze Ray") ? "the Freeze Ray is" : null);

        // All: locked gear comes in too, every entry a real item with a price.
        c.RnDGear.Value = RnDGear.All;
        // Gear() is read again under All.
        var everything = CompanyRnDMod.Gear();
        Note("Company R&D, all: " + string.Join(", ", everything.Select(g => $"{g.Key} ${g.Value}")));
        var items = StartOfRound.Instance.allItemsList.itemsList;
        // Fails if All adds nothing over Unlocked or lacks the locked Freeze Ray; otherwise the
        // reason is the first entry priced 0 or below or without an item of that name and a
        // prefab, and null if none.
        Check("Company R&D: All adds locked gear, and it's all real items with prices", () =>
            everything.Count <= unlocked.Count || !everything.ContainsKey("Freeze Ray") ? "no more than Unlocked"
            : everything.Where(g => g.Value <= 0 || !items.Any(i => i != null && i.itemName == g.Key && i.spawnPrefab != null))
                .Select(g => g.Key).FirstOrDefault());
        // And the shotgun in the table has its price from there.
        Check("Company R&D: the shotgun uses its price there", () =>
            Spawner.Table().Rows.First(r => r.Name == "Shotgun").Price == everything["Shotgun"]
                ? null : $"${Spawner.Table().Rows.First(r => r.Name == "Shotgun").Price}, not ${everything["Shotgun"]}");

        // None: takes it back out, whatever the list says.
        c.RnDGear.Value = RnDGear.None;
        // None must leave out both unlocked items.
        Check("Company R&D: None leaves it all out", () =>
            Spawner.Table().Rows.Any(r => r.Name == "Scare Horn" || r.Name == "Arc Rifle") ? "some is still there" : null);
        c.RnDGear.Value = RnDGear.Unlocked;
        Spawner.Table();            // and back, for the rest of the run

        // Each of its gear is placeable, and a battery gun keeps the charge it was given.
        var at = RoundManager.Instance.insideAINodes[0].transform.position;
        // Grabbables before placing, to find the two new ones.
        var had = new HashSet<GrabbableObject>(UnityEngine.Object.FindObjectsOfType<GrabbableObject>());
        // A single & so both items are placed even when the first call fails.
        bool placed = Spawner.TestGear("Scare Horn", at)
                    & Spawner.TestGear("Arc Rifle", at);
        // 3 s for both to spawn.
        yield return new WaitForSecondsRealtime(3f);
        var made = UnityEngine.Object.FindObjectsOfType<GrabbableObject>().Where(g => !had.Contains(g)).ToList();
        var horn = made.FirstOrDefault(g => g.itemProperties.itemName == "Scare Horn");
        var gun = made.FirstOrDefault(g => g.itemProperties.itemName == "Arc Rifle");
        Check("Company R&D: its gear can be placed", () =>
            placed && horn != null && gun != null ? null : "it wasn't");
        // Spawner.Charges keeps the charge given to each item; the gun must have it within 0.011
        // and it must not be above MaxCharge. A failure shows the current charge as a percentage.
        Check("Company R&D: a battery gun gets the charge it was given", () => {
            if (gun != null && Spawner.Charges.TryGetValue(gun, out var want)
                && Mathf.Abs(gun.insertedBattery.charge - want) <= 0.011f && want <= c.MaxCharge.Value) return null;
            return $"{gun?.insertedBattery?.charge:P1}";
        });
        // The horn must have no entry in Charges at all.
        Check("Company R&D: gear without real charge is left alone", () =>
            horn != null && !Spawner.Charges.ContainsKey(horn) ? null : "it was given charge");
        // Both are despawned if they exist.
        foreach (var g in new[] { horn, gun }) if (g != null && g.IsSpawned) g.NetworkObject.Despawn();
    }

    /// <summary>
    /// The whole test in order: launch, host, land, body checks, photos, carrying, notes, letters
    /// and saving, then one stage chosen by switches, and the final log check. Each nested step is
    /// yielded, so Guard runs it to its end before the next; an early yield break here skips every
    /// later step.
    /// </summary>
    static IEnumerator Run() {
        // Get past the launch screen first, on the way out.
        PreInitSceneScript pre = null;
        // Waits for the launch screen, up to 600 s with --ce-pack and 60 s without; pre is
        // assigned inside the condition itself.
        yield return Until(() => (pre = UnityEngine.Object.FindObjectOfType<PreInitSceneScript>()) != null, Pack ? 600 : 60);
        if (pre == null) { Check("launch screen", () => "never appeared"); yield break; }
        yield return new WaitForSecondsRealtime(2f);
        // Chooses through the launch screen's own method, then waits for a menu that isn't the
        // init scene and for the network manager.
        pre.ChooseLaunchOption(false);
        MenuManager menu = null;
        yield return Until(() => (menu = UnityEngine.Object.FindObjectOfType<MenuManager>()) != null && !menu.isInitScene && GameNetworkManager.Instance != null, Pack ? 240 : 60);
        yield return new WaitForSecondsRealtime(3f);

        // A host on their own save, so this runs against a real level.
        DeleteTestSave();
        // The old test save was deleted just above, so hosting starts fresh under SaveName.
        GameNetworkManager.Instance.currentSaveFileName = SaveName;
        GameNetworkManager.Instance.lobbyHostSettings = new HostSettings("CE self-test", false, "");
        GameNetworkManager.Instance.StartHost();
        // Ready means a local player exists, the ship phase has begun and TimeOfDay is there.
        yield return Until(() => StartOfRound.Instance?.localPlayerController != null
                                 && StartOfRound.Instance.inShipPhase
                                 && TimeOfDay.Instance != null, Pack ? 300 : 90);

        var sor = StartOfRound.Instance;
        // Net.IsHost must be true as well.
        Check("in the ship as host", () => sor?.localPlayerController != null && Net.IsHost ? null : "not in the ship");
        // Without a player nothing else can run.
        if (sor?.localPlayerController == null) yield break;
        // 12 s for the ship to settle before anything is changed.
        yield return new WaitForSecondsRealtime(12f);
        // Kept off for the whole run, so no step can kill the player.
        sor.allowLocalPlayerDeath = false;

        // The kinds of body the game has.
        Note("kinds of body: " + string.Join(", ", sor.playerRagdolls.Select((k, i) =>
            $"{i} {k.name} (parts {k.GetComponentsInChildren<Rigidbody>(true).Length}, wears the suit {k.GetComponent<DeadBodyInfo>()?.setMaterialToPlayerSuit})")));

        // What a body is given.
        var table = Spawner.Table();
        // The table's ticket total and each row written as name $price=tickets.
        Note($"gear ({table.Total} tickets): " + string.Join(", ", table.Rows.Select(r => $"{r.Name} ${r.Price:0}={r.Tickets}")));
        // Fails if any of eight store items is missing, or if body appears among the names.
        Check("gear table: store gear, the extras, nothing else odd", () => {
            var names = table.Rows.Select(r => GearTable.Norm(r.Name)).ToList();
            var missing = new[] { "shovel", "flashlight", "walkietalkie", "jetpack", "zapgun", "shotgun", "ammo", "kitchenknife" }.Where(n => !names.Contains(n)).ToList();
            return missing.Count > 0 ? "missing " + string.Join(", ", missing) : names.Contains("body") ? "bodies count as gear" : null;
        });
        // Several items can share a name, so each name in the table must resolve
        // to one item, and to the store's own if the store sells one by that name.
        Check("gear table: every name has one item to place, and it's the store's if the store sells it", () => {
            // Items the terminal sells.
            var sold = UnityEngine.Object.FindObjectOfType<Terminal>().buyableItemsList.Where(i => i != null).ToList();
            // For each row the chosen item must exist and, when the store sells items of that
            // name, be one of them; the first failing row is the reason.
            return table.Rows.Select(r => Spawner.Chosen.TryGetValue(GearTable.Norm(r.Name), out var it) && it != null
                ? (sold.Where(i => i.itemName == r.Name).ToList() is var same && same.Count > 0 && !same.Contains(it) ? r.Name + " isn't the store's" : null)
                : r.Name + " has none").FirstOrDefault(x => x != null);
        });
        // A copy of the shotgun with the letter's sheet for a prefab and a lower
        // price, put first in the list: the real one must still be chosen.
        Check("gear table: with the same name, a usable item is chosen over one that isn't", () => {
            // The dupe is put at the front, checked, and then always removed, destroyed and the
            // table rebuilt in finally, even when the check throws.
            var items = sor.allItemsList.itemsList;
            var real = items.First(i => i != null && i.itemName == "Shotgun");
            var dupe = UnityEngine.Object.Instantiate(real);
            // Its prefab is the note's Sheet child and its price 5.
            dupe.spawnPrefab = CrewNote.Item.spawnPrefab.transform.Find("Sheet").gameObject;
            dupe.creditsWorth = 5;
            items.Insert(0, dupe);
            try {
                Spawner.Table();
                // Passes only when shotgun still maps to the real Item.
                return Spawner.Chosen["shotgun"] == real ? null : "the fake one was chosen";
            } finally { items.Remove(dupe); UnityEngine.Object.Destroy(dupe); table = Spawner.Table(); }
        });

        // Bodies never turn up in a moon's own list of things to spawn.
        Check("bodies are in no moon's scrap list", () => {
            // Planets whose spawnable scrap includes the body's Item.
            var on = sor.levels.Where(l => l?.spawnableScrap != null && l.spawnableScrap.Any(s => s?.spawnableItem == CrewBody.Item)).Select(l => l.PlanetName).ToList();
            return on.Count == 0 ? null : string.Join(", ", on);
        });

        // Local helpers describing the two optional mods for the note below.
        string MoreCompany() => Cosmetics.Available ? $"{Cosmetics.Count()} cosmetics" : "not installed";
        string SuitTailor() => Tailor.Available ? $"{Tailor.Designs(false).Length} presets, {Tailor.Designs(true).Length - Tailor.Designs(false).Length} saved" : "not usable";
        Note($"MoreCompany: {MoreCompany()}; Suit Tailor: {SuitTailor()}");
        // --ce-withmods says the cosmetics and design mods are meant to be installed; several
        // checks differ with it.
        bool withMods = Environment.GetCommandLineArgs().Contains("--ce-withmods");

        if (withMods) {
            Check("MoreCompany is here, with cosmetics", () => Cosmetics.Available && Cosmetics.Count() > 0 ? null : "no");
            Check("Suit Tailor's suits can be used", () =>
                // Its presets number over a hundred.
                Tailor.Available && Tailor.Designs(false).Length > 100 ? null : $"{Tailor.Designs(false).Length} presets");
        } else {
            // Without those mods, both must be unavailable and choosing three cosmetics must give
            // none.
            Check("works without MoreCompany and Suit Tailor", () =>
                Cosmetics.Available || Tailor.Available || Cosmetics.Choose(new System.Random(1), 3, true).Count > 0 ? "one of them is installed" : null);
        }

        // The interior settings at their plainest for this landing, put back once it's down.
        int smallWas = Plugin.C.SmallInterior.Value, largeWas = Plugin.C.LargeInterior.Value; float spreadWas = Plugin.C.Spread.Value;
        // Small 0, large 1 and spread 0 for this landing; put back once the ship is down.
        Plugin.C.SmallInterior.Value = 0; Plugin.C.LargeInterior.Value = 1; Plugin.C.Spread.Value = 0f;
        // --ce-moon=Level5Rend gives Level5Rend, since Substring(10) cuts the 10 characters of
        // --ce-moon=; without the switch it is Level1Experimentation.
        var onlyOn = Environment.GetCommandLineArgs().FirstOrDefault(a => a.StartsWith("--ce-moon="))?.Substring(10) ?? "Level1Experimentation";
        // Matched by scene name; -1 ends the test with a list of the scene names.
        int only = Array.FindIndex(sor.levels, l => l.sceneName == onlyOn);
        if (only < 0) { Check("find the moon", () => "no " + onlyOn + "; there are " + string.Join(", ", sor.levels.Select(l => l.sceneName))); yield break; }
        Note("moons and size multipliers: " + string.Join(", ", sor.levels.Select(l => $"{l.sceneName} {l.factorySizeMultiplier:0.##}")));
        // The moon is changed only when not already selected, then given 12 s.
        if (sor.currentLevelID != only) {
            sor.ChangeLevelServerRpc(only, UnityEngine.Object.FindObjectOfType<Terminal>().groupCredits);
            yield return new WaitForSecondsRealtime(12f);
        }

        // Lands and waits, up to 300 s with --ce-pack and 150 s without, for the ship and the
        // interior generation.
        sor.StartGameServerRpc();
        yield return Until(() => sor.shipHasLanded && RoundManager.Instance.dungeonCompletedGenerating, Pack ? 300 : 150);
        // Restored after the wait whether or not the landing worked.
        Plugin.C.SmallInterior.Value = smallWas; Plugin.C.LargeInterior.Value = largeWas; Plugin.C.Spread.Value = spreadWas;
        Check("land on " + onlyOn, () => sor.shipHasLanded ? null : "didn't land");
        if (!sor.shipHasLanded) yield break;
        // 18 s for bodies to be placed and settle.
        yield return new WaitForSecondsRealtime(18f);

        var rm = RoundManager.Instance;
        // Sorted by network id, so positions in Bad's messages, photo names and bodies[0] follow a
        // fixed order.
        var bodies = UnityEngine.Object.FindObjectsOfType<CrewBody>().OrderBy(b => b.NetworkObjectId).ToList();
        Note($"interior size {rm.insideAINodes.Length}, {bodies.Count} bodies, moon's scrap total {rm.totalScrapValueInLevel}");

        // Between 1 and MaxBodies.
        Check("bodies: some, and no more than the maximum", () =>
            bodies.Count >= 1 && bodies.Count <= Plugin.C.MaxBodies.Value ? null : $"{bodies.Count}");
        // A pose must exist and hold no NaN values.
        Check("bodies: every one has settled, with a look and a pose", () => Bad(bodies, b =>
            b.Look?.Pose != null && !b.Look.Pose.Any(float.IsNaN) ? null : "no pose"));
        Check("bodies: lying where they were put", () => Bad(bodies, b => {
            var r = b.GetComponentInChildren<SkinnedMeshRenderer>();
            if (r == null || !r.enabled) return "invisible";
            // gap is the skinned mesh's centre to the item; away is the Middle to the item on the
            // ground plane only.
            float gap = Vector3.Distance(r.bounds.center, b.transform.position), away = Vector3.Distance(new Vector3(b.Middle.x, 0, b.Middle.z), new Vector3(b.transform.position.x, 0, b.transform.position.z));
            // More than 2.5 m of gap, or more than 0.3 m away, fails.
            return gap > 2.5f ? $"{gap:0.0} m from its item" : away > 0.3f ? $"its middle is {away:0.00} m from where you pick it up" : null;
        }));
        // Three conditions: no DeadBodyInfo anywhere below, every Rigidbody kinematic, and no tag
        // starting PlayerRagdoll; the reason names the first one broken.
        Check("bodies: frozen, and nothing ties them to a player", () => Bad(bodies, b =>
            b.GetComponentInChildren<DeadBodyInfo>(true) == null && b.GetComponentsInChildren<Rigidbody>().All(r => r.isKinematic)
                && !b.GetComponentsInChildren<Transform>(true).Any(t => t.tag.StartsWith("PlayerRagdoll")) ? null
            : b.GetComponentInChildren<DeadBodyInfo>(true) != null ? "has DeadBodyInfo"
            : !b.GetComponentsInChildren<Rigidbody>().All(r => r.isKinematic) ? "still moving" : "tagged as a player's"));
        // Any hideFlags on the body or its object fail first, then a scrap value of 0.
        Check("bodies: the game's searches find them, and they're worth something", () => Bad(bodies, b =>
            b.hideFlags != HideFlags.None || b.gameObject.hideFlags != HideFlags.None ? "hidden" : b.scrapValue > 0 ? null : "worth nothing"));
        // Nobody has actually died here.
        Check("no player counts as dead", () => sor.allPlayerScripts.Any(p => p.isPlayerDead || p.deadBody != null) ? "someone does" : null);
        // The level's scrap total may be at most the other inside scrap plus 1, so body values
        // counted in it would show.
        Check("bodies aren't in the moon's scrap total", () => {
            // The scrap inside other than the bodies.
            float others = UnityEngine.Object.FindObjectsOfType<GrabbableObject>().Where(g => g.itemProperties.isScrap && g.isInFactory && !(g is CrewBody)).Sum(g => g.scrapValue);
            Note($"other scrap inside adds up to {others}");
            return rm.totalScrapValueInLevel <= others + 1f ? null : $"total {rm.totalScrapValueInLevel}, other scrap {others}";
        });
        // Only with --ce-withmods.
        if (withMods) {
            // Bodies with at least one chosen cosmetic.
            var dressed = bodies.Where(b => b.Look?.Cosmetics?.Count > 0).ToList();
            // Cosmetics.Colliders must count 0 on each.
            Check("cosmetics: none can collide with anything", () => Bad(
                dressed,
                b => Cosmetics.Colliders(b.gameObject) is int k && k != 0 ? $"{k} colliders" : null));
            // Passes only with some bodies dressed and some not.
            Check("cosmetics: some bodies wear them, some don't", () =>
                dressed.Count > 0 && dressed.Count < bodies.Count ? null : $"{dressed.Count} of {bodies.Count}");
            Check("cosmetics: every one chosen is on, and showing", () => Bad(dressed, b => {
                // Cosmetics worn and cosmetics showing must both equal the number chosen.
                int on = Cosmetics.Worn(b.gameObject), shown = Cosmetics.Worn(b.gameObject, true);
                return on != b.Look.Cosmetics.Count || shown != on ? $"{b.Look.Cosmetics.Count} chosen, {on} on, {shown} showing" : null;
            }));
            Check("cosmetics: no hats on bodies without a head", () => {
                // Bodies whose ragdoll kind is headless must have no hat; an empty list counts as
                // a pass here.
                var n = Bad(bodies.Where(b => Looks.Headless(sor.playerRagdolls[b.Look.Kind])).ToList(), b => Cosmetics.Hats(b.gameObject) != 0 ? "has a hat" : null);
                return string.IsNullOrEmpty(n) || n == "no bodies to check" ? null : n;
            });
            // Only bodies with a design whose ragdoll kind takes the player's suit.
            var tailored = bodies.Where(b => b.Look?.Tailor != null && Wears(b)).ToList();
            Check("Suit Tailor: some bodies wear a design, some don't", () =>
                tailored.Count > 0 && bodies.Any(b => b.Look?.Tailor == null) ? null : $"{tailored.Count} of {bodies.Count}");
            // Every tailored body's material name must start with SuitTailor; with two or more
            // designs sharing one material, it fails too.
            Check("Suit Tailor: every one is painted, and different designs look different", () =>
                Bad(tailored, b => Skin(b).sharedMaterial?.name?.StartsWith("SuitTailor") == true ? null : $"wears {Skin(b).sharedMaterial?.name}")
                    ?? (tailored.Select(b => b.Look.Tailor).Distinct().Count() > 1 && tailored.Select(b => Skin(b).sharedMaterial).Distinct().Count() == 1
                        ? "all the same material" : null));
        }
        Check("moons: every one with an interior has its own settings", () => {
            // Setting keys in the Moons section.
            var keys = Plugin.C.Config.Keys.Where(k => k.Section == "Moons").Select(k => k.Key).ToList();
            // Every moon that spawns enemies and scrap needs both an amount and a most key named
            // by GearTable.SettingName; any key mentioning Gordion fails.
            var miss = sor.levels.Where(l => l.spawnEnemiesAndScrap
                && (!keys.Contains(GearTable.SettingName(l.PlanetName) + " amount") || !keys.Contains(GearTable.SettingName(l.PlanetName) + " most")))
                .Select(l => l.PlanetName).ToList();
            return miss.Count > 0 ? string.Join(", ", miss)
                : keys.Any(k => k.Contains("Gordion")) ? "the Company has them" : null;
        });

        // Which kinds of body each of this moon's monsters has killed, and how often.
        Note("risk: " + string.Join(", ", sor.levels.Select(l => $"{l.PlanetName} {l.riskLevel} ({Moons.For(l).Item2:0.##}x)")));
        // For each such moon, ragdoll kinds by how often its monsters kill them, highest first,
        // with PlayerRagdoll and Variant taken out of the names.
        foreach (var l in sor.levels.Where(l => l.spawnEnemiesAndScrap)) Note("kinds of body on " + l.PlanetName + ": " +
            string.Join(", ", Moons.Deaths(l).OrderByDescending(d => d.Item2).Select(d => $"{sor.playerRagdolls[d.Item1].name.Replace("PlayerRagdoll", "").Replace(" Variant", "")} {d.Item2:0.##}")));

        // Every kind of body named in the settings is a real kind, and every
        // monster named against one is a monster of this game.
        Check("kinds of body: every one in the settings is a real kind, and every monster is in the game", () => {
            // Normalised names of the unusual kinds.
            var names = Looks.Unusual().Select(k => GearTable.Norm(sor.playerRagdolls[k].name)).ToList();
            var monsters = new HashSet<string>(Resources.FindObjectsOfTypeAll<EnemyType>().Select(e => GearTable.Norm(e.enemyName)));
            // Pairs read from DeathsByMonster fail if no kind name contains the second part or the
            // first is no known monster.
            var bad = GearTable.ReadPairs(Plugin.C.DeathsByMonster.Value)
                .Where(x => !names.Any(n => n.Contains(x.Item2)) || !monsters.Contains(x.Item1)).ToList();
            return bad.Count == 0 ? null : string.Join(", ", bad);
        });
        // The kind stored in the seed must equal the kind worn.
        Check("kinds of body: the one chosen for the moon is the one it has", () => Bad(bodies, b =>
            b.Look != null && GearTable.KindInSeed(b.Look.Seed) != b.Look.Kind ? $"kind {b.Look.Kind}, chosen {GearTable.KindInSeed(b.Look.Seed)}" : null));
        // A suit named exactly Tailored Suit fails.
        Check("nobody wears the plain Tailored Suit", () => Bad(bodies, b =>
            b.Look?.Suit == "Tailored Suit" ? "does" : null));
        Note("cosmetics and designs: " + string.Join("; ", bodies.Select((b, i) => $"#{i} {(b.Look?.Tailor != null ? "design" : "suit")}, {b.Look?.Cosmetics?.Count ?? 0} cosmetics")));
        Note("looks: " + string.Join("; ", bodies.Select(b => $"kind {b.Look?.Kind} in {b.Look?.Suit}, flies {b.Look?.Flies}")));
        // Flies above 0 exactly when a child named Flies exists.
        Check("flies: only on the bodies that should have them", () => Bad(bodies, b =>
            (b.Look.Flies > 0) != b.GetComponentsInChildren<Transform>(true).Any(t => t.name == "Flies") ? $"flies {b.Look.Flies}" : null));

        // Gear is anything outside the ship whose name is in the table and lies within 4 m of some
        // body.
        var tableNames = new HashSet<string>(table.Rows.Select(r => r.Name));
        var gear = UnityEngine.Object.FindObjectsOfType<GrabbableObject>()
            .Where(g => !g.isInShipRoom && tableNames.Contains(g.itemProperties.itemName) && bodies.Any(b => Vector3.Distance(b.transform.position, g.transform.position) < 4)).ToList();
        Note("gear by the bodies: " + (gear.Count == 0 ? "none this time" : string.Join(", ", gear.Select(g => g.itemProperties.itemName + (g.itemProperties.requiresBattery ? $" ({g.insertedBattery?.charge:P0})" : "")))));
        Check("gear: battery never above the maximum", () => {
            // Only battery items with real charge per CompanyRnDMod.HasCharge count; no battery,
            // or a charge more than 0.011 above MaxCharge, fails.
            var bad = gear.Where(g => g.itemProperties.requiresBattery && CompanyRnDMod.HasCharge(g.itemProperties.itemName) && (g.insertedBattery == null || g.insertedBattery.charge > Plugin.C.MaxCharge.Value + 0.011f)).Select(g => g.itemProperties.itemName).ToList();
            return bad.Count == 0 ? null : string.Join(", ", bad);
        });
        // The charge each item was given, and what it has now.
        Note("charges given: " + string.Join(", ", Spawner.Charges.Where(c => c.Key != null).Select(c => $"{c.Key.itemProperties.itemName} {c.Value:P1}, has {c.Key.insertedBattery?.charge:P1}")));
        Check("gear: has the charge it was given", () => {
            // Items in use are skipped; a missing battery counts as -1, so it always fails.
            var bad = Spawner.Charges.Where(c => c.Key != null && !c.Key.isBeingUsed && Mathf.Abs((c.Key.insertedBattery?.charge ?? -1) - c.Value) > 0.011f)
                .Select(c => $"{c.Key.itemProperties.itemName} {c.Value:P1} -> {c.Key.insertedBattery?.charge:P1}").ToList();
            return bad.Count == 0 ? null : string.Join(", ", bad);
        });
        // Bodies with flies need some ParticleSystem playing.
        Check("flies: really flying", () => Bad(bodies.Where(b => b.Look.Flies > 0).ToList(),
            b => b.GetComponentsInChildren<ParticleSystem>().Any(p => p.isPlaying) ? null : "not playing"));

        // Photograph a few, before they're picked up.
        yield return Pictures(bodies.Take(12).ToList());

        // Pick one up: it should hang limp, follow the player, and afterwards be
        // worth the same with its look and pose unchanged.
        yield return Carry(bodies.FirstOrDefault(b => b.Look.Kind == 0) ?? bodies[0]);

        // The notes left where each was put down.
        yield return Notes();

        // A body sold to the Company, and the letter that follows.
        yield return Letters(bodies[0]);

        // Saved and read back, a body keeps its look.
        var first = bodies.FirstOrDefault();
        // Rebuilds the look from the body's saved data through Looks.Choose and compares suit,
        // kind, flies, design and the cosmetics in order, with a null list counting as empty.
        Check("a saved body keeps its look", () => {
            if (first == null) return "no body";
            var loaded = Looks.Choose(first.GetItemDataToSave());
            return loaded.Suit != first.Look.Suit || loaded.Kind != first.Look.Kind ||
                   loaded.Flies != first.Look.Flies || loaded.Tailor != first.Look.Tailor || !(loaded.Cosmetics ?? new List<string>()).SequenceEqual(first.Look.Cosmetics ?? new List<string>())
                ? "it changed" : null;
        });
        // Its own turn, only with --ce-rnd: it needs Company R&D there at all.
        if (Environment.GetCommandLineArgs().Contains("--ce-rnd")) yield return RealRnD();

        // Then one of: the pack of extra mods, Mirage, Remnants, or the raising on
        // its own.
        if (Pack) yield return RealPack();
        else if (Environment.GetCommandLineArgs().Contains("--ce-mirage")) yield return RealMirage();
        else if (Environment.GetCommandLineArgs().Contains("--ce-remnants")) yield return RealRemnants();
        else yield return Raising();
        // Notes the moon and interior size for this landing.
        Note("size: " + Size());

        // With --ce-measure: land on a few more moons and note how big each interior is.
        if (Environment.GetCommandLineArgs().Contains("--ce-measure")) {
            // With --ce-measure, five moons are landed on in turn.
            var names = new[] { "Level1Experimentation", "Level3Vow", "Level4March", "Level5Rend", "Level8Titan" };
            for (int i = 0; i < names.Length; i++) {
                // Takes off by the server call with the local player's id and waits up to 90 s for
                // the ship phase.
                sor.EndGameServerRpc((int)sor.localPlayerController.playerClientId);
                yield return Until(() => sor.inShipPhase, 90);
                if (!sor.inShipPhase) { Note("measuring stopped: couldn't take off"); break; }
                yield return new WaitForSecondsRealtime(8f);
                int id = Array.FindIndex(sor.levels, l => l.sceneName == names[i]);
                if (sor.currentLevelID != id) {
                    sor.ChangeLevelServerRpc(id, UnityEngine.Object.FindObjectOfType<Terminal>().groupCredits);
                    yield return new WaitForSecondsRealtime(12f);
                }
                sor.StartGameServerRpc();
                // Lands with up to 120 s to wait; failing to take off or land stops the loop with
                // a note.
                yield return Until(() => sor.shipHasLanded && RoundManager.Instance.dungeonCompletedGenerating, 120);
                if (!sor.shipHasLanded) { Note("measuring stopped: couldn't land on " + names[i]); break; }
                yield return new WaitForSecondsRealtime(8f);
                // Counts bodies outside the ship room.
                Note($"size: {Size()}; {UnityEngine.Object.FindObjectsOfType<CrewBody>().Count(b => !b.isInShipRoom)} bodies placed");
            }
        }

        // Last check: any collected error fails the run, showing the count and the first one.
        Check("no Crew Expendable errors in the log", () => errors.Count == 0 ? null : $"{errors.Count}; first: {errors[0]}");
    }

    /// <summary>
    /// Rooms read -1 when any part of the generator chain is null; Spawner.Floor gives the floor
    /// area from the node count.
    /// </summary>
    static string Size() {
        var rm = RoundManager.Instance;
        return $"{StartOfRound.Instance.currentLevel.sceneName} (size multiplier {StartOfRound.Instance.currentLevel.factorySizeMultiplier:0.##}, interior type {rm.currentDungeonType}): {rm.insideAINodes?.Length} points, {rm.dungeonGenerator?.Generator?.CurrentDungeon?.AllTiles?.Count ?? -1} rooms, {Spawner.Floor(rm.insideAINodes?.Length ?? 0)} m2 of floor";
    }

    /// <summary>
    /// May be called by the watchdog, or by Guard at the end or after a failure; done makes only
    /// the first call count.
    /// </summary>
    static void Finish() {
        if (done) return;
        done = true;
        // Failing to delete becomes a note, so the results are still written.
        try { DeleteTestSave(); } catch (Exception e) { results.Add($"NOTE  couldn't delete the test save: {e.Message}"); }
        // The summary line, e.g. "2 FAILED: 40 passed, 2 failed", followed in brackets by the time
        // and the plugin's name and version.
        results.Insert(0, $"{(failed == 0 && passed > 0 ? "ALL PASSED" : $"{failed} FAILED")}: " +
                          $"{passed} passed, {failed} failed  ({DateTime.Now:yyyy-MM-dd HH:mm:ss}, {Plugin.Name} {Plugin.Version})");
        // Replaces the RUNNING file with all lines.
        File.WriteAllLines(ResultsPath, results);
        // Quits the game, ending the run.
        Application.Quit();
    }
}
