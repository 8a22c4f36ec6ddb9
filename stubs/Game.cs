// Stand-in for the two classes of the game that the plugin hooks; the game itself can't be had here.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ResourcesPrefabManager
{
    /// The item visual prefabs the game keeps, by path.
    public static readonly Dictionary<string, Transform> ItemVisualPrefabs = new Dictionary<string, Transform>();

    /// Not inlined, so the plugin's hook holds.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static Transform GetItemVisualPrefab(string path)
    {
        ItemVisualPrefabs.TryGetValue(path, out Transform prefab);
        return prefab;
    }
}

public class Character : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake() { }
}
