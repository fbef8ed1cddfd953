/*
 * Lists four block states: Empty, Used, Full and Lack.
 */
namespace MelviRix.Data.Provider
{
    public enum BlockStatus
    { 
        Empty,
        Used,
        Full,
        Lack
    }
}
