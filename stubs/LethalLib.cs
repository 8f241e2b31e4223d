// Stand-in for the LethalLib library, which can't be had here: it keeps the network prefabs and the
// registered scrap in lists that the host reads, as the game would to spawn them.
using System.Collections.Generic;
using UnityEngine;

namespace LethalLib.Modules
{
    public static class NetworkPrefabs
    {
        public static readonly List<GameObject> Prefabs = new List<GameObject>();

        public static GameObject CreateNetworkPrefab(string name)
        {
            GameObject prefab = new GameObject(name);
            Prefabs.Add(prefab);
            return prefab;
        }
    }

    public class Levels
    {
        public enum LevelTypes { All = -1 }
    }

    public class Items
    {
        public class ScrapItem
        {
            public Item item;
            public int rarity;
            public Levels.LevelTypes spawnLevels;
        }

        public static readonly List<ScrapItem> scrapItems = new List<ScrapItem>();

        public static void RegisterScrap(Item spawnableItem, int rarity, Levels.LevelTypes levelFlags) =>
            scrapItems.Add(new ScrapItem { item = spawnableItem, rarity = rarity, spawnLevels = levelFlags });
    }
}
