/*
 * Looks up world objects by prefab and by a long key stored under "dsort_key" in their ZDO. It
 * scans ZDOMan's private object table and caches hits per prefab hash and key. Each cached hit is
 * checked again before it is reused, and the whole cache is dropped when ZDOMan.instance changes.
 * AnyZdoNear scans the same table for any object of a prefab within a radius.
 */
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using Logger = UnityEngine.Logger;

namespace DvergrSorter
{
	/// <summary>
	/// Finds world objects by prefab name and a key stored in their ZDO.
	/// </summary>
	internal static class Links
	{
		internal const string Key = "dsort_key";
		internal const string ChestKey = "dsort_chestkey";
		internal const string DvergrKey = "dsort_dvergrkey";

		/// <summary>A new nonzero key.</summary>
		internal static long NewKey()
		{
			long k;
			// Zero is kept for "no key", because FindZdo returns null for key 0.
			do { k = Utils.GenerateUID(); } while (k == 0);
			return k;
		}

		private static readonly AccessTools.FieldRef<ZDOMan, Dictionary<ZDOID, ZDO>> ObjectsById =
			AccessTools.FieldRefAccess<ZDOMan, Dictionary<ZDOID, ZDO>>("m_objectsByID");

		private static ZDOMan? _foundFor;
		private static readonly Dictionary<(int, long), ZDO?> Found = new();

		internal static ZDO? FindZdo(string prefab, long key)
		{
			if (key == 0 || ZDOMan.instance == null) return null;
			if (_foundFor != ZDOMan.instance)
			{
				Found.Clear();
				_foundFor = ZDOMan.instance;
			}

			int hash = prefab.GetStableHashCode();
			if (Found.TryGetValue((hash, key), out ZDO? z))
			{
				// A cached ZDO is returned only if it is still registered under its id and still
				// has this prefab and key. Otherwise it is removed and a full scan follows.
				if (z != null && ZDOMan.instance.GetZDO(z.m_uid) == z && z.GetPrefab() == hash && z.GetLong(Key, 0) == key)
					return z;
				Found.Remove((hash, key));
			}
			// Linear scan over every ZDO. Misses aren't cached, so each lookup that finds nothing
			// scans again.
			foreach (ZDO o in ObjectsById(ZDOMan.instance).Values)
			{
				if (o.GetPrefab() == hash && o.GetLong(Key, 0) == key)
				{
					Found[(hash, key)] = o;
					return o;
				}
			}
			return null;
		}

		internal static bool AnyZdoNear(string prefab, Vector3 p, float radius)
		{
			if (ZDOMan.instance == null) return false;
			int hash = prefab.GetStableHashCode();
			foreach (ZDO o in ObjectsById(ZDOMan.instance).Values)
				if (o.GetPrefab() == hash && (o.GetPosition() - p).sqrMagnitude <= radius * radius) return true;
			return false;
		}
	}
}
