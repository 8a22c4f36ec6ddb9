// The game's part of the example: the armour it shows, each a GameObject with a skinned renderer on a child.
using System.Collections.Generic;
using System.Linq;
using Unity.Collections;
using UnityEngine;

public static class Armours
{
    /// The Copal armour mesh that copal_crystal.txt lists. Triangle 0 stays; the crystal triangles 1 and 2 share
    /// points 1 and 2 with it, while points 3 and 4 are crystal only. Point 1 has two bones.
    public static Mesh CopalMesh()
    {
        Mesh m = new Mesh { name = "mesh_cha_armorCopal" };
        m.SetVertices(new List<Vector3> { new Vector3(0, 0, 0), new Vector3(1, 0, 0), new Vector3(0, 1, 0), new Vector3(1, 1, 0), new Vector3(0.5f, 2, 0) });
        m.SetNormals(Enumerable.Repeat(new Vector3(0, 0, 1), 5).ToList());
        m.SetTangents(Enumerable.Repeat(new Vector4(1, 0, 0, 1), 5).ToList());
        m.SetUVs(0, new List<Vector2> { new Vector2(1.1f, 0.1f), new Vector2(1.5f, 0.1f), new Vector2(1.1f, 0.5f), new Vector2(1.5f, 0.5f), new Vector2(1.3f, 0.9f) });
        m.SetTriangles(new[] { 0, 1, 2, 1, 3, 2, 2, 3, 4 }, 0, false);
        BoneWeight1[] weights = { Bone(0, 1), Bone(0, 0.5f), Bone(1, 0.5f), Bone(1, 1), Bone(1, 1), Bone(1, 1) };
        m.SetBoneWeights(new NativeArray<byte>(new byte[] { 1, 2, 1, 1, 1 }, Allocator.Temp), new NativeArray<BoneWeight1>(weights, Allocator.Temp));
        m.bindposes = new Matrix4x4[2];
        return m;
    }

    private static BoneWeight1 Bone(int index, float weight) { return new BoneWeight1 { boneIndex = index, weight = weight }; }

    public static Material Material(string name, params (string slot, string texture)[] textures)
    {
        Material m = new Material(Shader.Find("Custom/Main Set/Standard")) { name = name };
        foreach ((string slot, string texture) in textures) { m.SetTexture(slot, new Texture2D { name = texture }); }
        return m;
    }

    /// A Copal armour material with the game's Copal textures and a spec colour.
    public static Material Copal(string name, string mainTexture)
    {
        Material m = Material(name, ("_MainTex", mainTexture), ("_BumpMap", "tex_cha_copalArmor_n"), ("_SpecGlossMap", "tex_cha_copalArmor_s"));
        m.SetColor("_SpecColor", new Color(0.2f, 0.2f, 0.2f, 1f));
        return m;
    }

    public static GameObject Wearing(string name, Mesh mesh, params Material[] materials)
    {
        GameObject go = new GameObject(name);
        GameObject body = new GameObject(name + "_body");
        body.transform.SetParent(go.transform);
        SkinnedMeshRenderer r = body.AddComponent<SkinnedMeshRenderer>();
        r.sharedMesh = mesh;
        r.sharedMaterials = materials;
        return go;
    }
}
