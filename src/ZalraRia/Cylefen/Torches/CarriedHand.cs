/*
 * Three hand values; None, the zero value, is the default.
 */
namespace ZalraRia.Cylefen.Torches
{
    public enum CarriedHand
    {
        None,
        Right,
        Left,
    }
}
