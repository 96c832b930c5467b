// The host example: does the mod loader's and the game's part around the plug-in, then performs the steps given
// on the command line. Everything the plug-in logs goes to standard output.
//   dotnet run --project example -- <game folder> [steps]
// Steps: frames:N  key:K  click:<button text>  slide:<label>=<value>  pose:armsdown|tpose
//        peer:<actor>:<model file in skin>|none|<id>[:<tune>]  camera:head|behind  screen  quit
using System;
using System.Globalization;
using System.IO;
using BepInEx;
using ExitGames.Client.Photon;
using Photon.Pun;
using PeakSkin;
using UnityEngine;

if (args.Length < 1)
{
    Console.Error.WriteLine("usage: example <game folder> [steps]");
    return 2;
}

// The loader's part: its folders come from the game folder.
Paths.SetGameFolder(args[0]);

// The game's part: the URP shaders it ships, its cameras, then the plug-in loads at start-up.
string[] common = { "_BaseMap", "_BaseColor", "_Cull", "_Surface", "_Blend", "_SrcBlend", "_DstBlend", "_ZWrite",
    "_AlphaClip", "_Cutoff", "_MainTex", "_Color" };
Shader.Register("Universal Render Pipeline/Lit", [.. common, "_Metallic", "_Smoothness"]);
Shader.Register("Universal Render Pipeline/Unlit", common);
Shader.Register("Universal Render Pipeline/Simple Lit", [.. common, "_Smoothness"]);

var camGo = new GameObject("Main Camera");
camGo.tag = "MainCamera";
Camera cam = camGo.AddComponent<Camera>();
cam.cullingMask = -1;
Camera spectator = new GameObject("Spectator Camera").AddComponent<Camera>();
spectator.cullingMask = -1;
spectator.depth = 1f;

Chainloader.Load<Plugin>();

PhotonNetwork.JoinRoom(1);
Character local = GameWorld.Spawn(1, Vector3.zero, true);
new GameObject("GameManager").AddComponent<CursorLock>();
spectator.transform.position = new Vector3(3f, 1.8f, 3.5f);
spectator.transform.LookAt(local.Center, Vector3.up);
PlaceCamera("head");

EngineHost.RunFrames(60);
for (int i = 1; i < args.Length; i++)
{
    string step = args[i];
    Console.WriteLine("> " + step);
    int colon = step.IndexOf(':');
    string verb = colon < 0 ? step : step.Substring(0, colon);
    string arg = colon < 0 ? "" : step.Substring(colon + 1);
    switch (verb)
    {
        case "frames":
            EngineHost.RunFrames(int.Parse(arg, CultureInfo.InvariantCulture));
            break;
        case "key":
            EngineHost.PressKey(Enum.Parse<KeyCode>(arg, true));
            EngineHost.RunFrame();
            break;
        case "click":
            RunUntilShown("[button] " + arg, true, () => EngineHost.Click(arg));
            break;
        case "slide":
            int eq = arg.LastIndexOf('=');
            string label = arg.Substring(0, eq);
            float value = float.Parse(arg.Substring(eq + 1), CultureInfo.InvariantCulture);
            RunUntilShown("[label] " + label, false, () => EngineHost.Slide(label, value));
            break;
        case "pose":
            GameWorld.Pose(local, arg);
            break;
        case "peer":
            Peer(arg);
            break;
        case "camera":
            PlaceCamera(arg);
            break;
        case "screen":
            foreach (string line in EngineHost.Screen) Console.WriteLine("  screen| " + line);
            break;
        case "quit":
            return 0;
        default:
            Console.WriteLine("  unknown step");
            break;
    }
}
EngineHost.RunFrames(30);
return 0;

// A click or slide lasts one frame, so it is queued again each frame until one shows its button (exact text) or
// label (starting with the given text), at most five.
void RunUntilShown(string want, bool exact, Action queue)
{
    for (int f = 0; f < 5; f++)
    {
        queue();
        EngineHost.RunFrame();
        foreach (string line in EngineHost.Screen)
            if (exact ? line == want : line.StartsWith(want, StringComparison.Ordinal)) return;
    }
    Console.WriteLine("  (not on screen: " + want + ")");
}

// Another player joins, their character spawns beside ours, and their PeakSkin announces what they wear.
void Peer(string arg)
{
    string[] p = arg.Split(':', 3);
    int actor = int.Parse(p[0], CultureInfo.InvariantCulture);
    var player = PhotonNetwork.AddPlayer(actor);
    GameWorld.Spawn(actor, new Vector3(1.5f * (actor - 1), 0f, 2f), false);
    // A file in the skin folder is announced by its id; anything else (`none`, or an id not held here) as it is.
    string file = Path.Combine(Plugin.SkinDir, p[1]);
    string id = File.Exists(file) ? ModelCatalog.IdOf(file) : p[1];
    var props = new Hashtable();
    props[NetSync.Key] = id;
    if (p.Length > 2) props[NetSync.TuneKey] = p[2];
    player.SetCustomProperties(props);
    EngineHost.RunFrames(60);
}

// First person: at the head, looking where the character looks. Behind: 2.5 m back and above, looking at it.
void PlaceCamera(string where)
{
    Transform t = cam.transform;
    if (where == "behind")
    {
        t.position = local.transform.position - local.transform.forward * 2.5f + Vector3.up * 2f;
        t.LookAt(local.Center, Vector3.up);
    }
    else
    {
        t.position = local.Head + Vector3.up * 0.1f;
        t.LookAt(t.position + local.transform.forward, Vector3.up);
    }
}

// A first-person game keeps the cursor locked every frame while in play.
class CursorLock : MonoBehaviour
{
    void Update()
    {
        Cursor.lockState = CursorLockMode.Locked;
        Cursor.visible = false;
    }
}
