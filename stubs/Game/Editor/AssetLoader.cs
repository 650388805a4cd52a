// Stand-in for TABS' content asset loader (ContentDatabase.AssetLoader): finds a content asset (unit
// base prefab, item prefab) by its database id, and the id of an asset.
using System.Collections.Generic;
using UnityEngine;

namespace Landfall.TABS
{
    public class AssetLoader
    {
        private readonly Dictionary<DatabaseID, Object> assets = new Dictionary<DatabaseID, Object>();

        internal void Add(DatabaseID id, Object asset)
        {
            assets[id] = asset;
        }

        internal T LoadAsset<T>(DatabaseID id) where T : Object
        {
            Object asset;
            return assets.TryGetValue(id, out asset) ? asset as T : null;
        }

        internal DatabaseID GetID(Object asset)
        {
            foreach (KeyValuePair<DatabaseID, Object> pair in assets)
            {
                if (pair.Value == asset)
                {
                    return pair.Key;
                }
            }
            return new DatabaseID();
        }
    }
}
