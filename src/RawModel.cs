/*
 * Holds a loaded model in one neutral shape: flat lists of nodes, meshes, materials and textures
 * that point at each other by integer index. Nodes form a tree through Parent and Children, and a
 * node added without a valid parent goes into Roots. WorldMatrix composes local transforms from
 * the root down with Trs, and WorldInverse inverts that with Inv.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace PeakSkin
{
    // Format-independent intermediate model: node hierarchy, meshes, materials and textures.

    internal sealed class RawModel
    {
        public string Format = "?";
        public readonly List<RNode> Nodes = new List<RNode>();
        public readonly List<int> Roots = new List<int>();
        public readonly List<RMesh> Meshes = new List<RMesh>();
        public readonly List<RMat> Mats = new List<RMat>();
        public readonly List<RTex> Texes = new List<RTex>();
        public float SpecYaw;
        public readonly Dictionary<string, int> Bones = new Dictionary<string, int>();

        public int AddNode(string name, int parent)
        {
            var n = new RNode();
            // An unnamed node is named after its index, so the third node added becomes node2.
            n.Name = string.IsNullOrEmpty(name) ? "node" + Nodes.Count : name;
            n.Parent = parent;
            int idx = Nodes.Count;
            Nodes.Add(n);
            // A negative or out-of-range parent makes the node a root instead of a child.
            if (parent >= 0 && parent < Nodes.Count) Nodes[parent].Children.Add(idx);
            else Roots.Add(idx);
            return idx;
        }

        public int AddMesh(RMesh m) { Meshes.Add(m); return Meshes.Count - 1; }
        public int AddMat(RMat m) { Mats.Add(m); return Mats.Count - 1; }
        public int AddTex(RTex t) { Texes.Add(t); return Texes.Count - 1; }
        public Matrix4x4 WorldMatrix(int node)
        {
            var chain = new List<int>();
            int c = node;
            int guard = 0;
            // Collects node, parent, grandparent and so on up to the root; the 4096-step cap ends
            // the walk if parent links loop.
            while (c >= 0 && c < Nodes.Count && guard++ < 4096) { chain.Add(c); c = Nodes[c].Parent; }
            Matrix4x4 w = Matrix4x4.identity;
            // Multiplies from the root down, so for chain [node, parent, root] the result is root
            // * parent * node, taking node-local points into model space.
            for (int i = chain.Count - 1; i >= 0; i--)
            {
                var n = Nodes[chain[i]];
                w = w * Trs(n.Pos, n.Rot, n.Scale);
            }
            return w;
        }

        /// <summary>
        /// Writes translation * rotation * scale directly: each rotation column is multiplied by
        /// its scale component and the position fills the last column. q is expected to be unit
        /// length, as the formula assumes.
        /// </summary>
        internal static Matrix4x4 Trs(Vector3 p, Quaternion q, Vector3 s)
        {
            float x = q.x, y = q.y, z = q.z, w = q.w;
            float xx = x * x * 2, yy = y * y * 2, zz = z * z * 2;
            float xy = x * y * 2, xz = x * z * 2, yz = y * z * 2;
            float wx = w * x * 2, wy = w * y * 2, wz = w * z * 2;
            var m = new Matrix4x4();
            m.m00 = (1 - (yy + zz)) * s.x; m.m01 = (xy - wz) * s.y; m.m02 = (xz + wy) * s.z; m.m03 = p.x;
            m.m10 = (xy + wz) * s.x; m.m11 = (1 - (xx + zz)) * s.y; m.m12 = (yz - wx) * s.z; m.m13 = p.y;
            m.m20 = (xz - wy) * s.x; m.m21 = (yz + wx) * s.y; m.m22 = (1 - (xx + yy)) * s.z; m.m23 = p.z;
            m.m30 = 0; m.m31 = 0; m.m32 = 0; m.m33 = 1;
            return m;
        }

        internal static Matrix4x4 Inv(Matrix4x4 m)
        {
            // Gauss-Jordan elimination on the 4x8 augmented matrix [m | identity]; once the left
            // half is reduced to identity the right half holds the inverse.
            var a = new float[4, 8];
            for (int r = 0; r < 4; r++)
            {
                a[r, 0] = m[r, 0]; a[r, 1] = m[r, 1]; a[r, 2] = m[r, 2]; a[r, 3] = m[r, 3];
                a[r, 4] = r == 0 ? 1 : 0; a[r, 5] = r == 1 ? 1 : 0; a[r, 6] = r == 2 ? 1 : 0; a[r, 7] = r == 3 ? 1 : 0;
            }
            for (int c = 0; c < 4; c++)
            {
                int piv = c;
                // Partial pivoting swaps up the row with the largest magnitude in this column to
                // limit rounding error.
                for (int r = c + 1; r < 4; r++) if (Math.Abs(a[r, c]) > Math.Abs(a[piv, c])) piv = r;
                // A pivot under 1e-12 means m is singular or nearly so, and identity is returned
                // instead of throwing.
                if (Math.Abs(a[piv, c]) < 1e-12f) return Matrix4x4.identity;
                if (piv != c) for (int k = 0; k < 8; k++) { float t = a[c, k]; a[c, k] = a[piv, k]; a[piv, k] = t; }
                float d = a[c, c];
                // Scaling the pivot row makes the pivot 1; the loop below then clears this column
                // from every other row.
                for (int k = 0; k < 8; k++) a[c, k] /= d;
                for (int r = 0; r < 4; r++)
                {
                    if (r == c) continue;
                    float f = a[r, c];
                    if (f == 0) continue;
                    for (int k = 0; k < 8; k++) a[r, k] -= f * a[c, k];
                }
            }
            var inv = new Matrix4x4();
            for (int r = 0; r < 4; r++) for (int c = 0; c < 4; c++) inv[r, c] = a[r, 4 + c];
            return inv;
        }

        public Matrix4x4 WorldInverse(int node)
        {
            return Inv(WorldMatrix(node));
        }
    }

    internal sealed class RNode
    {
        public string Name = "node";
        /// <summary>
        /// Index into RawModel.Nodes, or -1 for a root.
        /// </summary>
        public int Parent = -1;
        public readonly List<int> Children = new List<int>();
        /// <summary>
        /// Pos, Rot and Scale are relative to the parent and are combined by RawModel.Trs.
        /// </summary>
        public Vector3 Pos = Vector3.zero;
        public Quaternion Rot = Quaternion.identity;
        public Vector3 Scale = Vector3.one;
        public int Mesh = -1;                 // index into RawModel.Meshes
    }

    internal sealed class RMesh
    {
        public string Name = "mesh";
        public readonly List<RPrim> Prims = new List<RPrim>();
    }

    internal sealed class RPrim
    {
        public Vector3[] Pos;
        public Vector3[] Nrm;
        public Vector2[] Uv;
        public int[] Tri;
        public int Mat = -1;
        // skin (nullable).
        public BoneWeight[] Weights;
        public int[] Joints;
        public Matrix4x4[] Ibm;
    }

    internal sealed class RMat
    {
        public string Name = "mat";
        public Color Color = Color.white;
        public int Tex = -1;
        public bool DoubleSided;
        public string AlphaMode = "OPAQUE";   // OPAQUE | MASK | BLEND
        public float AlphaCutoff = 0.5f;
        public bool Unlit;
    }

    internal sealed class RTex
    {
        public string Name = "tex";
        public byte[] Data;     // image bytes
        public bool Clamp;
    }
}
