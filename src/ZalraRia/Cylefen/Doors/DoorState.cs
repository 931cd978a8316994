namespace ZalraRia.Cylefen.Doors;

// Inverted doors are open at state 0 and closed at state 1.
public static class DoorState
{
    /// <summary>
    /// Example: with invertedText, state 0 is open and 1 is closed; otherwise any nonzero state is
    /// open.
    /// </summary>
    public static bool IsOpen(int state, bool invertedText)
    {
        return invertedText ? state == 0 : state != 0;
    }

    public static int ClosedState(bool invertedText)
    {
        return invertedText ? 1 : 0;
    }
}
