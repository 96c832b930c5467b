/*
 * Drives the plug-in end to end through the Game harness. Each test builds its own Game from
 * files, and sometimes from config text, then presses keys, clicks panel buttons by label, moves
 * sliders and runs engine frames. The checks read the log, the config file on disk, the Photon
 * custom properties and the avatar attached to each Character. Peer adds a remote Photon player
 * with a spawned Character and optional model and tune properties, so the sync tests can see how
 * announced ids and tunes are worn.
 */
using System.IO;
using System.Linq;
using ExitGames.Client.Photon;
using Photon.Pun;
using UnityEngine;
using Xunit;

namespace PeakSkin.Tests
{
    /// <summary>The plug-in as a player uses it: start-up, the model panel, the editor and model sync.</summary>
    public class PluginTests
    {
        [Fact]
        public void StartMovesALooseModelIntoSkinBuildsItAndDressesTheLocalCharacter()
        {
            // A loose file at the model folder root is moved into the skin folder. The asserts
            // below check both sides of the move, that the config is written with its [1.General]
            // section, and that the game's main renderer is switched off once the avatar is worn.
            var g = new Game(("model.glb", Game.Glb));

            Assert.True(File.Exists(Path.Combine(g.SkinDir, "model.glb")));
            Assert.False(File.Exists(Path.Combine(g.ModelDir, "model.glb")));
            Assert.Contains("[1.General]", File.ReadAllText(g.ConfigFile));
            Assert.True(g.Logged("[panel] 1 model(s) found"));
            Assert.True(g.Logged("[model] built height="));
            Assert.True(g.Logged("ready; waiting for a local Character"));
            // The sample glb logs bones=20/20, while the obj box in the panel test logs
            // bones=1/20.
            Assert.Contains(g.Log, l => l.Contains("[attach]") && l.Contains("bones=20/20"));
            VrmAvatar av = Game.AvatarOf(g.Local);
            Assert.NotNull(av);
            Assert.True(g.Local.refs.mainRenderer.forceRenderingOff);

            // The pose diagnostic is looked for only after 150 frames have run.
            EngineHost.RunFrames(150);
            Assert.True(g.Logged("[pose diag]"));
        }

        [Fact]
        public void StartWithoutAModelSaysWhereToPutOneAndLeavesTheCharacterAlone()
        {
            // With no files, the skin folder is still created and the local Character keeps its
            // own renderer on.
            var g = new Game();

            Assert.True(g.Logged("no model found; drop a"));
            Assert.True(Directory.Exists(g.SkinDir));
            Assert.Null(Game.AvatarOf(g.Local));
            Assert.False(g.Local.refs.mainRenderer.forceRenderingOff);
        }

        [Fact]
        public void PanelListsSwitchesGoesVanillaRescansAndCloses()
        {
            // Files placed straight in skin are listed as a then b, and the first, a.glb, is worn
            // at start.
            var g = new Game(("skin/a.glb", Game.Glb), ("skin/b.obj", Game.Box(1.7f)));
            Assert.EndsWith("a.glb", Plugin.CurrentModelPath);

            // K opens the panel and frees the cursor. The screen dump marks the worn entry with a
            // dot and gives the others two leading spaces, so the clicks below use labels with
            // those spaces.
            g.Key(KeyCode.K);
            Assert.Equal(CursorLockMode.None, Cursor.lockState);
            var screen = EngineHost.Screen;
            Assert.Contains("[button]   切回 PEAK 原版装扮", screen);
            Assert.Contains("[button] 打开模型编辑器", screen);
            Assert.Contains("[button] ● 1. a.glb", screen);
            Assert.Contains("[button]   2. b.obj", screen);
            Assert.Contains("[button] 重新扫描", screen);
            Assert.Contains("[button] 打开目录", screen);

            VrmAvatar before = Game.AvatarOf(g.Local);
            g.Click("  2. b.obj");
            EngineHost.RunFrames(40);
            Assert.EndsWith("b.obj", Plugin.CurrentModelPath);
            // before == null uses Unity's overloaded comparison, which is true once the old avatar
            // component is destroyed, so switching replaces the avatar rather than reusing it.
            Assert.True(before == null);
            Assert.Contains(g.Log, l => l.Contains("[attach]") && l.Contains("bones=1/20"));
            Assert.Contains("b.obj", File.ReadAllText(g.ConfigFile));
            // The switch is announced: the local player's property under NetSync.Key holds the
            // catalogue id of the new path.
            Assert.Equal(ModelCatalog.IdOf(Plugin.CurrentModelPath), PhotonNetwork.LocalPlayer.CustomProperties[NetSync.Key]);

            // The button at the top of the list clears the model, gives the game renderer back,
            // saves Vanilla = true and announces the id none.
            g.Click("  切回 PEAK 原版装扮");
            EngineHost.RunFrames(40);
            Assert.Null(Plugin.CurrentModel);
            Assert.Null(Game.AvatarOf(g.Local));
            Assert.False(g.Local.refs.mainRenderer.forceRenderingOff);
            Assert.Contains("Vanilla = true", File.ReadAllText(g.ConfigFile));
            Assert.Equal("none", PhotonNetwork.LocalPlayer.CustomProperties[NetSync.Key]);

            // The new file is written after start, and the rescan click lists it third.
            g.Write("skin/c.obj", Game.Box(1.2f));
            g.Click("重新扫描");
            Assert.Contains("[button]   3. c.obj", EngineHost.Screen);

            // Closing hides the panel and locks the cursor again.
            g.Click("关闭");
            Assert.False(SkinPanel.Instance.Visible);
            Assert.Equal(CursorLockMode.Locked, Cursor.lockState);
        }

        [Fact]
        public void AModelThatFailsToLoadLeavesTheCurrentOneOn()
        {
            // The broken file is only the first 100 bytes of the sample glb.
            var g = new Game(("skin/a.glb", Game.Glb), ("skin/broken.glb", Game.Glb.Take(100).ToArray()));
            VrmModel worn = Plugin.CurrentModel;

            g.Key(KeyCode.K);
            g.Click("  2. broken.glb");

            // Assert.Same requires the very same model object to still be worn, not a reload of
            // a.glb.
            Assert.Same(worn, Plugin.CurrentModel);
            Assert.NotNull(Game.AvatarOf(g.Local));
            Assert.True(g.Logged("load failed"));
        }

        [Fact]
        public void EditorSlidersChangeTheModelAtOnceAndSaveAndResetWriteTheConfig()
        {
            var g = new Game(("skin/a.glb", Game.Glb));
            // The root's world height scale before editing is the baseline for the ratio checks
            // below.
            Transform root = Game.AvatarOf(g.Local).ModelRoot;
            float scale = root.lossyScale.y;
            g.Key(KeyCode.K);
            g.Click("打开模型编辑器");

            string[] labels = { "大小", "宽 XZ", "高 Y", "旋转X", "旋转Y", "旋转Z", "上下", "前后", "左右" };
            float[] values = { 1.5f, 1.2f, 1.1f, 10f, 20f, 30f, 0.1f, 0.2f, 0.3f };
            // Labels and values pair by index. Encode writes the nine values in this order, with
            // two decimals for scales and offsets and whole degrees for rotations.
            for (int i = 0; i < 9; i++) g.Slide(labels[i], values[i]);
            // Height scales by Scale times ScaleHeight, 1.5 * 1.1 = 1.65, and shows before Save is
            // clicked.
            Assert.Equal(1.5f * 1.1f, root.lossyScale.y / scale, 2);
            Assert.Equal("1.50,1.20,1.10,10,20,30,0.10,0.20,0.30", Tune.FromConfig().Encode());

            g.Click("保存");
            string cfg = File.ReadAllText(g.ConfigFile);
            foreach (string line in new[] { "Scale = 1.5", "ScaleWidth = 1.2", "ScaleHeight = 1.1", "RotX = 10", "RotY = 20",
                "RotZ = 30", "YOffset = 0.1", "OffsetForward = 0.2", "OffsetRight = 0.3" })
                Assert.Contains(line, cfg);

            g.Click("重置");
            Assert.Equal(Tune.Identity.Encode(), Tune.FromConfig().Encode());
            // Carriage returns are stripped so the check holds with either line ending.
            Assert.Contains("Scale = 1\n", File.ReadAllText(g.ConfigFile).Replace("\r", ""));
            EngineHost.RunFrames(2);
            // The model's return to scale 1 is checked only after two frames.
            Assert.Equal(1f, root.lossyScale.y / scale, 2);
        }

        [Fact]
        public void PeersWearWhatTheyAnnounceWhenItIsHeldHere()
        {
            var g = new Game(("skin/a.glb", Game.Glb), ("skin/b.obj", Game.Box(1.7f)));
            // bId comes from b.obj's path in skin, a model held here but not worn locally.
            string bId = ModelCatalog.IdOf(Path.Combine(g.SkinDir, "b.obj"));
            EngineHost.RunFrames(130);   // the id is published every two seconds
            Assert.Equal(ModelCatalog.IdOf(Plugin.CurrentModelPath), PhotonNetwork.LocalPlayer.CustomProperties[NetSync.Key]);
            // Nothing was tuned, so the published tune is the identity encoding.
            Assert.Equal(Tune.Identity.Encode(), PhotonNetwork.LocalPlayer.CustomProperties[NetSync.TuneKey]);

            // The four peers cover a held id with a tune, the explicit none, an id not held here,
            // and nothing announced.
            Character two = Peer(2, bId, "1.30,1.00,1.00,0,0,0,0.00,0.00,0.00");
            Character three = Peer(3, "none", null);
            Character four = Peer(4, "ffff-0123456789abcdef", null);
            Character five = Peer(5, null, null);
            EngineHost.RunFrames(60);

            VrmAvatar av2 = Game.AvatarOf(two);
            Assert.NotNull(av2);
            Assert.Equal(bId, av2.ModelId);
            // The peer's tune string decodes to Scale 1.3 on its avatar.
            Assert.Equal(1.3f, av2.Live.Scale);
            Assert.Null(Game.AvatarOf(three));
            Assert.Null(Game.AvatarOf(four));
            // Over 60 frames, the missing id is logged exactly once.
            Assert.Single(g.Log, l => l.Contains("wears ffff-0123456789abcdef") && l.Contains("not on this machine"));
            // Without ReplaceOtherPlayers, a peer that announced nothing keeps the game look.
            Assert.Null(Game.AvatarOf(five));
        }

        [Fact]
        public void ReplaceOtherPlayersDressesAPeerWhoAnnouncedNothingInTheLocalModel()
        {
            // Config text given before the files turns on ReplaceOtherPlayers, and the silent peer
            // then wears the local model object itself.
            var g = new Game("[1.General]\nReplaceOtherPlayers = true\n", ("skin/a.glb", Game.Glb));
            Character five = Peer(5, null, null);
            EngineHost.RunFrames(60);

            VrmAvatar av = Game.AvatarOf(five);
            Assert.NotNull(av);
            Assert.Same(Plugin.CurrentModel, av.SourceModel);
        }

        [Fact]
        public void StartRewritesTheLegacyFirstPersonDefaultAndDropsTheRemovedMouseKeys()
        {
            // The config holds the legacy FirstPersonKeepBones list and a [4.Mouse] section before
            // start.
            var g = new Game("[3.Render]\nFirstPersonKeepBones = hand,thumb,foot,toe,ankle,wrist,finger\n\n"
                + "[4.Mouse]\nFreeMouseKey = F\nFreeMouseWithPanel = true\n");

            string cfg = File.ReadAllText(g.ConfigFile);
            // The legacy list is swapped for the longer one with lower_arm, lower_leg and toes,
            // both on disk and in ModConfig.
            Assert.Contains("FirstPersonKeepBones = lower_arm,hand,thumb,wrist,finger,lower_leg,foot,toe,toes,ankle", cfg);
            Assert.DoesNotContain("FreeMouse", cfg);
            Assert.Equal("lower_arm,hand,thumb,wrist,finger,lower_leg,foot,toe,toes,ankle", ModConfig.FirstPersonKeepBones);
        }

        [Fact]
        public void TheUpOffsetLiftsTheGroundedAvatar_SetInTheEditorOrAnnouncedByAPeer()
        {
            var g = new Game(("skin/a.glb", Game.Glb));
            Transform root = Game.AvatarOf(g.Local).ModelRoot;
            // y0 is the grounded height before any lift.
            float y0 = root.position.y;
            g.Key(KeyCode.K);
            g.Click("打开模型编辑器");
            g.Slide("上下", 0.3f);
            EngineHost.RunFrames(60);
            // The 上下 slider at 0.3 raises the root by 0.3 in world height, to three places.
            Assert.Equal(y0 + 0.3f, root.position.y, 3);

            string id = ModelCatalog.IdOf(Plugin.CurrentModelPath);
            Character up = Peer(2, id, "1.00,1.00,1.00,0,0,0,0.30,0.00,0.00");
            Character flat = Peer(3, id, "1.00,1.00,1.00,0,0,0,0.00,0.00,0.00");
            EngineHost.RunFrames(60);
            // The two peers differ only in the seventh tune field, the same slot as 上下, so they
            // stand 0.3 apart in height.
            Assert.Equal(0.3f, Game.AvatarOf(up).ModelRoot.position.y - Game.AvatarOf(flat).ModelRoot.position.y, 3);
        }

        [Fact]
        public void WhileTheHipsFallTheSolesStayAtTheLiftAboveTheGameBody()
        {
            var g = new Game(("skin/a.glb", Game.Glb));
            VrmAvatar av = Game.AvatarOf(g.Local);
            for (int i = 0; i < 20; i++)
            {
                // The game's hip is pushed down 0.1 each frame, 2.0 over the 20 frames.
                g.Local.refs.hip.position += Vector3.down * 0.1f;
                EngineHost.RunFrame();
            }
            float low = av.OurRenderers.Min(r => r.bounds.min.y);
            // However far the hips fell, the lowest point of the avatar's meshes must sit 0.045
            // above the lowest point of the game's signal renderer.
            Assert.Equal(av.GameSignal.bounds.min.y + 0.045f, low, 3);
        }

        // The sample glb faces away unless turned by YawOffset = 180, which goes into Align.
        [Fact]
        public void WithTheGameArmsLevelTheHangLeansEachArmToItsOwnSide()
        {
            // YawOffset is given as config text before the model files.
            var g = new Game("[2.Transform]\nYawOffset = 180\n", ("skin/a.glb", Game.Glb));
            EngineHost.RunFrames(60);
            // Exactly two bindings carry ArmsDown, one per arm.
            BoneBinding[] arms = Game.AvatarOf(g.Local).Bindings.Where(b => b.ArmsDown).ToArray();
            Assert.Equal(2, arms.Length);
            foreach (BoneBinding b in arms)
            {
                Vector3 elbow = g.Local.transform.InverseTransformPoint(b.OurChild.position);
                // ArmsDownSide is multiplied with the elbow's local x, so a product above 0.3
                // means the elbow lies at least 0.3 out on that arm's own side.
                Assert.True(elbow.x * b.ArmsDownSide > 0.3f, b.Our.name + " elbow at " + elbow);
            }
        }

        // The right retarget takes the game bone's turn once: turning the character turns each bone with it.
        [Fact]
        public void WithTheRightRetargetTheBonesTurnWithTheCharacter()
        {
            var g = new Game("[3.Render]\nRetarget = right\n", ("skin/a.glb", Game.Glb));
            // Only bindings that are none of NoAim, Aim, head or Local are checked.
            BoneBinding[] right = Game.AvatarOf(g.Local).Bindings.Where(b => !b.NoAim && !b.Aim && !b.IsHead && !b.Local).ToArray();
            Assert.NotEmpty(right);
            // Rotations are stored relative to the character, so after a 90 degree turn each bone
            // must match within one degree.
            Quaternion[] before = right.Select(b => Quaternion.Inverse(g.Local.transform.rotation) * b.Our.rotation).ToArray();
            g.Local.transform.rotation = Quaternion.Euler(0, 90, 0);
            EngineHost.RunFrames(60);
            for (int i = 0; i < right.Length; i++)
                Assert.True(Quaternion.Angle(before[i], Quaternion.Inverse(g.Local.transform.rotation) * right[i].Our.rotation) < 1f, right[i].Our.name);
        }

        /// <summary>
        /// Adds Photon actor number actor and spawns its Character at 1.5 * actor along x, so actor
        /// 2 stands at x = 3. Only non-null properties are set. With both null, SetCustomProperties
        /// is never called, which is the announced-nothing case.
        /// </summary>
        static Character Peer(int actor, string id, string tune)
        {
            var player = PhotonNetwork.AddPlayer(actor);
            Character c = GameWorld.Spawn(actor, new Vector3(1.5f * actor, 0f, 2f), false);
            var props = new Hashtable();
            if (id != null) props[NetSync.Key] = id;
            if (tune != null) props[NetSync.TuneKey] = tune;
            if (props.Count > 0) player.SetCustomProperties(props);
            return c;
        }
    }
}
