/*
 * Tests for HumanRig and for the loader's fallback rig. Canonical gets name lists from several
 * naming styles and must give one canonical bone name or null per entry. It hands out each
 * canonical name once, and prefers weighted nodes when a predicate says which nodes are weighted.
 * Normalize runs on small RawModels built in place, and the tests check renamed nodes, the Bones
 * map, skin joint lists and inverse bind matrices. One test sends a rigless OBJ through
 * ModelLoader.Load and reads the GLB's JSON back; the last checks the BonePairs table against
 * Canonical.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using PeakSkin;
using UnityEngine;
using Xunit;

namespace PeakSkin.Tests
{
    public class HumanRigTests
    {
        // Names and expected canonical names, comma-separated; "-" is null.
        [Theory]
        [InlineData("mixamorig:Hips,mixamorig:Spine,mixamorig:Spine1,mixamorig:Spine2,mixamorig:LeftArm,mixamorig1:LeftForeArm,mixamorig_LeftUpLeg,mixamorig:LeftLeg,mixamorig:RightToeBase,mixamorig:HeadTop_End",
                    "hips,spine,chest,-,upper_arm.L,lower_arm.L,upper_leg.L,lower_leg.L,toes.R,-")]
        [InlineData("Hips,Spine,Chest,UpperChest,LeftShoulder,RightLowerArm,LeftUpperLeg,RightToes,LeftHandIndex1",
                    "hips,spine,chest,-,shoulder.L,lower_arm.R,upper_leg.L,toes.R,-")]
        [InlineData("hips,upperChest,neck,leftUpperArm,rightHand,leftLowerLeg,rightFoot",
                    "hips,chest,neck,upper_arm.L,hand.R,lower_leg.L,foot.R")]
        [InlineData("J_Bip_C_Hips,J_Bip_C_Chest,J_Bip_C_UpperChest,J_Bip_L_LowerArm,J_Bip_R_ToeBase,J_Sec_L_Bust1",
                    "hips,chest,-,lower_arm.L,toes.R,-")]
        [InlineData("spine,spine.001,spine.003,spine.004,spine.006,forearm.L,thigh.R,shin.L,toe.R,upper_arm.L",
                    "hips,spine,chest,neck,head,lower_arm.L,upper_leg.R,lower_leg.L,toes.R,upper_arm.L")]
        [InlineData("センター,下半身,上半身,上半身2,首,頭,左肩,左腕,右ひじ,左手首,右足,左ひざ,右足首,左つま先,左足ＩＫ",
                    "-,hips,spine,chest,neck,head,shoulder.L,upper_arm.L,lower_arm.R,hand.L,upper_leg.R,lower_leg.L,foot.R,toes.L,-")]
        // A side where none belongs, none where one does, and a Leg with no UpLeg to say it is the shin.
        [InlineData("Hips_L,Hand,Leg_L,Spine", "-,-,-,spine")]
        public void Canonical_ReadsEachNamingFamily(string names, string expected)
        {
            // Canonical returns one entry per input name in input order, so the expected list
            // lines up with the split names; null here means no weight predicate.
            string[] got = HumanRig.Canonical(names.Split(','), null);
            Assert.Equal(expected, string.Join(",", got.Select(c => c ?? "-")));
        }

        [Fact]
        public void Canonical_GivesEachBoneOnce_WeightedFirst()
        {
            var names = new[] { "左足", "左足D", "Head", "head" };
            // With i == 1 marking 左足D as the only weighted node, it takes upper_leg.L from the
            // bare 左足 listed before it; Head and head both read as head and, neither weighted, the
            // first keeps it.
            Assert.Equal(new[] { null, "upper_leg.L", "head", null }, HumanRig.Canonical(names, i => i == 1));
            // Without a predicate order alone decides, so 左足 at index 0 gets upper_leg.L and 左足D
            // gets null.
            Assert.Equal(new[] { "upper_leg.L", null, "head", null }, HumanRig.Canonical(names, null));
        }

        [Fact]
        public void Normalize_RenamesBones_AndMakesWeightlessOnesJoints()
        {
            // Node indices follow AddNode order: center 0, hips 1, leg 2, legD 3, spine 4,
            // shoulder 5, body 6.
            var m = new RawModel();
            int center = m.AddNode("センター", -1);
            int hips = m.AddNode("下半身", center);
            int leg = m.AddNode("左足", hips);
            int legD = m.AddNode("左足D", hips);
            int spine = m.AddNode("上半身", center);
            int shoulder = m.AddNode("左肩", spine);
            int body = m.AddNode("hips", -1);     // a mesh part that reads like the bone
            // The weights reach joint slots 0, 1 and 2 with weight above zero, while slot 3
            // (shoulder) appears only with weight 0; the bare 左足 node is not a joint at all.
            var p = new RPrim
            {
                Pos = new Vector3[3],
                Joints = new[] { hips, legD, spine, shoulder },
                Ibm = new Matrix4x4[4],
                Weights = new[]
                {
                    new BoneWeight { boneIndex0 = 0, weight0 = 1f },
                    new BoneWeight { boneIndex0 = 1, weight0 = 0.5f, boneIndex1 = 2, weight1 = 0.5f },
                    new BoneWeight { boneIndex0 = 1, weight0 = 1f, boneIndex1 = 3, weight1 = 0f },
                },
            };
            var mesh = new RMesh();
            mesh.Prims.Add(p);
            m.Nodes[body].Mesh = m.AddMesh(mesh);
            var log = new List<string>();

            HumanRig.Normalize(m, log.Add);

            // The mesh node named "hips" yields that name to the bone and becomes hips_6, its own
            // index appended; センター and 左足 win no bone and keep their names.
            Assert.Equal(new[] { "センター", "hips", "左足", "upper_leg.L", "spine", "shoulder.L", "hips_6" }, m.Nodes.Select(n => n.Name));
            // Bones maps each canonical name to its node index, for the four nodes that won one
            // and no others.
            Assert.Equal(new Dictionary<string, int> { { "hips", hips }, { "upper_leg.L", legD }, { "spine", spine }, { "shoulder.L", shoulder } }, m.Bones);
            // The shoulder was listed but unweighted: it stays once; the bare 左足 lost to its D twin.
            Assert.Equal(new[] { hips, legD, spine, shoulder }, p.Joints);
            // The count of 7 nodes includes the mesh node.
            Assert.Contains(log, l => l.StartsWith("[rig] 4 humanoid bone(s) among 7 node(s)"));
        }

        [Fact]
        public void Normalize_AppendsUnlistedWeightlessBones_WithTheirIbm()
        {
            var m = new RawModel();
            int hips = m.AddNode("mixamorig:Hips", -1);
            int arm = m.AddNode("mixamorig:LeftArm", hips);
            // Only arm's position is set, so with hips at the origin its world translation is
            // (0.2, 0.5, 0).
            m.Nodes[arm].Pos = new Vector3(0.2f, 0.5f, 0f);
            var p = new RPrim { Pos = new Vector3[1], Joints = new[] { hips }, Ibm = new Matrix4x4[1], Weights = new[] { new BoneWeight { weight0 = 1f } } };
            var mesh = new RMesh();
            mesh.Prims.Add(p);
            m.Nodes[m.AddNode("Body", -1)].Mesh = m.AddMesh(mesh);

            HumanRig.Normalize(m, null);

            // arm carries no weight and was not among the joints, so it is appended after hips.
            Assert.Equal(new[] { hips, arm }, p.Joints);
            Assert.Equal(2, p.Ibm.Length);
            // m13 is the Y translation of the appended inverse bind matrix: undoing a bone at
            // height 0.5 moves by -0.5.
            Assert.Equal(-0.5f, p.Ibm[1].m13, 4);
        }

        [Fact]
        public void ObjWithoutRig_IsWeldedToSyntheticHipsAtPelvisHeight()
        {
            // A fresh temp folder per run, deleted with its contents in finally.
            string dir = Path.Combine(Path.GetTempPath(), "rigtest_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            try
            {
                string path = Path.Combine(dir, "blob.obj");
                // One object named Hips holding one triangle and no bones; its bounds run x -0.2
                // to 0.4, y 0 to 2, z -0.1 to 0.3.
                File.WriteAllText(path, "o Hips\nv -0.2 0 -0.1\nv 0.4 0 -0.1\nv 0.1 2 0.3\nf 1 2 3\n");
                var log = new List<string>();

                LoadedModel lm = ModelLoader.Load(path, log.Add);

                Assert.Contains("[load] welded 1 primitive(s) to 'hips'", log);
                // The JSON chunk's length sits at byte 12, after the 12-byte GLB header, and its
                // text starts at byte 20, after the chunk's length and type.
                int len = BitConverter.ToInt32(lm.Glb, 12);
                using (var doc = JsonDocument.Parse(Encoding.UTF8.GetString(lm.Glb, 20, len)))
                {
                    var nodes = doc.RootElement.GetProperty("nodes").EnumerateArray().ToList();
                    // Only the mesh's own node (moved out of the name's way) and the hips.
                    Assert.Equal(new[] { "Hips_0", "hips" }, nodes.Select(n => n.GetProperty("name").GetString()));
                    float[] t = nodes[1].GetProperty("translation").EnumerateArray().Select(e => e.GetSingle()).ToArray();
                    // The hips sit at the bounds' centre in X and Z (0.1 and 0.1) and at 1.12 in
                    // Y, which is 0.56 of the 2-unit height above the bottom at 0.
                    Assert.Equal(new[] { 0.1f, 1.12f, 0.1f }, t.Select(v => (float)Math.Round(v, 4)));
                    // The skin's first joint is node 1, the added hips, not the mesh node 0.
                    Assert.Equal(1, doc.RootElement.GetProperty("skins")[0].GetProperty("joints")[0].GetInt32());
                }
            }
            finally { Directory.Delete(dir, true); }
        }

        [Fact]
        public void SyntheticBiped_KeepsAHipsBoneTheModelHas()
        {
            var m = new RawModel();
            m.Bones["hips"] = m.AddNode("hips", -1);
            // The model already maps hips to node 0, so SyntheticBiped adds no node and leaves
            // that mapping as it was.
            HumanRig.SyntheticBiped(m, new Bounds(Vector3.zero, Vector3.one));
            Assert.Single(m.Nodes);
            Assert.Equal(0, m.Bones["hips"]);
        }

        [Fact]
        public void BonePairs_AimChildrenComeFirst_AndModelBonesAreUnique()
        {
            // Column 0 of Pairs holds the game's bone names and column 1 the model's canonical
            // names, one row per pair.
            var game = Enumerable.Range(0, BonePairs.Pairs.GetLength(0)).Select(i => BonePairs.Pairs[i, 0]).ToList();
            var ours = Enumerable.Range(0, BonePairs.Pairs.GetLength(0)).Select(i => BonePairs.Pairs[i, 1]).ToList();
            // Torso must precede both legs and Head both S_Shoulder entries.
            Assert.True(game.IndexOf("Torso") < game.IndexOf("Leg_L") && game.IndexOf("Torso") < game.IndexOf("Leg_R"));
            Assert.True(game.IndexOf("Head") < game.IndexOf("S_Shoulder_L") && game.IndexOf("Head") < game.IndexOf("S_Shoulder_R"));
            Assert.Equal(ours.Count, ours.Distinct().Count());
            // Every model bone is one HumanRig produces from its own name.
            Assert.Equal(ours, HumanRig.Canonical(ours, null));
        }
    }
}
