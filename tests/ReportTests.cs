/*
 * Deleting report.txt after one texture is met and then quitting shows that Quit writes it again,
 * with that texture no longer among those never met.
 */
using System.IO;
using UnityEngine;
using Xunit;

public class ReportTests
{
    [Fact]
    public void Quitting_rewrites_the_report_with_the_textures_never_met()
    {
        using Host host = new Host();
        Host.Ask(Armours.Wearing("quit", null, Armours.Material("mat_quit", ("_MainTex", "tex_cha_copalArmor"))));
        File.Delete(Path.Combine(host.Folder, "report.txt"));
        Application.Quit();
        Assert.Contains("NEVER MET YET (7;", host.Report);
        Assert.DoesNotContain("  tex_cha_copalarmor\n", host.Report);
    }
}
