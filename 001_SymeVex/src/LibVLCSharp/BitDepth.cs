/*
 * Enum whose two members hold their own bit counts, 8 and 16.
 */
namespace LibVLCSharp
{
    public enum BitDepth
    {
        Bit8 = 8,
        Bit16 = 16,
    }
}
