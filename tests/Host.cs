// Starts a copy of the plugin from a folder of its own, as BepInEx loads a plugin from its plugins folder, so that
// each test has a plugin with fresh state; Dispose takes its hooks out again.
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

sealed class Host : IDisposable
{
    public const string BundleFile = "outward_armor_2k_retex.bundle";
    public readonly string Folder = Directory.CreateDirectory(Path.Combine(AppContext.BaseDirectory, "hosts", Guid.NewGuid().ToString("N"))).FullName;
    private readonly Type plugin;

    /// The two methods the plugin hooks.
    private static readonly MethodInfo[] hooked = { AccessTools.Method(typeof(ResourcesPrefabManager), "GetItemVisualPrefab"), AccessTools.Method(typeof(Character), "Awake") };

    /// bundle writes the bundle to the path it is given; by default the shipped bundle is copied there.
    public Host(Action<string> bundle = null)
    {
        string dll = Path.Combine(Folder, "OutwardArmor2kRetex.dll");
        // Harmony tells patch methods apart by the id of their module, so each copy gets an id of its own, as a
        // build of its own would have.
        byte[] image = File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "OutwardArmor2kRetex.dll"));
        Guid.NewGuid().ToByteArray().CopyTo(image, image.AsSpan().IndexOf(typeof(OutwardArmor2kRetex.Plugin).Module.ModuleVersionId.ToByteArray()));
        File.WriteAllBytes(dll, image);
        (bundle ?? (to => File.Copy(Path.Combine(AppContext.BaseDirectory, BundleFile), to)))(Path.Combine(Folder, BundleFile));
        plugin = Assembly.LoadFile(dll).GetType("OutwardArmor2kRetex.Plugin");
        typeof(GameObject).GetMethod("AddComponent").MakeGenericMethod(plugin).Invoke(new GameObject("BepInEx_Manager"), null);
    }

    public string Report => File.ReadAllText(Path.Combine(Folder, "report.txt"));

    /// The postfixes on the two hooked methods.
    public static int Hooks => hooked.Sum(m => Harmony.GetPatchInfo(m)?.Postfixes.Count ?? 0);

    /// Writes a bundle of empty entries with these paths.
    public static Action<string> Zip(params string[] entries)
    {
        return to =>
        {
            using ZipArchive zip = ZipFile.Open(to, ZipArchiveMode.Create);
            foreach (string e in entries) { zip.CreateEntry(e); }
        };
    }

    /// As the game: keeps the prefab under a path of its own and asks for it.
    public static void Ask(GameObject prefab)
    {
        ResourcesPrefabManager.ItemVisualPrefabs[prefab.name] = prefab.transform;
        ResourcesPrefabManager.GetItemVisualPrefab(prefab.name);
    }

    public void Dispose()
    {
        Harmony harmony = new Harmony("tests");
        harmony.Unpatch(hooked[0], AccessTools.Method(plugin, "AfterGetItemVisualPrefab"));
        harmony.Unpatch(hooked[1], AccessTools.Method(plugin, "AfterCharacterAwake"));
    }
}
