/*
 * Drives the plugin through the game hook on Copal armour prefabs and checks what it leaves on the
 * renderer: the crystal triangles are split into a second submesh, the points they share are
 * copied with every attribute, UVs and tangents are moved into an island, and a crystal material
 * is added. Prefabs that don't fit keep one submesh and are named in the report.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

public class CopalTests
{
    /// <summary>
    /// Armours.Wearing puts one SkinnedMeshRenderer on the body child, so the first one found is
    /// the armour's.
    /// </summary>
    private static SkinnedMeshRenderer Body(GameObject armour) { return armour.transform.GetComponentsInChildren<SkinnedMeshRenderer>(true)[0]; }

    /// Asks for a Copal armour prefab wearing this mesh, and gives it back.
    private static GameObject AskForCopalArmour(string name, Mesh mesh)
    {
        GameObject armour = Armours.Wearing(name, mesh, Armours.Copal("mat_cha_armorCopal", "tex_cha_copalArmor"));
        Host.Ask(armour);
        return armour;
    }

    [Fact]
    public void The_crystal_triangles_move_into_a_submesh_of_their_own()
    {
        using Host host = new Host();
        GameObject armour = AskForCopalArmour("copal", Armours.CopalMesh());
        Mesh m = Body(armour).sharedMesh;
        Assert.Equal(2, m.subMeshCount);
        Assert.Equal(new[] { 0, 1, 2 }, m.GetIndices(0));
        // Points 1 and 2 are shared with the kept triangle, so they are copied to 5 and 6; 3 and 4 are mapped in place.
        Assert.Equal(new[] { 5, 3, 6, 6, 3, 4 }, m.GetIndices(1));
        // Points 0 to 2 keep their UVs. Point 4 at (1.3, 0.9) has offsets (0.3, 0.9) and lands at
        // (0.75 - 0.45, 0.25 + 0.15) = (0.3, 0.4); copy 5 of point 1 at (1.5, 0.1) lands at (0.7,
        // 0.5).
        List<Vector4> uv = new List<Vector4>(), tangents = new List<Vector4>();
        m.GetUVs(0, uv);
        m.GetTangents(tangents);
        // Island 0 maps the offsets (du, dv) in tile (1, 0) to (0.75 - 0.5 dv, 0.25 + 0.5 du).
        Assert.Equal(new[] { (1.1, 0.1), (1.5, 0.1), (1.1, 0.5), (0.5, 0.5), (0.3, 0.4), (0.7, 0.5), (0.5, 0.3) },
            uv.Select(u => (Math.Round(u.x, 3), Math.Round(u.y, 3))));
        // The island turns the UVs a quarter turn, so its u grows as the old v shrinks, which is
        // -y in this mesh; copy 5's tangent (1, 0, 0) becomes (0, -1, 0) and its sign w stays 1.
        Assert.Equal((0.0, -1.0, 1.0), (Math.Round(tangents[5].x, 3), Math.Round(tangents[5].y, 3), (double)tangents[5].w));
        // Copies 5 and 6 take the bone counts of points 1 and 2, two and one.
        Assert.Equal(new byte[] { 1, 2, 1, 1, 1, 2, 1 }, m.GetBonesPerVertex().ToArray());
        // The six source weights stay first; point 1's weights on bones 0 and 1, then point 2's on
        // bone 1, are appended for the copies.
        Assert.Equal(new[] { 0, 1, 1 }, m.GetAllBoneWeights().ToArray().Skip(6).Select(w => w.boneIndex));
        // The second material is the added crystal one, with its own normal map and spec colour.
        Material crystal = Body(armour).sharedMaterials[1];
        Assert.Equal("tex_cha_copalArmor_crystal_n", crystal.GetTexture("_BumpMap").name);
        Assert.Equal(0.82f, crystal.GetColor("_SpecColor").g);
    }

    [Fact]
    public void Copied_points_keep_the_colours_of_their_sources()
    {
        using Host host = new Host();
        Mesh coloured = Armours.CopalMesh();
        // Point i gets red value i, so each copy shows which point it came from.
        coloured.SetColors(Enumerable.Range(0, 5).Select(i => new Color32 { r = (byte)i }).ToList());
        GameObject armour = AskForCopalArmour("coloured copal", coloured);
        List<Color32> colours = new List<Color32>();
        Body(armour).sharedMesh.GetColors(colours);
        Assert.Equal(new byte[] { 0, 1, 2, 3, 4, 1, 2 }, colours.Select(c => c.r));
    }

    [Fact]
    public void A_renderer_already_split_is_not_split_again()
    {
        using Host host = new Host();
        GameObject armour = AskForCopalArmour("worn copal", Armours.CopalMesh());
        Mesh split = Body(armour).sharedMesh;
        // Adding Character sends Awake, whose hook meets the same renderer again.
        armour.AddComponent<Character>();
        Application.Quit();
        Assert.Same(split, Body(armour).sharedMesh);
        Assert.DoesNotContain("PROBLEMS", host.Report);
        // The crystal copy already holds the bundle's textures, so it is not listed as patched.
        Assert.Contains("materials patched: 1\n", host.Report);
    }

    [Fact]
    public void A_copal_renderer_that_does_not_fit_is_left_vanilla_and_reported()
    {
        using Host host = new Host();
        Mesh unlisted = Armours.CopalMesh(), differs = Armours.CopalMesh(), locked = Armours.CopalMesh();
        unlisted.name = "mesh_cha_other";
        // Swapping points 1 and 2 in the first triangle keeps 5 points, 9 indices and the listed
        // name, so only the content differs.
        differs.SetTriangles(new[] { 0, 2, 1, 1, 3, 2, 2, 3, 4 }, 0, false);
        locked.UploadMeshData(true);
        Material copal = Armours.Copal("mat_cha_armorCopal", "tex_cha_copalArmor");
        GameObject[] misfits =
        {
            Armours.Wearing("unlisted", unlisted, copal), Armours.Wearing("differs", differs, copal), Armours.Wearing("locked", locked, copal),
            Armours.Wearing("two", Armours.CopalMesh(), copal, Armours.Material("mat_cha_other")),
        };
        foreach (GameObject misfit in misfits) { Host.Ask(misfit); }
        Application.Quit();
        Assert.All(misfits, misfit => Assert.Equal(1, Body(misfit).sharedMesh.subMeshCount));
        Assert.Contains("  mesh_cha_other: Copal mesh not in copal_crystal.txt: left vanilla\n", host.Report);
        Assert.Contains("  mesh_cha_armorCopal: game mesh differs from the checked one (5 points, 9 indices, hash ", host.Report);
        Assert.Contains("  mesh_cha_armorCopal: not readable: left vanilla\n", host.Report);
        Assert.Contains("  two_body: Copal renderer with 2 materials (1 measured): left vanilla\n", host.Report);
    }
}
