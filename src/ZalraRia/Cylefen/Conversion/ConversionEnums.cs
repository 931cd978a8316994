/*
 * Two three-member enums whose values count up from zero in declaration order.
 */
namespace ZalraRia.Cylefen.Conversion
{
    public enum ImportNoteKind
    {
        Skipped,
        Clamped,
        Fallback,
    }

    public enum ImportSource
    {
        BetterSleepBruh,
        TorchesAreFires,
        DoorOpenerBruh,
    }
}
