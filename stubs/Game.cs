// Stand-in for the game's own classes (global namespace): Character and the data it carries (refs, customization
// refs, HideTheBody, CharacterData), written from the members the plug-in reads. GameWorld is host-only: it spawns
// a character the way the game does (a rig, a skinned body bound to it, customization parts, a PhotonView) and
// poses its arms as the game's animation would, for the host example and the tests.
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;
using UnityEngine.Rendering;

public class Character : MonoBehaviourPun
{
    public static Character localCharacter;
    public CharacterRefs refs;
    public CharacterData data;

    /// <summary>Where the head bone is now.</summary>
    public Vector3 Head { get { return refs.head.position; } }

    /// <summary>Where the hip bone is now.</summary>
    public Vector3 Center { get { return refs.hip.position; } }
}

public class CharacterRefs
{
    public SkinnedMeshRenderer mainRenderer;
    public CharacterCustomization customization;
    public HideTheBody hideTheBody;
    public Transform hip;
    public Transform head;
    public Transform rigCreator;
    public Transform carryPosRef;
}

public class CharacterCustomization
{
    public CustomizationRefs refs;
}

public class CustomizationRefs
{
    public Renderer mainRenderer, mainRendererShadow, mouthRenderer, accessoryRenderer, shorts, skirt, skirtShadow,
        shortsShadow, sashRenderer, medalRenderer, blindRenderer, chickenRenderer, headShadow, skeletonRenderer;
    public Renderer[] PlayerRenderers, EyeRenderers, playerHats, stoneRenderers, AllRenderers;
    public GameObject thirdEye;
    public MeshFilter hatShadowMeshFilter;
}

public class HideTheBody
{
    public GameObject shadowCaster;
    public GameObject shadowCasterHat;
}

public class CharacterData
{
    public Character carrier;
    public bool isRopeClimbing, isClimbing, isVineClimbing, isReaching, isGrounded;
    public Vector3 ropeClimbWorldNormal, climbNormal;
    public Vector3 lookDirection, lookDirection_Flat;
    public Vector3 worldMovementInput_Lerp;
    public GameObject grabJoint;
    public Item currentItem;
}

public class Item : MonoBehaviour
{
}

/// <summary>Host-only: spawns and poses characters the way the game does.</summary>
public static class GameWorld
{
    /// <summary>The game's layer for characters.</summary>
    public const int CharacterLayer = 9;

    // Box corners are indexed x | y<<1 | z<<2; each face is wound clockwise seen from outside
    // (Unity's front face), so cross(b - a, c - a) points out.
    static readonly int[] BoxTris =
    {
        0, 2, 3, 0, 3, 1,  4, 5, 7, 4, 7, 6,  0, 4, 6, 0, 6, 2,
        1, 3, 7, 1, 7, 5,  0, 1, 5, 0, 5, 4,  2, 6, 7, 2, 7, 3
    };

    /// <summary>
    /// A standing body 1.6 m tall with its feet at `position`, facing +Z (its left is -X), arms
    /// straight out sideways at rest. Everything is on the character layer.
    /// </summary>
    public static Character Spawn(int actorNumber, Vector3 position, bool local)
    {
        var go = new GameObject("Character_" + actorNumber);
        go.transform.position = position;
        go.AddComponent<PhotonView>().OwnerActorNr = actorNumber;
        Transform rig = Node("Scout", go.transform, position);

        // The rig: every bone keeps the identity rotation at rest. Positions are metres from the
        // feet; each bone gets one box of the body mesh, given by two opposite corners.
        var bones = new List<Transform>();
        var boxes = new List<Vector3>();
        Transform hip = Bone("Hip", rig, position, V(0f, 0.95f, 0f), V(-0.16f, 0.85f, -0.1f), V(0.16f, 1.05f, 0.1f), bones, boxes);
        Transform torso = Bone("Torso", hip, position, V(0f, 1.12f, 0f), V(-0.17f, 1.05f, -0.1f), V(0.17f, 1.25f, 0.1f), bones, boxes);
        Transform aim = Bone("AimJoint", torso, position, V(0f, 1.30f, 0f), V(-0.19f, 1.25f, -0.11f), V(0.19f, 1.40f, 0.11f), bones, boxes);
        Transform head = Bone("Head", aim, position, V(0f, 1.42f, 0f), V(-0.1f, 1.40f, -0.1f), V(0.1f, 1.60f, 0.1f), bones, boxes);
        for (int side = -1; side <= 1; side += 2)
        {
            string s = side < 0 ? "_L" : "_R";
            float x = side;
            Transform sh = Bone("S_Shoulder" + s, aim, position, V(0.08f * x, 1.36f, 0f), V(0.08f * x, 1.31f, -0.05f), V(0.18f * x, 1.41f, 0.05f), bones, boxes);
            Transform arm = Bone("Arm" + s, sh, position, V(0.18f * x, 1.36f, 0f), V(0.18f * x, 1.32f, -0.04f), V(0.44f * x, 1.40f, 0.04f), bones, boxes);
            Transform elbow = Bone("Elbow" + s, arm, position, V(0.44f * x, 1.36f, 0f), V(0.44f * x, 1.32f, -0.04f), V(0.68f * x, 1.40f, 0.04f), bones, boxes);
            Bone("Hand" + s, elbow, position, V(0.68f * x, 1.36f, 0f), V(0.68f * x, 1.33f, -0.04f), V(0.78f * x, 1.39f, 0.04f), bones, boxes);
            Transform leg = Bone("Leg" + s, hip, position, V(0.1f * x, 0.90f, 0f), V(0.04f * x, 0.50f, -0.06f), V(0.16f * x, 0.90f, 0.06f), bones, boxes);
            Transform knee = Bone("Knee" + s, leg, position, V(0.1f * x, 0.50f, 0f), V(0.04f * x, 0.08f, -0.06f), V(0.16f * x, 0.50f, 0.06f), bones, boxes);
            Transform foot = Bone("Foot" + s, knee, position, V(0.1f * x, 0.08f, 0f), V(0.04f * x, 0f, -0.06f), V(0.16f * x, 0.08f, 0.12f), bones, boxes);
            Bone("S_Toe_1" + s, foot, position, V(0.1f * x, 0.03f, 0.12f), V(0.04f * x, 0f, 0.12f), V(0.16f * x, 0.05f, 0.2f), bones, boxes);
        }

        // The skinned body sits on its own node, rotated Rx(-90) as exported by the game's tools.
        Transform body = Node("Body", rig, position);
        body.localRotation = Quaternion.Euler(-90f, 0f, 0f);
        Mesh mesh = BodyMesh(body, position, bones, boxes);
        SkinnedMeshRenderer main = body.gameObject.AddComponent<SkinnedMeshRenderer>();
        Skin(main, mesh, bones, hip, Mat("M_Player"), ShadowCastingMode.Off);

        // Customization: a shadow twin of the body, clothes, face parts and hats on the bones.
        // Parts the default outfit does not wear are inactive, as in the game.
        Mesh cube = Cube();
        var cust = new CustomizationRefs();
        cust.mainRenderer = main;
        var mainShadow = Node("BodyShadow", rig, position).gameObject.AddComponent<SkinnedMeshRenderer>();
        mainShadow.transform.localRotation = body.localRotation;
        Skin(mainShadow, mesh, bones, hip, Mat("Shadow"), ShadowCastingMode.ShadowsOnly);
        cust.mainRendererShadow = mainShadow;
        cust.mouthRenderer = Part("Mouth", head, cube, 0f, 0.06f, 0.1f, 0.06f, true);
        cust.accessoryRenderer = Part("Accessory", head, cube, 0f, 0.12f, 0.1f, 0.04f, true);
        cust.shorts = Part("Shorts", hip, cube, 0f, -0.05f, 0f, 0.34f, true);
        cust.skirt = Part("Skirt", hip, cube, 0f, -0.1f, 0f, 0.36f, false);
        cust.skirtShadow = Part("SkirtShadow", hip, cube, 0f, -0.1f, 0f, 0.36f, false);
        cust.skirtShadow.shadowCastingMode = ShadowCastingMode.ShadowsOnly;
        cust.shortsShadow = Part("ShortsShadow", hip, cube, 0f, -0.05f, 0f, 0.34f, true);
        cust.shortsShadow.shadowCastingMode = ShadowCastingMode.ShadowsOnly;
        cust.sashRenderer = Part("Sash", aim, cube, 0f, 0f, 0.11f, 0.05f, false);
        cust.medalRenderer = Part("Medal", aim, cube, 0.08f, 0.04f, 0.11f, 0.04f, false);
        cust.blindRenderer = Part("Blindfold", head, cube, 0f, 0.1f, 0.1f, 0.05f, false);
        cust.chickenRenderer = Part("Chicken", head, cube, 0f, 0.25f, 0f, 0.2f, false);
        cust.headShadow = Part("HeadShadow", head, cube, 0f, 0.09f, 0f, 0.2f, true);
        cust.headShadow.shadowCastingMode = ShadowCastingMode.ShadowsOnly;
        cust.skeletonRenderer = Part("Skeleton", hip, cube, 0f, 0.2f, 0f, 0.3f, false);
        cust.PlayerRenderers = new Renderer[] { main, cust.mouthRenderer, cust.accessoryRenderer };
        cust.EyeRenderers = new Renderer[]
        {
            Part("Eye_L", head, cube, -0.04f, 0.11f, 0.1f, 0.03f, true),
            Part("Eye_R", head, cube, 0.04f, 0.11f, 0.1f, 0.03f, true)
        };
        cust.playerHats = new Renderer[]
        {
            Part("Hat_Beanie", head, cube, 0f, 0.2f, 0f, 0.21f, true),
            Part("Hat_Cap", head, cube, 0f, 0.2f, 0.03f, 0.22f, false)
        };
        cust.stoneRenderers = new Renderer[] { Part("Stone", hip, cube, 0f, 0.3f, 0f, 0.4f, false) };
        cust.thirdEye = Part("ThirdEye", head, cube, 0f, 0.15f, 0.1f, 0.03f, false).gameObject;
        MeshRenderer hatShadow = Part("HatShadow", head, cube, 0f, 0.2f, 0f, 0.21f, true);
        hatShadow.shadowCastingMode = ShadowCastingMode.ShadowsOnly;
        cust.hatShadowMeshFilter = hatShadow.GetComponent<MeshFilter>();
        var all = new List<Renderer> { main, mainShadow };
        all.AddRange(new Renderer[] { cust.mouthRenderer, cust.accessoryRenderer, cust.shorts, cust.skirt,
            cust.skirtShadow, cust.shortsShadow, cust.sashRenderer, cust.medalRenderer, cust.blindRenderer,
            cust.chickenRenderer, cust.headShadow, cust.skeletonRenderer });
        all.AddRange(cust.EyeRenderers);
        all.AddRange(cust.playerHats);
        all.AddRange(cust.stoneRenderers);
        cust.AllRenderers = all.ToArray();

        // HideTheBody's shadow casters: a shadow-only copy of the body and of the hat.
        var hide = new HideTheBody();
        var casterBody = Node("ShadowCaster", rig, position).gameObject.AddComponent<SkinnedMeshRenderer>();
        casterBody.transform.localRotation = body.localRotation;
        Skin(casterBody, mesh, bones, hip, Mat("Shadow"), ShadowCastingMode.ShadowsOnly);
        hide.shadowCaster = casterBody.gameObject;
        MeshRenderer casterHat = Part("ShadowCasterHat", head, cube, 0f, 0.2f, 0f, 0.21f, true);
        casterHat.shadowCastingMode = ShadowCastingMode.ShadowsOnly;
        hide.shadowCasterHat = casterHat.gameObject;

        Character c = go.AddComponent<Character>();
        c.refs = new CharacterRefs
        {
            mainRenderer = main,
            customization = new CharacterCustomization { refs = cust },
            hideTheBody = hide,
            hip = hip,
            head = head,
            rigCreator = rig,
            carryPosRef = Node("CarryPos", torso, position + new Vector3(0f, 1.2f, -0.25f))
        };
        c.data = new CharacterData
        {
            isGrounded = true,
            lookDirection = Vector3.forward,
            lookDirection_Flat = Vector3.forward
        };
        foreach (Transform t in go.GetComponentsInChildren<Transform>(true)) t.gameObject.layer = CharacterLayer;
        if (local) Character.localCharacter = c;
        return c;
    }

    /// <summary>"armsdown": both upper arms hang down (85° about the forward axis); "tpose": the rest pose.</summary>
    public static void Pose(Character c, string pose)
    {
        float a = pose == "armsdown" ? 85f : 0f;
        foreach (Transform t in c.GetComponentsInChildren<Transform>(true))
        {
            // The left arm points along -X, so +a about Z swings it down; the right arm mirrors it.
            if (t.name == "Arm_L") t.localRotation = Quaternion.Euler(0f, 0f, a);
            else if (t.name == "Arm_R") t.localRotation = Quaternion.Euler(0f, 0f, -a);
        }
    }

    static Transform Node(string name, Transform parent, Vector3 worldPos)
    {
        Transform t = new GameObject(name).transform;
        t.SetParent(parent, false);
        t.position = worldPos;
        return t;
    }

    static Vector3 V(float x, float y, float z) { return new Vector3(x, y, z); }

    /// <summary>Adds a bone at feet + pos and records its box (min and max of the two corners).</summary>
    static Transform Bone(string name, Transform parent, Vector3 feet, Vector3 pos, Vector3 a, Vector3 b,
        List<Transform> bones, List<Vector3> boxes)
    {
        Transform t = Node(name, parent, feet + pos);
        bones.Add(t);
        boxes.Add(Vector3.Min(a, b));
        boxes.Add(Vector3.Max(a, b));
        return t;
    }

    /// <summary>
    /// One box per bone, its eight corners weighted 1.0 to that bone, in the body node's local
    /// space; bind poses are Unity's: bone.worldToLocalMatrix * body.localToWorldMatrix.
    /// </summary>
    static Mesh BodyMesh(Transform body, Vector3 feet, List<Transform> bones, List<Vector3> boxes)
    {
        var verts = new List<Vector3>();
        var weights = new List<BoneWeight>();
        var tris = new List<int>();
        for (int b = 0; b < bones.Count; b++)
        {
            Vector3 min = boxes[2 * b], max = boxes[2 * b + 1];
            int first = verts.Count;
            for (int k = 0; k < 8; k++)
            {
                Vector3 w = feet + new Vector3((k & 1) != 0 ? max.x : min.x, (k & 2) != 0 ? max.y : min.y,
                    (k & 4) != 0 ? max.z : min.z);
                verts.Add(body.InverseTransformPoint(w));
                weights.Add(new BoneWeight { boneIndex0 = b, weight0 = 1f });
            }
            for (int i = 0; i < BoxTris.Length; i++) tris.Add(first + BoxTris[i]);
        }
        var bind = new Matrix4x4[bones.Count];
        for (int b = 0; b < bones.Count; b++) bind[b] = bones[b].worldToLocalMatrix * body.localToWorldMatrix;
        var mesh = new Mesh();
        mesh.name = "Body";
        mesh.vertices = verts.ToArray();
        mesh.triangles = tris.ToArray();
        mesh.boneWeights = weights.ToArray();
        mesh.bindposes = bind;
        mesh.RecalculateNormals();
        mesh.RecalculateBounds();
        return mesh;
    }

    static void Skin(SkinnedMeshRenderer r, Mesh mesh, List<Transform> bones, Transform root, Material m,
        ShadowCastingMode shadows)
    {
        r.sharedMesh = mesh;
        r.bones = bones.ToArray();
        r.rootBone = root;
        r.localBounds = mesh.bounds;
        r.sharedMaterial = m;
        r.shadowCastingMode = shadows;
    }

    /// <summary>A cube of side `size` centred at (x, y, z) in the bone's space.</summary>
    static MeshRenderer Part(string name, Transform bone, Mesh cube, float x, float y, float z, float size, bool active)
    {
        var go = new GameObject(name);
        go.transform.SetParent(bone, false);
        go.transform.localPosition = new Vector3(x, y, z);
        go.transform.localScale = new Vector3(size, size, size);
        go.AddComponent<MeshFilter>().sharedMesh = cube;
        MeshRenderer r = go.AddComponent<MeshRenderer>();
        r.sharedMaterial = Mat(name.Contains("Shadow") ? "Shadow" : "M_Player");
        go.SetActive(active);
        return r;
    }

    static Mesh Cube()
    {
        var v = new Vector3[8];
        for (int k = 0; k < 8; k++)
            v[k] = new Vector3((k & 1) != 0 ? 0.5f : -0.5f, (k & 2) != 0 ? 0.5f : -0.5f, (k & 4) != 0 ? 0.5f : -0.5f);
        var mesh = new Mesh();
        mesh.name = "Cube";
        mesh.vertices = v;
        mesh.triangles = BoxTris;
        mesh.RecalculateNormals();
        mesh.RecalculateBounds();
        return mesh;
    }

    /// <summary>A material on the game's URP shader, or none when the host registered no shaders.</summary>
    static Material Mat(string name)
    {
        Shader s = Shader.Find("Universal Render Pipeline/Lit");
        if (s == null) return null;
        var m = new Material(s);
        m.name = name;
        return m;
    }
}
