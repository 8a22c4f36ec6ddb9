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
        Host.Ask(Armours.Wearing("load", null, m));
        Assert.NotSame(vanilla, m.GetTexture("_MainTex"));
    }
}
