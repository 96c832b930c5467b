using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Logging;
using Photon.Pun;
using UnityEngine;

namespace PeakSkin.Tests
{
    /// <summary>
    /// Plays the mod loader's and the game's part, as the host example does: a game folder with the given files under
    /// BepInEx/plugins/PeakSkin/&lt;path&gt;, the game's shaders and cameras, the plug-in loaded, a room joined as actor
    /// 1 and the local character spawned.
    /// </summary>
    internal sealed class Game
    {
        public static readonly byte[] Glb = File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "data", "humanoid_unity.glb"));
        public readonly string Folder, ModelDir, SkinDir, ConfigFile;
        public Camera Main, Spectator;
        public Character Local;
        int _logFrom;

        public Game(params (string path, byte[] data)[] files) : this(null, files) { }

        public Game(string config, params (string path, byte[] data)[] files)
        {
            EngineHost.Reset();
            PhotonNetwork.LeaveRoom();
            Plugin.CurrentModel = null;
            Plugin.CurrentModelPath = "";
            Folder = Path.Combine(Path.GetTempPath(), "peakskin-" + Guid.NewGuid().ToString("N"));
            Paths.SetGameFolder(Folder);
            ModelDir = Path.Combine(Paths.PluginPath, "PeakSkin");
            SkinDir = Path.Combine(ModelDir, "skin");
            ConfigFile = Path.Combine(Paths.ConfigPath, "peak.skin.cfg");
            foreach (var f in files) Write(f.path, f.data);
            if (config != null) { Directory.CreateDirectory(Paths.ConfigPath); File.WriteAllText(ConfigFile, config); }
            Shader.Register("Universal Render Pipeline/Lit", "_BaseMap", "_BaseColor", "_Cull", "_Surface", "_Blend",
                "_SrcBlend", "_DstBlend", "_ZWrite", "_AlphaClip", "_Cutoff", "_Metallic", "_Smoothness");
            var camGo = new GameObject("Main Camera") { tag = "MainCamera" };
            Main = camGo.AddComponent<Camera>();
            Spectator = new GameObject("Spectator Camera").AddComponent<Camera>();
            Spectator.depth = 1f;
            _logFrom = ManualLogSource.Lines.Count;
            Chainloader.Load<Plugin>();
            PhotonNetwork.JoinRoom(1);
            Local = GameWorld.Spawn(1, Vector3.zero, true);
            Spectator.transform.position = new Vector3(3f, 1.8f, 3.5f);
            Spectator.transform.LookAt(Local.Center, Vector3.up);
            Behind();
            EngineHost.RunFrames(60);
        }

        public void Write(string path, byte[] data)
        {
            string full = Path.Combine(ModelDir, path);
            Directory.CreateDirectory(Path.GetDirectoryName(full));
            File.WriteAllBytes(full, data);
        }

        /// <summary>What the plug-in logged since the game started.</summary>
        public List<string> Log { get { return ManualLogSource.Lines.Skip(_logFrom).ToList(); } }

        public bool Logged(string part) { return Log.Any(l => l.Contains(part)); }

        public void Behind()
        {
            Main.transform.position = Local.transform.position - Local.transform.forward * 2.5f + Vector3.up * 2f;
            Main.transform.LookAt(Local.Center, Vector3.up);
        }

        public void FirstPerson()
        {
            Main.transform.position = Local.Head + Vector3.up * 0.1f;
            Main.transform.LookAt(Main.transform.position + Local.transform.forward, Vector3.up);
        }

        /// <summary>Clicks the button with this text, in the first of five frames that draws it, then runs a frame.</summary>
        public void Click(string text)
        {
            for (int i = 0; i < 5; i++)
            {
                EngineHost.Click(text);
                EngineHost.RunFrame();
                if (EngineHost.Screen.Contains("[button] " + text)) break;
            }
            EngineHost.RunFrame();
        }

        public void Slide(string label, float value)
        {
            EngineHost.Slide(label, value);
            EngineHost.RunFrames(2);
        }

        public void Key(KeyCode k) { EngineHost.PressKey(k); EngineHost.RunFrame(); }

        /// <summary>The plug-in's avatar on a character, or null while it wears its own look.</summary>
        public static VrmAvatar AvatarOf(Character c)
        {
            return UnityEngine.Object.FindObjectsOfType<VrmAvatar>().FirstOrDefault(a => ReferenceEquals(a.Character, c));
        }

        /// <summary>A small OBJ box, a model with no rig.</summary>
        public static byte[] Box(float height)
        {
            string s = "";
            for (int i = 0; i < 8; i++)
                s += FormattableString.Invariant($"v {((i & 1) == 0 ? -0.2f : 0.2f)} {((i & 2) == 0 ? 0f : height)} {((i & 4) == 0 ? -0.1f : 0.1f)}\n");
            s += "f 1 3 4 2\nf 5 6 8 7\nf 1 2 6 5\nf 3 7 8 4\nf 1 5 7 3\nf 2 4 8 6\n";
            return System.Text.Encoding.ASCII.GetBytes(s);
        }
    }
}
