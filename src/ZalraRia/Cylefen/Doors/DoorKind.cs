namespace ZalraRia.Cylefen.Doors;

/// <summary>
/// One row of the door kind table. The distances given are the earlier defaults; the defaults in
/// force are half of them.
/// </summary>
public sealed class DoorKind
{
    public DoorKind(string section, string prefab, string token, AutomationMechanic defaultMechanic,
        float previousOpenDistance, float previousCloseDistance, bool hasCheckForKey, string gameName = null)
    {
        Section = section;
        Prefab = prefab;
        DefaultMechanic = defaultMechanic;
        PreviousOpenDistance = previousOpenDistance;
        PreviousCloseDistance = previousCloseDistance;
        HasCheckForKey = hasCheckForKey;
        GameName = gameName;
    }

    public string Section { get; }
    public string Prefab { get; }
    public string GameName { get; }
    public AutomationMechanic DefaultMechanic { get; }
    public float DefaultOpenDistance => PreviousOpenDistance / 2f;
    public float DefaultCloseDistance => PreviousCloseDistance / 2f;
    public float PreviousOpenDistance { get; }
    public float PreviousCloseDistance { get; }
    public bool HasCheckForKey { get; }
    public bool DefaultCheckForKey => HasCheckForKey;
}
