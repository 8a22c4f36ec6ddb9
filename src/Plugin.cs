/*
 * Swaps textures on the game's materials for same-named textures from an asset bundle stored
 * beside the plugin DLL, and keeps a report.txt of what happened. Awake loads the bundle, indexes
 * its assets by file name, then applies this class's Harmony postfixes. The postfixes, one on the
 * item visual prefab lookup and one on each Character's Awake, pass transforms to PatchPrefab,
 * which edits matching texture slots using textures from Load's lazy cache. Static sets of
 * instance IDs keep prefabs and materials from being processed twice. The counters, problem list
 * and applied map are shared state that WriteReport turns into the report after Awake, after any
 * change and on quit.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace OutwardArmor2kRetex
{
    [BepInPlugin(Guid, Name, Version)]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Also used as the Harmony instance id in Awake.
        /// </summary>
        public const string Guid = "telmeto.outwardarmor2kretex";
        public const string Name = "Outward Vanilla Armors 2K RETEX";
        public const string Version = "1.0.0";
        private const string BundleFile = "outward_armor_2k_retex.bundle";
        private static ManualLogSource log;
        private static string folder;
        /// <summary>
        /// Case-insensitive keys, so a material texture named in a different case still matches a
        /// bundle asset.
        /// </summary>
        private static Dictionary<string, string> assetPath = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);   // texture name -> bundle path
        /// <summary>
        /// Also caches null for assets that failed to load, so they are not retried but still count
        /// as loaded in the report.
        /// </summary>
        private static Dictionary<string, Texture> loaded = new Dictionary<string, Texture>(StringComparer.OrdinalIgnoreCase);
        private static AssetBundle bundle;
        private static HashSet<int> seenPrefabs = new HashSet<int>();
        private static HashSet<int> seenMaterials = new HashSet<int>();
        /// <summary>
        /// Maps a texture name to the "material.slot" entries it replaced; a key being present is
        /// what the report counts as applied.
        /// </summary>
        private static Dictionary<string, List<string>> appliedTo = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
        private static List<string> patchedMaterials = new List<string>();
        private static List<string> problems = new List<string>();
        private static int prefabsChecked;
        private static int charactersChecked;
        /// <summary>
        /// Non-null only while a character is being patched, so PatchMaterial can tag its report
        /// line with that character.
        /// </summary>
        private static string patchingCharacter;

        void Awake()
        {
            log = Logger;
            folder = Path.GetDirectoryName(Info.Location);
            string bpath = Path.Combine(folder, BundleFile);
            // Without the bundle the report is still written so the problem shows there, and no
            // patches are applied.
            if (!File.Exists(bpath))
            {
                problems.Add("bundle not found: " + bpath);
                log.LogError("[2K RETEX] " + BundleFile + " not found beside the DLL (" + folder + "); nothing changed.");
                WriteReport();
                return;
            }
            bundle = AssetBundle.LoadFromFile(bpath);
            if (bundle == null)
            {
                problems.Add("bundle failed to load: " + bpath);
                log.LogError("[2K RETEX] could not load " + bpath + "; nothing changed.");
                WriteReport();
                return;
            }
            // Asset paths are keyed by file name without extension, e.g. "a/b/foo_d.png" becomes
            // "foo_d".
            foreach (string p in bundle.GetAllAssetNames())
            {
                string n = Path.GetFileNameWithoutExtension(p);
                // The first asset with a name wins; later duplicates are only recorded as
                // problems.
                if (assetPath.ContainsKey(n)) problems.Add("two bundle assets share the name " + n + " (" + assetPath[n] + ", " + p + ")");
                else assetPath[n] = p;
            }
            // Patching comes after indexing, so the postfixes never run against an empty index.
            new Harmony(Guid).CreateClassProcessor(typeof(Plugin)).Patch();
            // Bytes divided by 1048576 give MB, e.g. 3145728 bytes logs as "3.0".
            log.LogInfo("[2K RETEX] " + Version + ": " + assetPath.Count + " textures in " + Path.GetFileName(bpath)
                        + " (" + (new FileInfo(bpath).Length / 1048576.0).ToString("0.0") + " MB); hook on ResourcesPrefabManager.GetItemVisualPrefab; report: " + Path.Combine(folder, "report.txt"));
            WriteReport();
        }

        void OnApplicationQuit() { WriteReport(); }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(ResourcesPrefabManager), "GetItemVisualPrefab")]
        static void AfterGetItemVisualPrefab(Transform __result)
        {
            // HashSet.Add returns false for an ID already seen, so each prefab is patched once.
            if (__result == null || bundle == null || !seenPrefabs.Add(__result.GetInstanceID())) return;
            // Exceptions are caught so a failing prefab cannot break the game's lookup; the result
            // passes through unchanged.
            try { PatchPrefab(__result); }
            catch (Exception ex) { problems.Add(__result.name + ": " + ex.Message); log.LogError("[2K RETEX] " + __result.name + ": " + ex); }
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Character), "Awake")]
        static void AfterCharacterAwake(Character __instance)
        {
            // Characters are not deduplicated; repeated calls are cheap because seenMaterials
            // skips materials already inspected.
            if (__instance == null || bundle == null) return;
            charactersChecked++;
            patchingCharacter = __instance.name;
            // item false keeps characters out of the item prefab count.
            try { PatchPrefab(__instance.transform, item: false); }
            catch (Exception ex) { problems.Add(__instance.name + ": " + ex.Message); log.LogError("[2K RETEX] " + __instance.name + ": " + ex); }
            finally { patchingCharacter = null; }
        }

        static void PatchPrefab(Transform prefab, bool item = true)
        {
            if (item) prefabsChecked++;
            bool changed = false;
            // The true argument includes inactive children, so hidden parts are patched too.
            foreach (Renderer r in prefab.GetComponentsInChildren<Renderer>(true))
            {
                // Editing shared materials changes every renderer using them; short-circuiting
                // means a material is marked seen even when nothing in it matches.
                foreach (Material m in r.sharedMaterials)
                    if (m != null && seenMaterials.Add(m.GetInstanceID()) && PatchMaterial(m)) changed = true;
                // Growth of Copal.report is how a change on that path is detected.
                int before = Copal.report.Count;
                Copal.Apply(r, Applied, name => problems.Add(name));
                if (Copal.report.Count != before) changed = true;
            }
            // The report is rewritten only when something changed, not for every prefab.
            if (changed) WriteReport();
        }

        static bool PatchMaterial(Material m)
        {
            List<string> swaps = new List<string>();
            foreach (string slot in m.GetTexturePropertyNames())
            {
                Texture t = m.GetTexture(slot);
                // A slot matches when its current texture's name is a bundle key.
                if (t == null || !assetPath.ContainsKey(t.name)) continue;
                Texture r = Load(t.name);
                // Skips slots already holding the loaded replacement.
                if (r != null && r != t)
                {
                    m.SetTexture(slot, r); swaps.Add(slot + "=" + t.name);
                    List<string> where;
                    if (!appliedTo.TryGetValue(t.name, out where)) appliedTo[t.name] = where = new List<string>();
                    where.Add(m.name + "." + slot);
                }
            }
            if (swaps.Count == 0) return false;
            // Report line includes the shader name and, during character patching, the character.
            patchedMaterials.Add(m.name + " (" + m.shader.name + "): " + string.Join(", ", swaps)
                                 + (patchingCharacter != null ? "  [character " + patchingCharacter + "]" : ""));
            log.LogDebug("[2K RETEX] " + m.name + ": " + string.Join(", ", swaps));
            return true;
        }

        static Texture Applied(string name)
        {
            // Returns null for names outside the bundle; a placeholder entry marks the texture as
            // applied without overwriting real entries.
            if (!assetPath.ContainsKey(name)) return null;
            Texture t = Load(name);
            if (t != null && !appliedTo.ContainsKey(name)) appliedTo[name] = new List<string> { "Copal crystal material" };
            return t;
        }

        static Texture Load(string name)
        {
            Texture t;
            if (loaded.TryGetValue(name, out t)) return t;
            // Callers check assetPath first, since the indexer would throw on an unknown name.
            t = bundle.LoadAsset<Texture2D>(assetPath[name]);
            if (t == null) problems.Add("bundle asset did not load as Texture2D: " + assetPath[name]);
            loaded[name] = t;
            return t;
        }

        static void WriteReport()
        {
            // folder is null until Awake sets it, so there is nowhere to write yet.
            if (folder == null) return;
            try
            {
                var sb = new StringBuilder();
                sb.AppendLine(Name + " " + Version + " - report " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                sb.AppendLine("Textures in bundle: " + assetPath.Count + " | loaded: " + loaded.Count + " | applied: " + appliedTo.Count
                              + " | item visual prefabs checked: " + prefabsChecked + " | characters checked: " + charactersChecked
                              + " | materials patched: " + patchedMaterials.Count);
                if (problems.Count > 0)
                {
                    sb.AppendLine(); sb.AppendLine("PROBLEMS (" + problems.Count + "):");
                    foreach (string x in problems) sb.AppendLine("  " + x);
                }
                sb.AppendLine(); sb.AppendLine("MATERIALS PATCHED (" + patchedMaterials.Count + "):");
                // Patched materials are sorted; Copal lines keep their recorded order.
                foreach (string x in patchedMaterials.OrderBy(x => x)) sb.AppendLine("  " + x);
                sb.AppendLine(); sb.AppendLine("COPAL CRYSTAL SUBMESH (" + Copal.report.Count + " lines):");
                foreach (string x in Copal.report) sb.AppendLine("  " + x);
                // Bundle textures not yet applied anywhere this session.
                var missing = assetPath.Keys.Where(n => !appliedTo.ContainsKey(n)).OrderBy(n => n).ToList();
                sb.AppendLine(); sb.AppendLine("NEVER MET YET (" + missing.Count + "; normal until that armour has been seen this session):");
                foreach (string x in missing) sb.AppendLine("  " + x);
                // Rewrites the whole file each time; any failure only logs a warning.
                File.WriteAllText(Path.Combine(folder, "report.txt"), sb.ToString());
            }
            catch (Exception e) { log.LogWarning("[2K RETEX] report.txt not written: " + e.Message); }
        }
    }
}
