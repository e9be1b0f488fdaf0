using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace DvergrSorter
{
    // Cross-reference between pieces: each pairable piece gets a unique long and the paired
    // piece is found by scanning the loaded ZDO list for the matching prefab + long.
    internal static class Links
    {
        internal const string Key = "dsort_key";
        internal const string ChestKey = "dsort_chestkey";
        internal const string DvergrKey = "dsort_dvergrkey";

        internal static long NewKey()
        {
            long k;
            // Zero is reserved as "no link", which FindZdo rejects, so it is never handed out.
            do { k = Utils.GenerateUID(); } while (k == 0);
            return k;
        }

        /// <summary>
        /// The ZDO table is private, so a field reference reads it directly.
        /// </summary>
        private static readonly AccessTools.FieldRef<ZDOMan, Dictionary<ZDOID, ZDO>> ObjectsById =
            AccessTools.FieldRefAccess<ZDOMan, Dictionary<ZDOID, ZDO>>("m_objectsByID");

        internal static ZDO FindZdo(string prefab, long key)
        {
            // A zero key means unlinked and would otherwise match every ZDO lacking the key.
            if (key == 0 || ZDOMan.instance == null) return null;
            int hash = StringExtensionMethods.GetStableHashCode(prefab);
            // A linear scan over every loaded ZDO, so its cost grows with the world's loaded
            // objects.
            foreach (ZDO z in ObjectsById(ZDOMan.instance).Values)
                if (z.GetPrefab() == hash && z.GetLong(Key) == key) return z;
            return null;
        }

        internal static bool AnyZdoNear(string prefab, Vector3 p, float radius)
        {
            if (ZDOMan.instance == null) return false;
            int hash = StringExtensionMethods.GetStableHashCode(prefab);
            foreach (ZDO z in ObjectsById(ZDOMan.instance).Values)
                if (z.GetPrefab() == hash && (z.GetPosition() - p).sqrMagnitude <= radius * radius) return true;
            return false;
        }
    }
}
