/*
 * Checks how bundle textures replace a material's textures, once per item prefab and once per
 * waking character, and what the report says about each.
 */
using UnityEngine;
using Xunit;

public class RetextureTests
{
    [Fact]
    public void An_item_prefab_gets_the_bundle_textures_once()
    {
        using Host host = new Host();
        Material m = Armours.Material("mat_item", ("_MainTex", "tex_cha_copalArmor"), ("_BumpMap", "tex_cha_other_n"));
        Texture vanilla = m.GetTexture("_MainTex"), lacking = m.GetTexture("_BumpMap");
        GameObject prefab = Armours.Wearing("item", null, m);
        Host.Ask(prefab);
        // The second ask of the same prefab is neither counted nor patched again.
        Host.Ask(prefab);
        Application.Quit();
        Assert.NotSame(vanilla, m.GetTexture("_MainTex"));
        // The normal map's texture, which the test expects the bundle to lack, stays the game's.
        Assert.Same(lacking, m.GetTexture("_BumpMap"));
        Assert.Contains("item visual prefabs checked: 1 |", host.Report);
        Assert.Contains("MATERIALS PATCHED (1):\n  mat_item (Custom/Main Set/Standard): _MainTex=tex_cha_copalArmor\n", host.Report);
    }

    [Fact]
    public void An_asset_that_is_no_texture_is_reported_once()
    {
        using Host host = new Host(Host.Zip("tex_bad.txt"));
        Host.Ask(Armours.Wearing("bad1", null, Armours.Material("mat_bad1", ("_MainTex", "tex_bad"))));
        Host.Ask(Armours.Wearing("bad2", null, Armours.Material("mat_bad2", ("_MainTex", "tex_bad"))));
        Application.Quit();
        Assert.Contains("PROBLEMS (1):\n  bundle asset did not load as Texture2D: tex_bad.txt\n", host.Report);
    }

    [Fact]
    public void A_character_gets_the_bundle_textures_under_its_name()
    {
        using Host host = new Host();
        // AddComponent sends Character's Awake at once, so the character is checked before the
        // later prefab ask.
        Armours.Wearing("Wanderer", null, Armours.Material("mat_worn", ("_MainTex", "tex_cha_copalArmor"))).AddComponent<Character>();
        Host.Ask(Armours.Wearing("after", null, Armours.Material("mat_after", ("_MainTex", "tex_cha_copalArmor"))));
        Assert.Contains("item visual prefabs checked: 1 | characters checked: 1 |", host.Report);
        Assert.Contains("  mat_worn (Custom/Main Set/Standard): _MainTex=tex_cha_copalArmor  [character Wanderer]\n", host.Report);
        Assert.Contains("  mat_after (Custom/Main Set/Standard): _MainTex=tex_cha_copalArmor\n", host.Report);
    }
}
