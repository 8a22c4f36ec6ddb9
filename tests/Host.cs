// Starts a copy of the plugin from a folder of its own, as BepInEx loads a plugin from its plugins folder, so that
// each test has a plugin with fresh state; Dispose takes its hooks out again.
using System;
using System.IO;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

sealed class Host : IDisposable
{
    public const string BundleFile = "outward_armor_2k_retex.bundle";
    public readonly string Folder = Directory.CreateTempSubdirectory("retex").FullName;
    private readonly Type plugin;

    /// bundle writes the bundle to the path it is given; by default the shipped bundle is copied there.
    public Host(Action<string> bundle = null)
    {
        string dll = Path.Combine(Folder, "OutwardArmor2kRetex.dll");
        File.Copy(Path.Combine(AppContext.BaseDirectory, "OutwardArmor2kRetex.dll"), dll);
        (bundle ?? (to => File.Copy(Path.Combine(AppContext.BaseDirectory, BundleFile), to)))(Path.Combine(Folder, BundleFile));
        plugin = Assembly.LoadFile(dll).GetType("OutwardArmor2kRetex.Plugin");
        typeof(GameObject).GetMethod("AddComponent").MakeGenericMethod(plugin).Invoke(new GameObject("BepInEx_Manager"), null);
    }

    public string Report => File.ReadAllText(Path.Combine(Folder, "report.txt"));

    /// As the game: keeps the prefab under a path of its own and asks for it.
    public static Transform Ask(GameObject prefab)
    {
        ResourcesPrefabManager.ItemVisualPrefabs[prefab.name] = prefab.transform;
        return ResourcesPrefabManager.GetItemVisualPrefab(prefab.name);
    }

    public void Dispose()
    {
        Harmony harmony = new Harmony("tests");
        harmony.Unpatch(AccessTools.Method(typeof(ResourcesPrefabManager), "GetItemVisualPrefab"), AccessTools.Method(plugin, "AfterGetItemVisualPrefab"));
        harmony.Unpatch(AccessTools.Method(typeof(Character), "Awake"), AccessTools.Method(plugin, "AfterCharacterAwake"));
        Directory.Delete(Folder, true);
    }
}
