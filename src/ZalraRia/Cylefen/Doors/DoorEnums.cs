/*
 * Four door-automation policies and three door actions; DoorAction defaults to None, its zero
 * value.
 */
namespace ZalraRia.Cylefen.Doors
{
    public enum AutomationMechanic
    {
        OnlyOpenSelfmadeDoors,
        OnlyOpenAllPlayerMadeDoors,
        OpenAllDoors,
        DoNotOpenAutomatically,
    }

    public enum DoorAction
    {
        None,
        Open,
        Close,
    }
}
