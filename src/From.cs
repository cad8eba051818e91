/*
 * Names the source of an item: both, this mod, or Remnants.
 */
namespace CrewExpendable;

internal enum From
{
    Both = 0,
    CrewExpendable = 1,
    Remnants = 2,
}
