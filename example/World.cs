using System;
using System.IO;
using System.Reflection;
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
    readonly object host;
    readonly Type type;

    class Context : AssemblyLoadContext
    {
        readonly string dir;
        public Context(string dir) : base(isCollectible: false) { this.dir = dir; }
        protected override Assembly Load(AssemblyName name) =>
            Array.IndexOf(Own, name.Name) >= 0 ? LoadFromAssemblyPath(Path.Combine(dir, name.Name + ".dll")) : null;
    }

    public World(string dir, string[] mods, int seed, bool selfTest)
    {
        var bin = Path.GetDirectoryName(typeof(World).Assembly.Location);
        var context = new Context(bin);
        type = context.LoadFromAssemblyName(new AssemblyName("Example")).GetType("Example.Host");
        host = Activator.CreateInstance(type, dir, mods, seed, selfTest);
    }

    object Call(string name, params object[] args) => type.GetMethod(name).Invoke(host, args);

    public void Do(string command) => Call(nameof(Host.Do), command);
    public void Step(float dt) => Call(nameof(Host.Step), dt);
    public string Output() => (string)Call(nameof(Host.Output));
    public bool Quitting => (bool)Call("get_" + nameof(Host.Quitting));
}
