// The mod loader's part for Cylefen outside the game: config folder, Crucible and its UI first, then the plug-in
// (constructed with Info, Config and Logger, then Awake), host frames on the stand-in clock (Start, then
// Update) over a tiny hosted world at night, and OnDestroy at the end. Prints what the plug-in did, with its
// notices and HUD caption.
using System;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using TMPro;
using UnityEngine;
using ZalraRia.Cylefen.Config;
using ZalraRia.Cylefen.Runtime;
using ZalraRia.Cyribex.Crucible;
using ZalraRia.Cyribex.Crucible.UI;
using CruciblePlugin = ZalraRia.Cyribex.Crucible.Plugin;
using Plugin = ZalraRia.Cylefen.Runtime.Plugin;
using Object = UnityEngine.Object;

// Takes the path after --config when one follows it. A trailing --config with nothing after it
// falls back to a per-process folder in the temp directory.
int at = Array.IndexOf(args, "--config");
Paths.ConfigPath = at >= 0 && at + 1 < args.Length ? args[at + 1]
    : Path.Combine(Path.GetTempPath(), "cylefen-host-" + Environment.ProcessId);
// Created before any plug-in loads, so plug-ins loading next find the folder in place.
Directory.CreateDirectory(Paths.ConfigPath);
System.Console.WriteLine("config folder: " + Paths.ConfigPath);

Chainloader.Load<CruciblePlugin>();
Chainloader.Load<CrucibleUiPlugin>();
// The Cylefen plug-in is kept so its GameObject can be destroyed at the end, which runs OnDestroy.
var cylefen = Chainloader.Load<Plugin>();
Time.Advance(0.1f); // the first frame runs Start: modules and patches
// Counts patched methods from every owner, Crucible's included; the count at the end keeps only
// Cylefen's.
System.Console.WriteLine($"started: ready={Plugin.Ready}, patched methods={Harmony.GetAllPatchedMethods().Count()}");

// A world the player hosts: loaded after the menu, as in the game. A day is 1200 s; 1150 s is late night.
new ZDOMan();
new ZRoutedRpc();
ZNet.m_world = new World { m_uid = 7, m_name = "Example" };
// Marks this process as the ready, authoritative host of world 7, matching the m_uid set above.
CruciblePlugin.Session = new SessionSnapshot
{
    Role = SessionRole.Host, SessionId = "example", WorldId = 7, Generation = 1, AuthorityReady = true, IsAuthority = true,
};
// Components are added while the object is inactive, so Unity defers their Awake to
// SetActive(true), when ZNetView, any Piece and T are all attached.
T Spawn<T>(string name, float x, float z) where T : Component
{
    var go = new GameObject(name);
    go.SetActive(false);
    go.transform.position = new Vector3(x, 0f, z);
    go.AddComponent<ZNetView>();
    // By this test wood_door and piece_groundtorch_wood get a Piece, while bed and the
    // underscore-named singletons do not.
    if (name.StartsWith("piece_") || name.EndsWith("_door")) go.AddComponent<Piece>();
    var part = go.AddComponent<T>();
    go.SetActive(true);
    return part;
}
var znet = Spawn<ZNet>("_ZNet", 0, 0);
znet.SetNetTime(1150);
var env = Spawn<EnvMan>("_EnvMan", 0, 0);
Spawn<Game>("_Game", 0, 0);
var hud = Spawn<Hud>("_Hud", 0, 0);
Spawn<MessageHud>("_MessageHud", 0, 0);
// Rebinds the door toggle to K before the player spawns; frame 60 presses K.
Plugin.Settings.Entry(CylefenSettings.Doors.ToggleKey).BoxedValue = new KeyboardShortcut(KeyCode.K);
var player = Spawn<Player>("Player", 0, -10);
player.SetPlayerID(1);
Player.m_localPlayer = player;
// The friend is only a player ZDO linked to peer 2 through m_characterID, and frame 200 sets its
// in-bed flag directly.
var friend = ZDOMan.instance.CreateNewZDO(Vector3.zero, "Player".GetStableHashCode());
znet.m_peers.Add(new ZNetPeer { m_uid = 2, m_characterID = friend.m_uid });
var bed = Spawn<Bed>("bed", 5, 0);
var door = Spawn<Door>("wood_door", 0, 0);
var fire = Spawn<Fireplace>("piece_groundtorch_wood", -3, 0);

string last = "";
// 350 frames of 0.1 s add 35 s after the first 0.1 s frame; the scripted events fall at t = 2, 5,
// 6, 8 and 20 s.
for (int frame = 1; frame <= 350; frame++)
{
    float t = frame * 0.1f;
    if (frame == 20) Say("the player walks up to the door", () => player.transform.position = new Vector3(0, 0, -1));
    if (frame == 50) Say("the player walks on past the door", () => player.transform.position = new Vector3(4, 0, 6));
    if (frame == 60) Say("the player turns auto doors off with the toggle key", () => Input.Press(KeyCode.K));
    // Released on the next frame, so K is down for a single frame.
    if (frame == 61) Input.Release(KeyCode.K);
    if (frame == 80) Say("the player lies down in bed; the friend stays up", () =>
        player.AttachStart(bed.m_spawnPoint, bed.gameObject, true, true, false, "attach_bed", Vector3.zero, null));
    if (frame == 200) Say("the friend lies down too", () => friend.Set(ZDOVars.s_inBed, true));
    Time.Advance(0.1f);
    var r = SleepCapability.Reading;
    var state = $"sleep window {(r.WindowOpen ? "open" : "shut")}, {r.Sleeping}/{r.Players} in bed, extra rate {r.ExtraRate:0.#}"
        + $"{(r.SkipRunning ? ", skipping to morning" : "")} | door {(door.m_nview.GetZDO().GetInt(ZDOVars.s_state) == 0 ? "closed" : "open")}"
        + $" | torch {(fire.IsBurning() ? "lit" : "out")}, fuel {fire.m_nview.GetZDO().GetFloat(ZDOVars.s_fuel):0.##}"
        + (hud.GetComponentsInChildren<TMP_Text>().FirstOrDefault(c => c.name == "Cylefen_SleepCaption") is { } caption ? $" | HUD \"{caption.text}\"" : "");
    // Prints on every 50th frame (every 5 s) or on any change. SkipProgress is spliced in only
    // when printing, so its rise alone never forces a line.
    if (frame % 50 == 0 || state != last)
        System.Console.WriteLine($"t={t,4:0.0}s net {znet.GetTimeSeconds(),6:0.0}s day {env.GetDay(znet.GetTimeSeconds())} "
            + $"fraction {env.GetDayFraction():0.000} | {state.Replace("to morning", $"to morning {r.SkipProgress:P0}")}");
    last = state;
}
znet.SaveWorld(false);
// The search includes subfolders, and each file's whole text is printed as seconds.
foreach (var file in Directory.GetFiles(Paths.ConfigPath, "*.boost", SearchOption.AllDirectories))
    System.Console.WriteLine($"saved with the world: {Path.GetFileName(file)} = {File.ReadAllText(file)} s of boosted time");
System.Console.WriteLine($"sent to all: {string.Join(", ", ZRoutedRpc.instance.m_sent.Select(s => s.method))}");

Object.Destroy(cylefen.gameObject); // OnDestroy
// Counts only methods whose patch info lists Cylefen's Guid among the owners, so patches from
// other plug-ins don't show.
System.Console.WriteLine($"destroyed: ready={Plugin.Ready}, patched methods={Harmony.GetAllPatchedMethods().Count(m => Harmony.GetPatchInfo(m).Owners.Contains(Plugin.Guid))}");

// Prints the narration before running the action, so it comes before any output the action causes.
static void Say(string what, Action act) { System.Console.WriteLine("-- " + what); act(); }
