/*
 * Holds the fixed catalogue of door kinds with their default mechanic and distances, and resolves
 * a prefab name to its kind. All exposes the array in declaration order, and the importer searches
 * it by Section. The last entry is the catch-all that Other and ForPrefab return for unknown
 * prefabs. Static fields are initialized in textual order, so kinds must stay declared before
 * byPrefab, whose Index reads it.
 */
namespace ZalraRia.Cylefen.Doors;

public static class DoorKinds
{
    public const string OtherKey = "other";

    /// <summary>
    /// Short aliases keep the table rows aligned; Never makes AutomationEnabled return false for
    /// kinds that use it.
    /// </summary>
    private const AutomationMechanic All_ = AutomationMechanic.OpenAllDoors;
    private const AutomationMechanic Never = AutomationMechanic.DoNotOpenAutomatically;

    /// <summary>
    /// Player-built kinds default to opening all doors, world and dungeon kinds default to not
    /// opening, and drawbridges use the larger 6f/8f pair instead of 3f/4.5f. New rows must go
    /// above the fallback entry.
    /// </summary>
    private static readonly DoorKind[] kinds =
    {
        // Buildables
        new("Buildable: Wood Door", "wood_door", "$piece_wooddoor", All_, 3f, 4.5f, false),
        new("Buildable: Wood Gate", "wood_gate", "$piece_woodgate", All_, 3f, 4.5f, false),
        new("Buildable: Wood Fence Gate", "wood_fence_gate", "$piece_woodfencegate", All_, 3f, 4.5f, false, "Roundpole Gate"),
        new("Buildable: Stave Gate", "stave_gate", "$piece_stavegate", All_, 3f, 4.5f, false, "Timberwood Gate"),
        new("Buildable: Wood Shutter", "wood_window", "$piece_woodwindowshutter", All_, 3f, 4.5f, false),
        new("Buildable: Iron Gate", "iron_grate", "$piece_irongate", All_, 3f, 4.5f, false),
        new("Buildable: Darkwood Gate", "darkwood_gate", "$piece_darkwoodgate", All_, 3f, 4.5f, false),
        new("Buildable: Hexagonal Gate", "piece_hexagonal_door", "$piece_hexagonalgate", All_, 3f, 4.5f, false),
        new("Buildable: Ashwood Door", "ashwood_door", "$piece_ashwood_door", All_, 3f, 4.5f, false),
        new("Buildable: Flametal Gate", "flametal_gate", "$piece_flametal_gate", All_, 3f, 4.5f, false),
        new("Buildable: Grausten Door", "piece_grausten_door", "$piece_grausten_door", All_, 3f, 4.5f, false),
        new("Buildable: Grausten Gate", "piece_grausten_gate", "$piece_grausten_gate", All_, 3f, 4.5f, false),
        new("Buildable: Drawbridge", "piece_drawbridge", "$piece_drawbridge_dn", All_, 6f, 8f, false, "Timberwood Drawbridge"),
        new("Buildable: Rustic Drawbridge", "piece_drawbridge_log", "$piece_drawbridge_log", All_, 6f, 8f, false),

        // World
        new("World: Mountain Wood Gate", "MountainKit_wood_gate", "$piece_woodgate", All_, 3f, 4.5f, false, "Wood Gate, placed in mountain locations"),
        new("World: Dvergr Wood Door", "piece_dvergr_wood_door", "$piece_dvergr_door", Never, 3f, 4.5f, false),
        new("World: Mistlands Queen Door", "dungeon_queen_door", "$piece_queendoor", Never, 3f, 4.5f, true),
        new("World: Sunken Crypt Gate", "sunken_crypt_gate", "$piece_irongate", Never, 3f, 4.5f, true),
        new("World: Morkhalla Drawbridge", "Morkhalla_Drawbridge", "$morkhalla_drawbridge", Never, 6f, 8f, false, "Drawbridge, placed in Deep North Morkhalla locations"),

        new("Dungeon: Burial Chamber Door", "dungeon_forestcrypt_door", "$piece_wooddoor", Never, 3f, 4.5f, false),
        new("Dungeon: Sunken Crypt Iron Gate", "dungeon_sunkencrypt_irongate", "$piece_irongate", Never, 3f, 4.5f, false),
        new("Dungeon: Dvergr Town Secret Door", "dvergrtown_secretdoor", "$piece_secretdoor", Never, 3f, 4.5f, false),
        new("Dungeon: Dvergr Town Sliding Door", "dvergrtown_slidingdoor", "$piece_dv_gate", Never, 3f, 4.5f, false),

        // The fallback, always last.
        new("Other: Other and Custom Doors", OtherKey, OtherKey, AutomationMechanic.OnlyOpenAllPlayerMadeDoors, 3f, 4.5f, true),
    };

    /// <summary>
    /// Built from kinds at type initialization. Because Index uses Add, two entries that share a
    /// Prefab make initialization throw.
    /// </summary>
    private static readonly System.Collections.Generic.Dictionary<string, DoorKind> byPrefab = Index();

    // Includes the fallback, which is last.
    public static System.Collections.Generic.IReadOnlyList<DoorKind> All { get; } =
        System.Array.AsReadOnly(kinds);

    /// <summary>
    /// Depends on the fallback staying the last array element; a kind appended after it would
    /// become Other.
    /// </summary>
    public static DoorKind Other { get { return kinds[kinds.Length - 1]; } }

    /// <summary>
    /// A null or unmatched prefab, such as a modded door, resolves to the catch-all instead of
    /// failing. The lookup is case-sensitive.
    /// </summary>
    public static DoorKind ForPrefab(string prefab)
    {
        DoorKind kind;
        return prefab != null && byPrefab.TryGetValue(prefab, out kind) ? kind : Other;
    }

    private static System.Collections.Generic.Dictionary<string, DoorKind> Index()
    {
        var map = new System.Collections.Generic.Dictionary<string, DoorKind>(System.StringComparer.Ordinal);
        foreach (DoorKind kind in kinds)
        {
            map.Add(kind.Prefab, kind);
        }

        return map;
    }
}
