// The host's part: as BepInEx, put the plugin on a GameObject; as the game, keep item visual prefabs and ask for
// them (one twice), wake a Character that wears the Monsoon Copal armour, and quit. Then print report.txt.
using System;
using System.IO;
using OutwardArmor2kRetex;
using UnityEngine;

new GameObject("BepInEx_Manager").AddComponent<Plugin>();

Mesh copal = Armours.CopalMesh();
ResourcesPrefabManager.ItemVisualPrefabs["_Armor/CopalArmor"] = Armours.Wearing("CopalArmor_v", copal, Armours.Copal("mat_cha_armorCopal", "tex_cha_copalArmor")).transform;
ResourcesPrefabManager.ItemVisualPrefabs["_Armor/CopalHelm"] = Armours.Wearing("CopalHelm_v", new Mesh { name = "mesh_cha_helmCopal" },
    Armours.Material("mat_cha_helmCopal", ("_MainTex", "tex_cha_copalArmor"), ("_BumpMap", "tex_cha_copalHelm_n"))).transform;
foreach (string path in new[] { "_Armor/CopalArmor", "_Armor/CopalHelm", "_Armor/CopalArmor" })
{
    ResourcesPrefabManager.GetItemVisualPrefab(path);
}
Armours.Wearing("Monsoon Guard", copal, Armours.Copal("mat_cha_armorCopalMonsoon", "tex_cha_copalArmor_Monsoon")).AddComponent<Character>();
Application.Quit();
Console.Write(File.ReadAllText(Path.Combine(Path.GetDirectoryName(typeof(Plugin).Assembly.Location), "report.txt")));
