/// <summary>
/// Deterministic portrait selection for chat bubbles.
///
/// The portrait is chosen from the user id alone, so one player's icon stays
/// stable across their messages. The order of the portrait list therefore
/// matters: append to it, never reorder it.
/// </summary>
public static class AvatarIconLookup
{
    /// <summary>
    /// Returns 0..count-1. The same id and count always give the same index, but changing count
    /// remaps most users.
    /// </summary>
    public static int IndexFor(long userId, int count)
    {
        // Also avoids a modulo by zero when count is 0.
        if (count <= 1)
            return 0;

        // 64-bit mixing finalizer; shifts are done on ulong so they are logical.
        unchecked
        {
            ulong mixed = (ulong)userId + 0x9E3779B97F4A7C15UL;
            mixed = (mixed ^ (mixed >> 30)) * 0xBF58476D1CE4E5B9UL;
            mixed = (mixed ^ (mixed >> 27)) * 0x94D049BB133111EBUL;
            mixed ^= mixed >> 31;
            return (int)(mixed % (ulong)count);
        }
    }
}
