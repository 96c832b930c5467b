/*
 * Checks what each camera draws of the local avatar, and the cursor while the panel is open. The
 * first test hooks beginCameraRendering to record, per camera name, the triangles of enabled
 * avatar renderers, the near clip, and whether every drawn vertex is weighted to a kept bone. It
 * then moves the camera into the head and back. The second adds a component that locks the cursor
 * every frame, like the game does.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;
using Xunit;

namespace PeakSkin.Tests
{
    /// <summary>What each camera sees of the avatar, and the cursor while the panel is open.</summary>
    public class VisibilityTests
    {
        [Fact]
        public void TheLocalCameraInsideTheHeadGetsTheFirstPersonCutAndOtherCamerasTheFullAvatar()
        {
            var g = new Game(("skin/a.glb", Game.Glb));
            VrmAvatar av = Game.AvatarOf(g.Local);
            int full = av.OurRenderers.Sum(r => ((SkinnedMeshRenderer)r).sharedMesh.triangles.Length);
            string[] keep = ModConfig.FirstPersonKeepBones.Split(',');
            var seen = new Dictionary<string, (int tris, float near, bool onKept)>();
            // Each camera's entry is overwritten on every render, so after RunFrames it holds that
            // camera's latest view.
            System.Action<ScriptableRenderContext, Camera> watch = (ctx, cam) =>
            {
                var drawn = av.OurRenderers.Where(r => r.enabled).Cast<SkinnedMeshRenderer>().ToList();
                // The sample weighs each vertex fully to one bone.
                bool onKept = drawn.All(r => r.sharedMesh.triangles.All(v =>
                    keep.Any(k => r.bones[r.sharedMesh.boneWeights[v].boneIndex0].name.Contains(k))));
                seen[cam.name] = (drawn.Sum(r => r.sharedMesh.triangles.Length), cam.nearClipPlane, onKept);
            };
            RenderPipelineManager.beginCameraRendering += watch;
            try
            {
                g.FirstPerson();
                EngineHost.RunFrames(3);
                Assert.True(g.Logged("[hide] local camera inside the avatar"));
                // The main camera draws some but not all triangles, and only those on kept bones.
                Assert.InRange(seen["Main Camera"].tris, 1, full - 1);
                Assert.Equal(ModConfig.FirstPersonNearClip, seen["Main Camera"].near, 3);
                Assert.True(seen["Main Camera"].onKept);
                Assert.Equal(full, seen["Spectator Camera"].tris);

                g.Behind();
                EngineHost.RunFrames(3);
                Assert.True(g.Logged("[show] avatar visible again"));
                Assert.Equal(full, seen["Main Camera"].tris);
                // Once behind the avatar, the near clip is back to 0.3.
                Assert.Equal(0.3f, g.Main.nearClipPlane, 3);
            }
            finally { RenderPipelineManager.beginCameraRendering -= watch; }

            EngineHost.RunFrames(130);
            Assert.Contains(g.Log, l => l.Contains("[mirror] audit:") && l.Contains("'Spectator Camera'"));
            // Every avatar renderer ends on the character layer.
            Assert.All(av.OurRenderers, r => Assert.Equal(GameWorld.CharacterLayer, r.gameObject.layer));
        }

        [Fact]
        public void WhileThePanelIsOpenTheCursorStaysFreeThoughTheGameLocksItEveryFrame()
        {
            var g = new Game();
            new GameObject("GameManager").AddComponent<CursorLock>();
            g.Key(KeyCode.K);
            EngineHost.RunFrames(5);

            Assert.Equal(CursorLockMode.None, Cursor.lockState);
            Assert.True(Cursor.visible);
            // Though CursorLock relocks the cursor each frame, the relock is logged only once.
            Assert.Single(g.Log, l => l.Contains("[free]") && l.Contains("locked again"));

            g.Key(KeyCode.K);
            Assert.Equal(CursorLockMode.Locked, Cursor.lockState);
        }

        sealed class CursorLock : MonoBehaviour
        {
            void Update() { Cursor.lockState = CursorLockMode.Locked; Cursor.visible = false; }
        }
    }
}
