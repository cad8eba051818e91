namespace CrewExpendable;

/// <summary>
/// Which mod each of a body's two halves comes from - the bodies and the gear - when the
/// Remnants mod is there: ours, theirs, or either.
/// </summary>
internal class Parts
{
    public readonly bool OurBodies, OurGear, TheirBodies, TheirGear;

    public Parts(bool remnants, From bodies, From gear)
    {
        // Without Remnants both halves are always ours and never theirs.
        OurBodies = !remnants || bodies != From.Remnants;
        OurGear = !remnants || gear != From.Remnants;
        TheirBodies = remnants && bodies != From.CrewExpendable;
        TheirGear = remnants && gear != From.CrewExpendable;
    }

    /// <summary>Their bodies are on, their gear is not, so we place theirs.</summary>
    public bool WePlaceTheirs => TheirBodies && !TheirGear;

    /// <summary>Their bodies and gear are on, ours are only the gear.</summary>
    public bool GearByTheirs => TheirBodies && TheirGear && !OurBodies && OurGear;
    /// <summary>
    /// Places are picked when our bodies are on, or when we have to place Remnants bodies
    /// ourselves.
    /// </summary>
    public bool UsePlaces => OurBodies || WePlaceTheirs;

    /// <summary>
    /// Whether a spot gets theirs: always when ours are off, otherwise half the time.
    /// </summary>
    public bool TheirsHere(double roll) => WePlaceTheirs && (!OurBodies || roll < 0.5);
}
