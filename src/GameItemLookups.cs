/*
 * Answers item questions from the running game: which item a named prefab gives when gathered,
 * whether a name is a biome item prefab, and which item an asset name stands for. Each answer
 * comes from a table scanned once from loaded objects or game data and then kept in a field, and
 * each result is a GameItem of localized name and icon. Every lookup catches its own failure, logs
 * a warning and answers null or false, so callers never see an exception.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using AskaConfigForge.Core;
using UnityEngine;

namespace AskaConfigForge
{
    /// <summary>
    /// Resolves catalog ids to the game's own item names and icons. Each lookup table is
    /// built once, on first use.
    /// </summary>
    internal sealed class GameItemLookups : IGameItems
    {
        /// <summary>
        /// Gather components listed both under their own object name and under their root's name.
        /// </summary>
        private Dictionary<string, List<SSSGame.GatherInteraction>> _prefabs;
        private Dictionary<string, SandSailorStudio.Inventory.ItemInfo> _assets;
        /// <summary>
        /// Null until the registry has been read with descriptors present; an empty set after a
        /// read that threw.
        /// </summary>
        private HashSet<string> _biomePrefabs;

        /// <summary>
        /// The item a prefab yields when gathered: the first gather interaction found under
        /// the prefab's name that names an item.
        /// </summary>
        public GameItem OfPrefab(string prefabName)
        {
            try
            {
                // If the build throws, the field stays null and the next call scans again.
                _prefabs ??= BuildPrefabMap();

                if (!_prefabs.TryGetValue(prefabName, out List<SSSGame.GatherInteraction> gathers))
                {
                    return null;
                }

                // The first component whose item resolves wins, in the order the components were
                // found; null or itemless ones are passed over.
                foreach (SSSGame.GatherInteraction gather in gathers)
                {
                    if (gather == null)
                    {
                        continue;
                    }

                    GameItem item = Of(gather.GetGatherableItemInfo());

                    if (item != null)
                    {
                        return item;
                    }
                }

                return null;
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning($"[ConfigForge][items] The prefab lookup of '{prefabName}' failed: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Whether the name is that of a biome item prefab in the game's biome descriptors.
        /// </summary>
        public bool IsBiomePrefab(string prefabName)
        {
            try
            {
                if (_biomePrefabs == null)
                {
                    _biomePrefabs = BuildBiomeSet();
                }

                // Without descriptors nothing is a biome prefab, and they are read again next time.
                return _biomePrefabs != null && _biomePrefabs.Contains(prefabName);
            }
            catch (Exception ex)
            {
                // After an exception this empty set is kept, so the registry is not read again and
                // every later answer is false.
                _biomePrefabs = new HashSet<string>();
                Plugin.Log.LogWarning($"[ConfigForge][items] Reading the biome registry failed: {ex.Message}");
                return false;
            }
        }

        /// <summary>The item whose asset name this is, from the game's item database.</summary>
        public GameItem OfAssetName(string assetName)
        {
            try
            {
                // The map is kept even when empty because no item database was found, so later
                // calls answer null without looking again.
                _assets ??= BuildAssetMap();

                return _assets.TryGetValue(assetName, out SandSailorStudio.Inventory.ItemInfo item) ? Of(item) : null;
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning($"[ConfigForge][items] The asset lookup of '{assetName}' failed: {ex.Message}");
                return null;
            }
        }

        private static GameItem Of(SandSailorStudio.Inventory.ItemInfo info)
        {
            if (info == null)
            {
                return null;
            }

            return new GameItem(info.Loc("name", null), info.icon);
        }

        private static Dictionary<string, List<SSSGame.GatherInteraction>> BuildPrefabMap()
        {
            Stopwatch watch = Stopwatch.StartNew();
            // FindObjectsOfTypeAll returns every loaded object of the type, inactive ones and
            // prefab assets included, not only those in the scene; the scan is timed for the log.
            SSSGame.GatherInteraction[] all = Resources.FindObjectsOfTypeAll<SSSGame.GatherInteraction>();
            var map = new Dictionary<string, List<SSSGame.GatherInteraction>>();

            foreach (SSSGame.GatherInteraction gather in all)
            {
                if (gather == null)
                {
                    continue;
                }

                Add(map, gather.gameObject.name, gather);

                // Example: a gather on child "Trunk" of root "Tree" is listed under both names, so
                // OfPrefab finds it by either.
                string root = gather.transform.root.name;

                // A gather on the root itself would give the same name twice, so it is listed
                // once.
                if (root != gather.gameObject.name)
                {
                    Add(map, root, gather);
                }
            }

            Plugin.Log.LogInfo($"[ConfigForge][items] Mapped {all.Length} gather components by name in {watch.ElapsedMilliseconds} ms.");
            return map;
        }

        // A name may be shared by several gather components: each is kept, in the order found.
        private static void Add(Dictionary<string, List<SSSGame.GatherInteraction>> map, string name, SSSGame.GatherInteraction gather)
        {
            if (!map.TryGetValue(name, out List<SSSGame.GatherInteraction> gathers))
            {
                map[name] = gathers = new List<SSSGame.GatherInteraction>(1);
            }

            gathers.Add(gather);
        }

        private static HashSet<string> BuildBiomeSet()
        {
            // Either the handler or its table may be missing; a null result here, unlike an empty
            // set, is not cached.
            var descriptors = SSSGame.BiomeItemInstance.Handler?._descriptorsTable;

            if (descriptors == null || descriptors.Count == 0)
            {
                return null;
            }

            Stopwatch watch = Stopwatch.StartNew();
            var names = new HashSet<string>();

            foreach (var pair in descriptors)
            {
                // Descriptors without a prefab are skipped, and prefabs that share a name count
                // once in the set.
                GameObject prefab = pair.Value?._biomeItemPrefab;

                if (prefab != null)
                {
                    names.Add(prefab.name);
                }
            }

            Plugin.Log.LogInfo($"[ConfigForge][items] Read {names.Count} biome prefab names in {watch.ElapsedMilliseconds} ms.");
            return names;
        }

        // The item database's complete list, keyed by asset name.
        private static Dictionary<string, SandSailorStudio.Inventory.ItemInfo> BuildAssetMap()
        {
            var map = new Dictionary<string, SandSailorStudio.Inventory.ItemInfo>();
            // FindObjectOfType finds only an active loaded manager, and a missing link anywhere in
            // the chain gives an empty map.
            Il2CppSystem.Collections.Generic.List<SandSailorStudio.Inventory.ItemInfo> list =
                UnityEngine.Object.FindObjectOfType<SandSailorStudio.Inventory.ItemDatabaseManager>()?.Database?.CompleteItemInfoList?.itemInfoList;

            if (list == null)
            {
                return map;
            }

            for (int i = 0; i < list.Count; i++)
            {
                SandSailorStudio.Inventory.ItemInfo item = list[i];

                // Missing entries are skipped; of two with one name, the first is kept.
                if (item != null && !map.ContainsKey(item.name))
                {
                    map[item.name] = item;
                }
            }

            return map;
        }
    }
}
