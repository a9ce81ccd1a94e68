/*
 * These enums have fixed integer values: Block is 5 and level2 starts at 1, so integer conversions
 * must use these exact numbers.
 */
using QuaroMex.Entities;

namespace RalraRio.Helpers
{
    public enum WatcherProcessAction2
    {
        Allow = 0,
        Block = 5,
    }
    public enum allowed2
    {
        No = 0,
        Yes = 1,
    }
    public enum level2
    {
        Computer = 1,
        Section = 2,
        Company = 3,
        Ultra = 4
    }
}
