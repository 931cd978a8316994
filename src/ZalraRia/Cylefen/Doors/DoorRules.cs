/*
 * DoorFacts is a snapshot of what the world reports about one door and the local player. DoorRules
 * combines it with a kind's mechanic and key settings to decide whether automation applies, and
 * TryParseMechanic lets the importer read mechanic names.
 */
using System;

namespace ZalraRia.Cylefen.Doors;

public readonly struct DoorFacts
{
    public DoorFacts(bool masterEnabled, bool isGhost, bool canInteract, long creatorId,
        long localPlayerId, bool hasKeyItem, bool playerHasKey)
    {
        MasterEnabled = masterEnabled;
        IsGhost = isGhost;
        CanInteract = canInteract;
        CreatorId = creatorId;
        LocalPlayerId = localPlayerId;
        HasKeyItem = hasKeyItem;
        PlayerHasKey = playerHasKey;
    }

    public bool MasterEnabled { get; }
    public bool IsGhost { get; }
    public bool CanInteract { get; }
    public long CreatorId { get; }
    public long LocalPlayerId { get; }
    public bool HasKeyItem { get; }
    public bool PlayerHasKey { get; }
}

public static class DoorRules
{
    // A door without a key item is always allowed; otherwise key checking must be on and the
    // player must hold the key.
    public static bool KeyAllows(bool hasKeyItem, bool kindHasCheckForKey, bool checkForKey, bool playerHasKey)
    {
        // When a key item is present, all three conditions must hold: hasKeyItem true, checkForKey
        // false gives false even if the player holds the key.
        return !hasKeyItem || (kindHasCheckForKey && checkForKey && playerHasKey);
    }

    public static bool AutomationEnabled(AutomationMechanic mechanic, bool kindHasCheckForKey,
        bool checkForKey, DoorFacts facts)
    {
        // Any failed precondition disables automation whatever the mechanic, so a ghost or
        // non-interactable door gets false.
        if (!facts.MasterEnabled || facts.IsGhost || !facts.CanInteract
            || !KeyAllows(facts.HasKeyItem, kindHasCheckForKey, checkForKey, facts.PlayerHasKey))
        {
            return false;
        }

        switch (mechanic)
        {
            case AutomationMechanic.OpenAllDoors:
                return true;
            case AutomationMechanic.OnlyOpenSelfmadeDoors:
                // A creator id of 0 counts as no creator, so such doors pass only under
                // OpenAllDoors.
                return facts.CreatorId != 0 && facts.CreatorId == facts.LocalPlayerId;
            case AutomationMechanic.OnlyOpenAllPlayerMadeDoors:
                return facts.CreatorId != 0;
            default: // DoNotOpenAutomatically
                return false;
        }
    }

    // The importer's mechanic mapping.
    public static bool TryParseMechanic(string text, out AutomationMechanic mechanic)
    {
        // The out value is OnlyOpenSelfmadeDoors even when false is returned. Matching is by enum
        // name, trimmed and case-insensitive, so "openalldoors" parses but a number such as "0"
        // does not.
        mechanic = AutomationMechanic.OnlyOpenSelfmadeDoors;
        if (string.IsNullOrWhiteSpace(text))
        {
            return false;
        }

        string wanted = text.Trim();
        foreach (AutomationMechanic value in Enum.GetValues(typeof(AutomationMechanic)))
        {
            if (string.Equals(value.ToString(), wanted, StringComparison.OrdinalIgnoreCase))
            {
                mechanic = value;
                return true;
            }
        }

        return false;
    }
}
