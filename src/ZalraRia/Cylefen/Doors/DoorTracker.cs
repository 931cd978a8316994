/*
 * DoorTick carries one frame's distance, thresholds, permission and door state. DoorTracker keeps
 * memory across ticks and answers Open, Close or None, so it must be fed successive ticks for the
 * same door. Range uses hysteresis between the normalized open and close distances. A door opened
 * by automation, or found open while the player is in range, is claimed and closed once the player
 * leaves. It is let go without closing if it is already closed, automation was switched off, or in
 * keep-open mode someone else changed its state.
 */
using System;

namespace ZalraRia.Cylefen.Doors;

public readonly struct DoorTick
{
    public DoorTick(double distance, float openDistance, float closeDistance, bool automationEnabled,
        int state, bool invertedText, bool keepOpenWhileOthersNear, bool otherPlayerWithinClose)
    {
        Distance = distance;
        OpenDistance = openDistance;
        CloseDistance = closeDistance;
        AutomationEnabled = automationEnabled;
        State = state;
        InvertedText = invertedText;
        KeepOpenWhileOthersNear = keepOpenWhileOthersNear;
        OtherPlayerWithinClose = otherPlayerWithinClose;
    }

    public double Distance { get; }
    public float OpenDistance { get; }
    public float CloseDistance { get; }
    public bool AutomationEnabled { get; }
    public int State { get; }
    public bool InvertedText { get; }
    public bool KeepOpenWhileOthersNear { get; }
    public bool OtherPlayerWithinClose { get; }
}

// Decides per tick whether a door is opened or closed by automation.
public sealed class DoorTracker
{
    public bool InRange { get; private set; }
    public bool AutoOpened { get; private set; }

    // The state the door was left in while taken; null until observed open.
    public int? ExpectedState { get; private set; }

    // The state differed from ExpectedState; cleared on take and release.
    public bool ForeignChange { get; private set; }

    public static int CloseState(bool invertedText)
    {
        return DoorState.ClosedState(invertedText);
    }

    public DoorAction Step(DoorTick tick)
    {
        (float open, float close) = DoorDistances.Normalize(tick.OpenDistance, tick.CloseDistance);

        if (InRange)
        {
            // With open 3 and close 4.5, a player walking in enters range at 3, stays in at 4, and
            // leaves only past 4.5, so the door does not flicker at a single edge.
            if (tick.Distance > close)
            {
                InRange = false;
            }
        }
        else if (tick.Distance <= open)
        {
            InRange = true;
        }

        bool open_state = DoorState.IsOpen(tick.State, tick.InvertedText);

        if (AutoOpened)
        {
            if (!ExpectedState.HasValue)
            {
                if (open_state)
                {
                    // The opening transition leaves ExpectedState unset; the first open
                    // observation afterwards records it.
                    ExpectedState = tick.State;
                }
            }
            else if (tick.State != ExpectedState.Value)
            {
                ForeignChange = true;
            }
        }

        if (InRange)
        {
            if (tick.AutomationEnabled && !open_state)
            {
                // While an Open is pending, or after someone closes the door while the player is
                // in range, the claim is kept and no second Open is sent until the player leaves
                // range.
                if (AutoOpened)
                {
                    return DoorAction.None;
                }

                Take(null);
                return DoorAction.Open;
            }

            if (!AutoOpened && open_state)
            {
                // A door already open on entry is claimed with its current state as the expected
                // one, so it can be closed when the player leaves.
                Take(tick.State);
            }

            return DoorAction.None;
        }

        if (!AutoOpened)
        {
            return DoorAction.None;
        }

        bool keep = tick.KeepOpenWhileOthersNear;
        if (!tick.AutomationEnabled || !open_state || (keep && ForeignChange))
        {
            // Let go without closing.
            Release();
            return DoorAction.None;
        }

        // Keeps the claim and waits, so the close is tried again on a later tick once no other
        // player is within close distance.
        if (keep && tick.OtherPlayerWithinClose)
        {
            return DoorAction.None;
        }

        Release();
        return DoorAction.Close;
    }

    public void Reset()
    {
        InRange = false;
        Release();
    }

    private void Take(int? expected)
    {
        AutoOpened = true;
        ExpectedState = expected;
        ForeignChange = false;
    }

    private void Release()
    {
        AutoOpened = false;
        ExpectedState = null;
        ForeignChange = false;
    }
}
