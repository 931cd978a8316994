/*
 * WindowEdge and SkipAction each have four members, with None as the zero default.
 */
namespace ZalraRia.Cylefen.Sleep
{
    public enum WindowEdge
    {
        None,
        Opened,
        ClosedWake,
        ClosedDuringSkip,
    }

    public enum SkipAction
    {
        None,
        Vanilla,
        StartSkip,
        StopSkip,
    }
}
