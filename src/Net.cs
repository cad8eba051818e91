namespace CrewExpendable;

using System.Collections.Generic;
using Unity.Netcode;
using UnityEngine;

/// <summary>
/// Everyone has to see the same body, note, letter and value. The host is the one who decides;
/// clients ask it and it answers, or it sends to every other client on its own.
///
/// A message that can't be used - a body that's gone, a message that can't be read - quietly
/// does nothing.
/// </summary>
internal static class Net
{
    private const string MAsk = "CrewExpendable.Ask";
    private const string MLook = "CrewExpendable.Look";
    private const string MValue = "CrewExpendable.Value";
    private const string MAskNote = "CrewExpendable.AskNote";
    private const string MNote = "CrewExpendable.Note";
    private const string MLetters = "CrewExpendable.Letters";
    private const string MRaised = "CrewExpendable.Raised";
    private const string MAskLog = "CrewExpendable.AskLog";
    private const string MLog = "CrewExpendable.Log";
    private const string MEntry = "CrewExpendable.Entry";

    private static NetworkManager NM => NetworkManager.Singleton;
    public static bool IsHost => NM != null && NM.IsServer;

    private class Msg
    {
        public ulong Id;
        public BodyLook Look;
        public int Value;
        public string Text;                                  // a note's text
        public List<string> Letters;
        public float Seconds;
        public bool Outside, Keep;
        public List<LetterLog.Entry> Log;
        public LetterLog.Entry Entry;                        // one letter that's just been logged
        public float[] At;                                   // where it lies, unless it's held
    }

    public static void Init()
    {
        var m = NM?.CustomMessagingManager;
        if (m == null) return;
        // Unregister what's there first, so nothing is left over from an earlier registration.
        foreach (var name in new[] { MAsk, MLook, MValue }) m.UnregisterNamedMessageHandler(name);
        foreach (var name in new[] { MAskNote, MNote, MLetters, MRaised, MAskLog, MLog, MEntry }) m.UnregisterNamedMessageHandler(name);

        m.RegisterNamedMessageHandler(MAskNote, (who, r) =>
        {
            // Handlers that only the host answers ignore the message anywhere else.
            if (!IsHost) return;
            r.ReadValueSafe(out ulong id);
            var n = Find<CrewNote>(id);
            if (n != null) Send(MNote, new Msg { Id = id, Text = n.ReadAndKeep() }, who);
        });
        m.RegisterNamedMessageHandler(MNote, (who, r) =>
        {
            // Messages for clients are taken only from the server's id, so one client can't drive
            // another.
            if (IsHost || who != NetworkManager.ServerClientId) return;
            var msg = Read(r);
            if (msg?.Text != null) Find<CrewNote>(msg.Id)?.Open(msg.Text);
        });
        // The log is the host's; a client asks for all of it.
        m.RegisterNamedMessageHandler(MAskLog, (who, r) =>
        {
            if (!IsHost) return;
            Send(MLog, new Msg { Log = LetterLog.All }, who);
        });
        m.RegisterNamedMessageHandler(MLog, (who, r) =>
        {
            if (IsHost || who != NetworkManager.ServerClientId) return;
            var msg = Read(r);
            if (msg != null) LetterLog.Sync(msg.Log);           // what the host says everyone holds
        });
        m.RegisterNamedMessageHandler(MEntry, (who, r) =>
        {
            if (IsHost || who != NetworkManager.ServerClientId) return;
            var msg = Read(r);
            if (msg?.Entry != null) LetterLog.Got(msg.Entry);   // one letter, as it's logged
        });
        m.RegisterNamedMessageHandler(MRaised, (who, r) =>
        {
            if (IsHost || who != NetworkManager.ServerClientId) return;
            var msg = Read(r);
            if (msg?.Look != null) StartOfRound.Instance.StartCoroutine(Raise.Apply(msg.Id, msg.Look, msg.Outside, msg.Keep));
        });
        m.RegisterNamedMessageHandler(MLetters, (who, r) =>
        {
            if (IsHost || who != NetworkManager.ServerClientId) return;
            var msg = Read(r);
            if (msg?.Letters != null) StartOfRound.Instance.StartCoroutine(Words.ShowLetters(msg.Letters, msg.Seconds));
        });
        m.RegisterNamedMessageHandler(MAsk, (who, r) =>
        {
            if (!IsHost) return;
            r.ReadValueSafe(out ulong id);

            // Only answered once the body has a pose; a body that's gone since is skipped.
            var b = Find(id);
            if (b?.Look?.Pose != null) Send(MLook, Message(b), who);
        });
        m.RegisterNamedMessageHandler(MLook, (who, r) =>
        {
            if (IsHost || who != NetworkManager.ServerClientId) return;
            var msg = Read(r);
            var b = msg == null ? null : Find(msg.Id);
            // A body not spawned here yet, or a message without a look, leaves the body as it is.
            if (b == null || msg.Look == null) return;
            b.Show(msg.Look, msg.At);               // where it lies, on every screen
            b.SetScrapValue(msg.Value);
        });
        // The host sets a value and every client follows
        m.RegisterNamedMessageHandler(MValue, (who, r) =>
        {
            if (IsHost || who != NetworkManager.ServerClientId) return;
            var msg = Read(r);
            if (msg != null) StartOfRound.Instance.StartCoroutine(SetValue(msg.Id, msg.Value));
        });
    }

    private static Msg Message(CrewBody b) => new()
    {
        Id = b.NetworkObjectId, Look = b.Look, Value = b.scrapValue,
        // not while someone's holding it, else exactly where it lies
        At = !b.isHeld ? new[] { b.targetFloorPosition.x, b.targetFloorPosition.y, b.targetFloorPosition.z } : null,
    };

    /// <summary>
    /// A message that can't be read - from another mod version, say - is read as nothing at all
    /// rather than as an exception in the middle of reading it.
    /// </summary>
    private static Msg Read(FastBufferReader r)
    {
        try
        {
            // Every message after the asks is a single JSON string of Msg, and fields that weren't
            // set travel as null.
            r.ReadValueSafe(out string json);
            return Newtonsoft.Json.JsonConvert.DeserializeObject<Msg>(json);
        }
        catch (System.Exception e) { Plugin.Log.LogWarning("Couldn't read a message from the host: " + e.Message); return null; }
    }

    private static CrewBody Find(ulong id) => Find<CrewBody>(id);

    /// <summary>Whatever kind of object this network id is on this client, or nothing if it's gone.</summary>
    internal static T Find<T>(ulong id) where T : Component
    {
        if (NM?.SpawnManager == null || !NM.SpawnManager.SpawnedObjects.TryGetValue(id, out var obj)) return null;
        // Unity's null check: a destroyed object can still be listed in SpawnedObjects for a
        // moment.
        if (obj == null) return null;
        return obj.GetComponent<T>();
    }

    public static void Ask(ulong id) => AskFor(MAsk, id);
    public static void AskNote(ulong id) => AskFor(MAskNote, id);
    /// <summary>
    /// The 0 only fills the ulong that AskFor writes; the log handler never reads it.
    /// </summary>
    public static void AskLog() => AskFor(MAskLog, 0);

    private static void AskFor(string name, ulong id)
    {
        if (NM?.CustomMessagingManager == null) return;
        // 16 bytes covers the single 8-byte ulong written here.
        using var w = new FastBufferWriter(16, Unity.Collections.Allocator.Temp);
        w.WriteValueSafe(id);
        NM.CustomMessagingManager.SendNamedMessage(name, NetworkManager.ServerClientId, w);
    }

    /// <summary>The host sends one letter it's just logged to every other client.</summary>
    public static void SendLetter(LetterLog.Entry e) =>
        ToOthers(MEntry, new Msg { Entry = e });

    /// <summary>Letters to every player's screen, the host's included.</summary>
    public static void SendLetters(List<string> letters, float seconds)
    {
        // ToOthers skips the local client, so the host shows its own copy directly.
        ToOthers(MLetters, new Msg { Letters = letters, Seconds = seconds });
        StartOfRound.Instance.StartCoroutine(Words.ShowLetters(letters, seconds));
    }

    /// <summary>A body raised with its look, on every screen, the host's included.</summary>
    public static void SendRaised(ulong id, BodyLook look, bool outside, bool keep)
    {
        ToOthers(MRaised, new Msg { Id = id, Look = look, Outside = outside, Keep = keep });
        StartOfRound.Instance.StartCoroutine(Raise.Apply(id, look, outside, keep));
    }

    /// <summary>A body's look, value and place to every other client.</summary>
    public static void SendLook(CrewBody b) => ToOthers(MLook, Message(b));

    private static void ToOthers(string name, Msg m)
    {
        if (!IsHost) return;
        // Only the host sends this way; on a client this does nothing.
        foreach (var who in NM.ConnectedClientsIds)
            if (who != NM.LocalClientId) Send(name, m, who);
    }

    private static void Send(string name, Msg m, ulong to)
    {
        string json = Newtonsoft.Json.JsonConvert.SerializeObject(m);
        // The buffer starts at the JSON's write size plus slack and may grow to 1 MiB. Fragmented
        // delivery lets a large log go out in pieces, in order.
        using var w = new FastBufferWriter(FastBufferWriter.GetWriteSize(json) + 16,
                                           Unity.Collections.Allocator.Temp, 1 << 20);
        w.WriteValueSafe(json);
        NM.CustomMessagingManager.SendNamedMessage(name, to, w, NetworkDelivery.ReliableFragmentedSequenced);
    }

    /// <summary>A value changes everywhere - the host decides it.</summary>
    public static void SendValue(GrabbableObject g, int value) =>
        ToOthers(MValue, new Msg { Id = g.NetworkObjectId, Value = value });

    private static System.Collections.IEnumerator SetValue(ulong id, int value)
    {
        // The object may not have arrived on this client yet as the message lands. Try for a while.
        float end = Time.time + 10f;
        while (Time.time < end)
        {
            if (NM?.SpawnManager != null && NM.SpawnManager.SpawnedObjects.TryGetValue(id, out var obj) && obj != null)
            {
                var g = obj.GetComponent<GrabbableObject>();
                if (g != null)
                {
                    g.SetScrapValue(value);
                    Uncounted.Mark(g);
                }
                // Stops once the object is found, even when it has no GrabbableObject.
                yield break;
            }
            yield return null;
        }
    }
}
