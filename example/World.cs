using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Reflection;
using System.Reflection.Metadata;
using System.Reflection.PortableExecutable;
using System.Runtime.Loader;

namespace Example;

/// <summary>
/// One player's game: the stand-in engine and game, the mods and the example's own Host, loaded into
/// an AssemblyLoadContext of their own, so that each game has its own statics and Harmony patches.
/// Only plain values cross between a World and the Session.
/// </summary>
public class World
{
    static readonly string[] Own = { "Game", "Mods", "CrewExpendable", "Example" };
    // Harmony's state is the process's: one game at a time patches or runs.
    static readonly object Gate = new();
    readonly object host;
    readonly Type type;

    class Context : AssemblyLoadContext
    {
        readonly string dir;
        public Context(string dir) : base(isCollectible: false) { this.dir = dir; }

        // Harmony finds a patch's method again by its module's id, so each World's copy gets an id of its own.
        protected override Assembly Load(AssemblyName name) =>
            Array.IndexOf(Own, name.Name) >= 0 ? LoadFromStream(new MemoryStream(Fresh(File.ReadAllBytes(Path.Combine(dir, name.Name + ".dll"))))) : null;

        static byte[] Fresh(byte[] image)
        {
            using var pe = new PEReader(new MemoryStream(image));
            var md = pe.GetMetadataReader();
            var id = md.GetGuid(md.GetModuleDefinition().Mvid).ToByteArray();
            var fresh = Guid.NewGuid().ToByteArray();
            for (int i = 0; i + 16 <= image.Length; i++)
                if (image.AsSpan(i, 16).SequenceEqual(id)) fresh.CopyTo(image, i);
            return image;
        }
    }

    public World(string dir, string[] mods, int seed, bool selfTest, ulong client = 0)
    {
        var bin = Path.GetDirectoryName(typeof(World).Assembly.Location);
        var context = new Context(bin);
        lock (Gate)
        {
            Resolve(Own.Select(n => context.LoadFromAssemblyName(new AssemblyName(n))).ToList());
            type = context.LoadFromAssemblyName(new AssemblyName("Example")).GetType("Example.Host");
            host = Activator.CreateInstance(type, dir, mods, seed, selfTest, client);
        }
    }

    // Harmony builds a patched method anew from its body, finding what the body names by assembly
    // name, first in a cache of its own: while a World is made and patched, that is its own copies.
    static void Resolve(List<Assembly> mine)
    {
        var helper = typeof(HarmonyLib.Harmony).Assembly.GetType("MonoMod.Utils.ReflectionHelper");
        object Cache(string name) => helper.GetField(name, BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic).GetValue(null);
        ((System.Collections.IDictionary)Cache("ResolveReflectionCache")).Clear();
        ((System.Collections.IDictionary)Cache("AssemblyCache")).Clear();
        var all = (Dictionary<string, WeakReference[]>)Cache("AssembliesCache");
        all.Clear();
        foreach (var a in mine) all[a.GetName().FullName] = new[] { new WeakReference(a) };
    }

    object Call(string name, params object[] args)
    {
        lock (Gate) return type.GetMethod(name).Invoke(host, args);
    }

    public void Do(string command) => Call(nameof(Host.Do), command);
    public void Step(float dt) => Call(nameof(Host.Step), dt);
    public string Output() => (string)Call(nameof(Host.Output));
    public bool Quitting => (bool)Call("get_" + nameof(Host.Quitting));
    public List<(ulong, string, byte[])> Take() => (List<(ulong, string, byte[])>)Call(nameof(Host.Take));
    public void Receive(ulong from, string kind, byte[] bytes) => Call(nameof(Host.Receive), from, kind, bytes);
    public void Connect(ulong client) => Call(nameof(Host.Connect), client);
    public Action Tick { set { lock (Gate) type.GetField(nameof(Host.Tick)).SetValue(host, value); } }
}
