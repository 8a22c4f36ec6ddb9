/*
 * Splits the crystal triangles of Copal armour meshes into a submesh of their own and draws them
 * with a retextured copy of the armour's material. Apply is the entry point. On the first Copal
 * renderer it parses the embedded data file into the island and per-mesh tables. It then builds
 * one new mesh per source mesh: submesh 0 keeps the other triangles, submesh 1 holds the crystal
 * triangles with UV0 and tangents remapped, and every later submesh moves up by one. Built meshes
 * and copied materials are cached by instance id and shared by renderers, failures go to the
 * caller's problem callback, and changes are logged in report.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Unity.Collections;
using UnityEngine;
using UnityEngine.Rendering;

namespace OutwardArmor2kRetex
{
    /// Copal armour: the crystal triangles listed in copal_crystal.txt are moved into a
    /// submesh of their own. Their UVs are remapped onto the crystal texture island, and they
    /// are drawn with a copy of the armour's material.
    /// "island" lines hold a 2x3 UV transform per island; "mesh" lines hold the expected
    /// point count, index hash and per-submesh index counts; "sub" lines hold which
    /// triangles of a submesh move and to which island.
    internal static class Copal
    {
        /// Specular colour of the crystal material, per game material.
        private static readonly Dictionary<string, Color> specColor = new Dictionary<string, Color>(StringComparer.OrdinalIgnoreCase)
        {
            { "mat_cha_armorCopal", new Color(1f, 0.82f, 0.35f, 1f) },
            { "mat_cha_armorCopalMonsoon", new Color(0.45f, 0.95f, 0.5f, 1f) },
        };

        /// Game texture -> the bundle texture that replaces it on the crystal material.
        private static readonly Dictionary<string, string> crystalTex = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "tex_cha_copalArmor", "tex_cha_copalArmor_crystal" },
            { "tex_cha_copalArmor_Monsoon", "tex_cha_copalArmor_Monsoon_crystal" },
            { "tex_cha_copalArmor_n", "tex_cha_copalArmor_crystal_n" },
            { "tex_cha_copalArmor_s", "tex_cha_copalArmor_crystal_s" },
        };


        /// <summary>
        /// Island id -&gt; six floats a,b,c,d,e,f. A UV (du,dv) local to its cell becomes
        /// (a*du+b*dv+c, d*du+e*dv+f).
        /// </summary>
        private static readonly Dictionary<int, float[]> islands = new Dictionary<int, float[]>();

        private class MeshData
        {
            /// <summary>
            /// Compared with the game mesh's vertexCount in Build.
            /// </summary>
            public int nv;
            /// <summary>
            /// Expected Fnv value of the game mesh.
            /// </summary>
            public uint hash;
            /// <summary>
            /// Expected index count of each submesh, in order. SequenceEqual also compares lengths,
            /// so the submesh count must match as well.
            /// </summary>
            public int[] counts;
            /// submesh index -> moving triangles of it: (triangle, island)
            public Dictionary<int, int[][]> moved = new Dictionary<int, int[][]>();
        }

        /// <summary>
        /// Keyed by exact mesh name, case-sensitive, unlike the material and texture tables.
        /// </summary>
        private static readonly Dictionary<string, MeshData> meshes = new Dictionary<string, MeshData>(StringComparer.Ordinal);

        /// <summary>
        /// Set before parsing, so a missing resource or a parse exception is not retried on later
        /// calls.
        /// </summary>
        private static bool loaded;

        /// One crystal mesh per source mesh, shared.
        private static readonly Dictionary<int, Mesh> built = new Dictionary<int, Mesh>();
        /// <summary>
        /// Instance ids of meshes made by Build. A renderer already switched to one is skipped, so
        /// a mesh is never split twice.
        /// </summary>
        private static readonly HashSet<int> ours = new HashSet<int>();

        /// Our own part material per game one, keyed by instance id.
        private static readonly Dictionary<int, Material> crystalMat = new Dictionary<int, Material>();

        /// <summary>
        /// One line per material copied, mesh built and renderer switched.
        /// </summary>
        internal static readonly List<string> report = new List<string>();

        internal static bool IsCopal(Material m)
        {
            // Matching is by the material's exact name against specColor's keys, ignoring case.
            return m != null && specColor.ContainsKey(m.name);
        }

        /// Reads the islands and per-mesh data from the embedded copal_crystal.txt.
        private static void Load(Action<string> problem)
        {
            loaded = true;
            using (Stream s = typeof(Copal).Assembly.GetManifestResourceStream("OutwardArmor2kRetex.copal_crystal.txt"))
            {
                if (s == null)
                {
                    problem("copal_crystal.txt missing from the DLL");
                    return;
                }
                MeshData cur = null;
                // Lines are split on '\n' only. Trim removes a trailing '\r', and blank or unknown
                // lines match no branch and are skipped.
                foreach (string line in new StreamReader(s).ReadToEnd().Split('\n'))
                {
                    string[] t = line.Trim().Split(' ');
                    if (t[0] == "island")
                    {
                        // "island <id> a b c d e f", parsed culture-invariant so the decimal point
                        // is always '.'.
                        islands[int.Parse(t[1])] = t.Skip(2).Take(6).Select(x => float.Parse(x, CultureInfo.InvariantCulture)).ToArray();
                    }
                    else if (t[0] == "mesh")
                    {
                        // "mesh <name> <points> <hash> <c0,c1,...>". The new entry becomes the
                        // target of the "sub" lines that follow it.
                        cur = new MeshData { nv = int.Parse(t[2]), hash = uint.Parse(t[3]), counts = t[4].Split(',').Select(int.Parse).ToArray() };
                        meshes[t[1]] = cur;
                    }
                    else if (t[0] == "sub" && cur != null)
                    {
                        // "sub <submesh> tri:island ...". Each pair becomes a two-element array,
                        // read in Build as mv[0] triangle and mv[1] island. A "sub" line before
                        // any "mesh" line is dropped.
                        cur.moved[int.Parse(t[1])] = t.Skip(2).Select(p => p.Split(':').Select(int.Parse).ToArray()).ToArray();
                    }
                }
            }
        }

        /// FNV-1a over the index buffers of every submesh.
        private static uint Fnv(Mesh m)
        {
            // 32-bit FNV offset basis. Each index feeds its four bytes, low byte first, and the
            // uint multiply wraps around.
            uint h = 2166136261;
            for (int i = 0; i < m.subMeshCount; i++)
            {
                foreach (int v in m.GetIndices(i))
                {
                    for (int k = 0; k < 4; k++)
                    {
                        h = (h ^ ((uint)(v >> (8 * k)) & 255)) * 16777619u;
                    }
                }
            }
            return h;
        }

        internal static void Apply(Renderer r, Func<string, Texture> tex, Action<string> problem)
        {
            SkinnedMeshRenderer smr = r as SkinnedMeshRenderer;
            Material[] mats = r.sharedMaterials;
            // Renderers that are not skinned or have no Copal material return here, before the
            // data file is read.
            if (smr == null || mats.Length == 0 || !mats.Any(IsCopal))
            {
                return;
            }
            if (!loaded)
            {
                Load(problem);
            }
            Mesh m = smr.sharedMesh;
            // A mesh listed in ours is already a crystal mesh, so this renderer was handled
            // earlier.
            if (m == null || ours.Contains(m.GetInstanceID()))
            {
                return;
            }
            if (mats.Length != 1 || !IsCopal(mats[0]))
            {
                problem(r.name + ": Copal renderer with " + mats.Length + " materials (1 measured): left vanilla");
                return;
            }
            // A null result is cached too, so a mesh that fails is built and reported once, not
            // once per renderer that uses it.
            if (!built.TryGetValue(m.GetInstanceID(), out Mesh crystal))
            {
                crystal = Build(m, problem);
                built[m.GetInstanceID()] = crystal;
                if (crystal != null)
                {
                    ours.Add(crystal.GetInstanceID());
                }
            }
            if (crystal == null)
            {
                return;
            }
            Material vanilla = mats[0];
            // Each game material gets one crystal copy, shared by every renderer that uses it.
            if (!crystalMat.TryGetValue(vanilla.GetInstanceID(), out Material crystalMatOf))
            {
                // A copy keeps every property of the game's material, _Color included.
                crystalMatOf = new Material(vanilla);
                crystalMatOf.name = vanilla.name + "_crystal";
                List<string> texApplied = new List<string>();
                foreach (string p in crystalMatOf.GetTexturePropertyNames())
                {
                    Texture t0 = crystalMatOf.GetTexture(p);
                    // Textures are swapped by texture name, whatever property slot holds them.
                    // Slots whose texture is not in crystalTex keep the game texture.
                    if (t0 != null && crystalTex.TryGetValue(t0.name, out string newName))
                    {
                        Texture rep = tex(newName);
                        if (rep == null)
                        {
                            problem(crystalMatOf.name + "." + p + ": " + newName + " not in the bundle");
                        }
                        else
                        {
                            crystalMatOf.SetTexture(p, rep);
                            texApplied.Add(p + "=" + newName);
                        }
                    }
                }
                if (crystalMatOf.HasProperty("_SpecColor"))
                {
                    // This lookup cannot miss, because IsCopal(mats[0]) above already proved
                    // vanilla.name is a key.
                    Color sc = specColor[vanilla.name];
                    crystalMatOf.SetColor("_SpecColor", sc);
                    texApplied.Add(string.Format("_SpecColor={0:0.00},{1:0.00},{2:0.00}", sc.r, sc.g, sc.b));
                }
                crystalMat[vanilla.GetInstanceID()] = crystalMatOf;
                report.Add("material " + crystalMatOf.name + " (copy of " + vanilla.name + "): " + string.Join(", ", texApplied));
            }
            smr.sharedMesh = crystal;
            // Materials follow submesh order: vanilla on submesh 0 (kept triangles) and the
            // crystal copy on submesh 1. Submeshes from 2 on get no material.
            r.sharedMaterials = new Material[] { vanilla, crystalMatOf };
            report.Add("renderer " + r.name + ": " + m.name + " -> " + crystal.name + ", materials " + vanilla.name + " + " + crystalMatOf.name);
        }

        private static Mesh Build(Mesh src, Action<string> problem)
        {
            if (!meshes.TryGetValue(src.name, out MeshData info))
            {
                problem(src.name + ": Copal mesh not in copal_crystal.txt: left vanilla");
                return null;
            }
            if (!src.isReadable)
            {
                problem(src.name + ": not readable: left vanilla");
                return null;
            }
            int[] counts = Enumerable.Range(0, src.subMeshCount).Select(i => (int)src.GetIndexCount(i)).ToArray();
            uint hash = Fnv(src);
            // Point count, per-submesh index counts and index hash must all equal the measured
            // values, or the triangle numbers in the data file would point at other triangles.
            if (src.vertexCount != info.nv || !counts.SequenceEqual(info.counts) || hash != info.hash)
            {
                problem(string.Format(
                    "{0}: game mesh differs from the checked one ({1} points, {2} indices, hash {3}; expected {4}, {5}, {6}): left vanilla",
                    src.name, src.vertexCount, string.Join("+", counts), hash, info.nv, string.Join("+", info.counts), info.hash));
                return null;
            }
            // Build copies no blend-shape deltas for new points, so meshes with blend shapes are
            // refused.
            if (src.blendShapeCount > 0)
            {
                problem(src.name + ": has blend shapes: left vanilla");
                return null;
            }
            if (info.moved.Keys.Any(k => k != 0))
            {
                // Only submesh 0's crystal triangles are moved.
                report.Add(src.name + ": split triangles of undrawn submeshes " + string.Join(",", info.moved.Keys.Where(k => k != 0)) + " ignored (vanilla never draws them)");
            }
            if (!info.moved.TryGetValue(0, out int[][] mov) || mov.Length == 0)
            {
                problem(src.name + ": no crystal triangles in submesh 0");
                return null;
            }

            List<Vector3> pos = new List<Vector3>(); src.GetVertices(pos);
            List<Vector3> nrm = new List<Vector3>(); src.GetNormals(nrm);
            List<Vector4> tan4 = new List<Vector4>(); src.GetTangents(tan4);
            List<Color32> col = new List<Color32>();
            if (src.HasVertexAttribute(VertexAttribute.Color)) { src.GetColors(col); }

            // Per-point bone counts and one flat weight list. A mesh with no skin data gives empty
            // arrays, and later steps then skip weights.
            NativeArray<byte> bpvn = src.GetBonesPerVertex();
            NativeArray<BoneWeight1> bwn = src.GetAllBoneWeights();
            bool skinned = bpvn.Length > 0;
            List<byte> bpv = new List<byte>(bpvn.ToArray());
            List<BoneWeight1> bw = new List<BoneWeight1>(bwn.ToArray());
            int[] offs = new int[bpv.Count];
            // Prefix sums give each point's first weight in bw. For example, bpv [2,1,3] gives
            // offs [0,2,3].
            for (int i = 1; i < bpv.Count; i++) { offs[i] = offs[i - 1] + bpv[i - 1]; }

            // Every UV set, so copied points keep all their channels.
            List<Vector4>[] uvN = new List<Vector4>[8];
            int[] uvDim = new int[8];
            for (int ch = 0; ch < 8; ch++)
            {
                VertexAttribute va = VertexAttribute.TexCoord0 + ch;
                if (src.HasVertexAttribute(va))
                {
                    uvDim[ch] = src.GetVertexAttributeDimension(va);
                    uvN[ch] = new List<Vector4>();
                    src.GetUVs(ch, uvN[ch]);
                }
            }
            // Tangents are required because each remapped point's tangent is recomputed by Turn.
            if (uvN[0] == null || tan4.Count != pos.Count || nrm.Count != pos.Count)
            {
                problem(src.name + ": no UV0 / normals / tangents: left vanilla");
                return null;
            }

            int v0 = pos.Count;
            int[] tri = src.GetIndices(0);

            // Submesh-0 triangle number -> island. A repeated triangle keeps the last island
            // listed.
            Dictionary<int, int> island0 = new Dictionary<int, int>();
            foreach (int[] mv in mov)
            {
                island0[mv[0]] = mv[1];
            }
            // Marks every point used by a triangle that stays where it is, in any submesh. Such a
            // point's UV must not change, so it can only be copied.
            bool[] elsewhere = new bool[v0];
            for (int si = 0; si < src.subMeshCount; si++)
            {
                int[] ix = si == 0 ? tri : src.GetIndices(si);
                for (int t = 0; t < ix.Length / 3; t++)
                {
                    if (si == 0 && island0.ContainsKey(t))
                    {
                        continue;
                    }
                    for (int k = 0; k < 3; k++)
                    {
                        elsewhere[ix[3 * t + k]] = true;
                    }
                }
            }
            // Per crystal point, the set of (island, cell) keys of the crystal triangles that use
            // it.
            Dictionary<int, HashSet<long>> useIslands = new Dictionary<int, HashSet<long>>();
            Dictionary<int, (int isl, int fu, int fv)> tris = new Dictionary<int, (int, int, int)>();
            foreach (KeyValuePair<int, int> kv in island0)
            {
                int t = kv.Key;
                if (3 * t + 2 >= tri.Length || !islands.ContainsKey(kv.Value))
                {
                    problem(string.Format("{0}: crystal triangle {1} / island {2} out of range: left vanilla", src.name, t, kv.Value));
                    return null;
                }
                Vector4 u0 = uvN[0][tri[3 * t]];
                Vector4 u1 = uvN[0][tri[3 * t + 1]];
                Vector4 u2 = uvN[0][tri[3 * t + 2]];
                // Floor of the centroid picks the UV tile. For example, corner u values 1.2, 1.4
                // and 1.3 average 1.3, so fu = 1, and later du = u - 1 places each corner inside
                // that tile.
                int fu = Mathf.FloorToInt((u0.x + u1.x + u2.x) / 3f);
                int fv = Mathf.FloorToInt((u0.y + u1.y + u2.y) / 3f);
                tris[t] = (kv.Value, fu, fv);
                for (int k = 0; k < 3; k++)
                {
                    int v = tri[3 * t + k];
                    if (!useIslands.TryGetValue(v, out HashSet<long> h)) { useIslands[v] = h = new HashSet<long>(); }
                    h.Add(Key(kv.Value, fu, fv));
                }
            }

            // (original point, key) -> index used in the crystal submesh, so triangles sharing a
            // point and key share one vertex.
            Dictionary<(int, long), int> newIdx = new Dictionary<(int, long), int>();
            List<int> crystalTris = new List<int>();
            List<int> keptTris = new List<int>();
            int copied = 0, remapped = 0;
            for (int t = 0; t < tri.Length / 3; t++)
            {
                if (!tris.TryGetValue(t, out (int isl, int fu, int fv) tr))
                {
                    keptTris.Add(tri[3 * t]); keptTris.Add(tri[3 * t + 1]); keptTris.Add(tri[3 * t + 2]);
                    continue;
                }
                long key = Key(tr.isl, tr.fu, tr.fv);
                for (int k = 0; k < 3; k++)
                {
                    int v = tri[3 * t + k];
                    if (!newIdx.TryGetValue((v, key), out int nv))
                    {
                        // A point is rewritten in place only when no kept triangle uses it and all
                        // its crystal triangles share one key. Otherwise it is copied to a new
                        // index at the end, and every attribute list is appended to keep the lists
                        // the same length.
                        bool reusable = !elsewhere[v] && useIslands[v].Count == 1;
                        if (reusable)
                        {
                            nv = v; remapped++;
                        }
                        else
                        {
                            nv = pos.Count; copied++;
                            pos.Add(pos[v]);
                            nrm.Add(nrm[v]);
                            tan4.Add(tan4[v]);
                            // col is either empty (no colours) or as long as pos, so it grows only
                            // when colours exist.
                            if (col.Count == nv) { col.Add(col[v]); }
                            for (int ch = 0; ch < 8; ch++)
                            {
                                if (uvN[ch] != null) { uvN[ch].Add(uvN[ch][v]); }
                            }
                            if (skinned)
                            {
                                bpv.Add(bpv[v]);
                                // v is always an original point below v0, so offs[v] locates its
                                // weights.
                                for (int j = 0; j < bpv[v]; j++) { bw.Add(bw[offs[v] + j]); }
                            }
                        }
                        float[] island = islands[tr.isl];
                        // Reading from v, not nv, is safe for in-place points too. A reusable
                        // point has a single key and no kept triangle, so its original UV is read
                        // only once, just before it is overwritten.
                        Vector4 uv = uvN[0][v];
                        float du = uv.x - tr.fu;
                        float dv = uv.y - tr.fv;
                        uvN[0][nv] = new Vector4(island[0] * du + island[1] * dv + island[2], island[3] * du + island[4] * dv + island[5], uv.z, uv.w);
                        tan4[nv] = Turn(nrm[nv], tan4[v], island);
                        newIdx[(v, key)] = nv;
                    }
                    crystalTris.Add(nv);
                }
            }

            // After copying, the weight table must still cover exactly one entry per point, or
            // SetBoneWeights would be given mismatched data.
            if (skinned && (bpvn.Length != v0 || bpv.Count != pos.Count))
            {
                problem(string.Format("{0}: bone weights for {1} points, mesh has {2} (+{3} copies, weights now {4}): left vanilla", src.name, bpvn.Length, v0, copied, bpv.Count));
                return null;
            }

            Mesh crystal = new Mesh();
            crystal.name = src.name + "_crystal";
            // 16-bit indices only reach 65535, so copies that push past that switch the mesh to
            // 32-bit indices.
            crystal.indexFormat = pos.Count > 65535 ? IndexFormat.UInt32 : src.indexFormat;
            crystal.SetVertices(pos);
            crystal.SetNormals(nrm);
            crystal.SetTangents(tan4);
            if (col.Count == pos.Count) { crystal.SetColors(col); }
            for (int ch = 0; ch < 8; ch++)
            {
                if (uvN[ch] == null)
                {
                    continue;
                }
                // Each UV channel is written back with its original dimension, so 2D and 3D
                // channels are not widened to four components.
                if (uvDim[ch] == 2) { crystal.SetUVs(ch, uvN[ch].Select(x => (Vector2)x).ToList()); }
                else if (uvDim[ch] == 3) { crystal.SetUVs(ch, uvN[ch].Select(x => (Vector3)x).ToList()); }
                else { crystal.SetUVs(ch, uvN[ch]); }
            }
            if (skinned)
            {
                // Temp arrays are enough because SetBoneWeights uses them during the call, and
                // they are disposed right after.
                NativeArray<byte> nb = new NativeArray<byte>(bpv.ToArray(), Allocator.Temp);
                NativeArray<BoneWeight1> nw = new NativeArray<BoneWeight1>(bw.ToArray(), Allocator.Temp);
                crystal.SetBoneWeights(nb, nw);
                nb.Dispose(); nw.Dispose();
            }
            crystal.bindposes = src.bindposes;
            // New layout: 0 kept triangles, 1 crystal triangles, and source submesh i at i+1.
            crystal.subMeshCount = src.subMeshCount + 1;
            crystal.SetTriangles(keptTris, 0, false);
            crystal.SetTriangles(crystalTris, 1, false);
            for (int i = 1; i < src.subMeshCount; i++)
            {
                crystal.SetTriangles(src.GetIndices(i), i + 1, false);
            }
            // Source bounds are kept, since points are only duplicated and never moved.
            crystal.bounds = src.bounds;
            // Passing false keeps the CPU-side data, so the mesh stays readable.
            crystal.UploadMeshData(false);
            report.Add("mesh " + src.name + ": " + (crystalTris.Count / 3) + " crystal triangles of " + (tri.Length / 3) + " (submesh 0), " + remapped + " points re-mapped in place, " + copied + " points copied (" + v0 + " -> " + pos.Count + "); submeshes " + src.subMeshCount + " -> " + crystal.subMeshCount);
            return crystal;
        }

        /// Owner island and the UV cell of the triangle's centroid.
        private static long Key(int isl, int fu, int fv)
        {
            // Island in the bits from 40 up, the two cell coordinates offset by 32768 into 20-bit
            // fields. For example, isl 2, fu 0, fv -1 gives (2<<40) ^ (32768<<20) ^ 32767.
            return ((long)isl << 40) ^ (((long)(fu + 32768)) << 20) ^ (fv + 32768);
        }

        /// Tangent carried through the inverse of the island's UV transform, made
        /// orthogonal to the normal; w keeps the handedness.
        private static Vector4 Turn(Vector3 n, Vector4 t4, float[] A)
        {
            Vector3 o = new Vector3(t4.x, t4.y, t4.z);
            // Handedness sign, so p below is the bitangent direction, the old dP/dv.
            float h = t4.w < 0 ? -1f : 1f;
            Vector3 p = Vector3.Cross(n, o) * h;
            // Determinant of the island's linear part [[a,b],[d,e]]. The offsets c and f do not
            // affect directions.
            float det = A[0] * A[4] - A[1] * A[3];
            // inv([[a,b],[c,d]]) = ([d,-b],[-c,a]) / det
            float ia = A[4] / det, ib = -A[1] / det, jb = -A[3] / det, ja = A[0] / det;
            // The chain rule gives the new dP/du' = o*du/du' + p*dv/du' and dP/dv' likewise from
            // the inverse entries.
            Vector3 eu = o * ia + p * jb, ev = o * ib + p * ja;
            // Gram-Schmidt removes the normal component before normalising.
            Vector3 e = (eu - n * Vector3.Dot(n, eu)).normalized;
            // A mirroring island flips w. For example, a=-1, e=1 gives det -1 and eu = -o, so
            // cross(n,e) = -p, its dot with ev = p is negative, and w = -1.
            float w = Vector3.Dot(Vector3.Cross(n, e), ev) >= 0f ? 1f : -1f;
            return new Vector4(e.x, e.y, e.z, w);
        }
    }
}
