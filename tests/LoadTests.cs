/*
 * Checks what the plugin does when it starts: it indexes the bundle's textures, reports a missing
 * or broken bundle and then hooks nothing, and keeps the first of two assets that share a name.
 */
using System.IO;
using UnityEngine;
using Xunit;

public class LoadTests
{
    [Fact]
    public void Load_indexes_the_bundle_and_hooks_the_game()
    {
        using Host host = new Host();
        Assert.Contains("Textures in bundle: 8 |", host.Report);
        Material m = Armours.Material("mat_load", ("_MainTex", "tex_cha_copalArmor"));
        Texture vanilla = m.GetTexture("_MainTex");
        // No mesh is needed: asking for the prefab is enough for its material's texture to be
        // swapped.
        Host.Ask(Armours.Wearing("load", null, m));
        Assert.NotSame(vanilla, m.GetTexture("_MainTex"));
    }

    [Theory]
    [InlineData(null, "bundle not found: ")]
    [InlineData("not an archive", "bundle failed to load: ")]
    public void A_missing_or_broken_bundle_is_reported_and_hooks_nothing(string content, string problem)
    {
        using Host host = new Host(to => { if (content != null) { File.WriteAllText(to, content); } });
        Assert.Contains("PROBLEMS (1):\n  " + problem + Path.Combine(host.Folder, Host.BundleFile) + "\n", host.Report);
        Assert.Equal(0, Host.Hooks);
    }

    [Fact]
    public void Of_two_assets_of_one_name_the_first_wins_and_the_second_is_reported()
    {
        using Host host = new Host(Host.Zip("a/tex_dup.png", "b/tex_dup.txt"));
        Assert.Contains("  two bundle assets share the name tex_dup (a/tex_dup.png, b/tex_dup.txt)\n", host.Report);
        Material m = Armours.Material("mat_dup", ("_MainTex", "tex_dup"));
        Texture vanilla = m.GetTexture("_MainTex");
        Host.Ask(Armours.Wearing("dup", null, m));
        Assert.NotSame(vanilla, m.GetTexture("_MainTex"));
    }
}
