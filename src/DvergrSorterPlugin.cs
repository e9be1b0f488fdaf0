/*
 * BepInEx entry point for the sorter. Awake first sets the shared logger, then binds every setting
 * into static ConfigEntry fields that the rest of the plugin reads, applies all Harmony patches in
 * the assembly, and adds the English words to any Localization instance that already exists.
 * OnDestroy removes those patches again. Frames converts positions between world space and a
 * component's root transform, so a point can be kept relative to whatever the object is parented
 * under.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using Logger = UnityEngine.Logger;
using Object = UnityEngine.Object;

namespace DvergrSorter
{
	[BepInPlugin(Guid, ModName, Version)]
	public class DvergrSorterPlugin : BaseUnityPlugin
	{
		public const string Guid = "com.mossbeard.dvergrsorter";
		public const string ModName = "DvergrSorter";
		public const string Version = "1.2.7";

		/// <summary>
		/// These statics stay null until Awake runs, so anything that reads them before plugin load
		/// gets null.
		/// </summary>
		internal static ManualLogSource Log = null!;

		internal static ConfigEntry<float> SortRadius = null!;
		internal static ConfigEntry<bool> WalkToChests = null!;
		internal static ConfigEntry<bool> CloseDoorsBehind = null!;
		internal static ConfigEntry<float> UnreachableRetryMinutes = null!;
		internal static ConfigEntry<float> RescanSeconds = null!;
		internal static ConfigEntry<int> CoinsPerStack = null!;
		internal static ConfigEntry<float> HeldItemScale = null!;
		internal static ConfigEntry<string> Recipe = null!;
		internal static ConfigEntry<string> CraftingStation = null!;
		internal static ConfigEntry<string> ItemBlocklist = null!;

		private Harmony? _harmony;

		private void Awake()
		{
			// Set first because other code, such as ItemGroups while it loads, logs through Log.
			Log = Logger;
			Game.isModded = true;

			// AcceptableValueRange makes BepInEx keep the stored value inside the range, here 5 to
			// 60 meters.
			SortRadius = Config.Bind("General", "SortRadius", 20f,
				new ConfigDescription("Chests within this many meters of the payment chest get sorted.",
					new AcceptableValueRange<float>(5f, 60f)));
			WalkToChests = Config.Bind("General", "WalkToChests", true,
				"If true, a dvergr walks to each chest. If false, sorting happens instantly.");
			CloseDoorsBehind = Config.Bind("General", "CloseDoorsBehind", true,
				"The dvergr closes doors it opened once it has walked through.");
			UnreachableRetryMinutes = Config.Bind("General", "UnreachableRetryMinutes", 3f,
				new ConfigDescription("After the dvergr fails to walk to a chest, leave it out of sorting for this long before trying again.",
					new AcceptableValueRange<float>(1f, 1440f)));
			RescanSeconds = Config.Bind("General", "RescanSeconds", 30f,
				new ConfigDescription("While the dvergr is paid, how often it re-checks the chests after finishing a round.",
					new AcceptableValueRange<float>(5f, 600f)));
			CoinsPerStack = Config.Bind("General", "CoinsPerStack", 1,
				new ConfigDescription(
					"Coins the dvergr takes from the payment chest per stack delivered to its final chest. Make-room moves and put-backs are free.",
					new AcceptableValueRange<int>(0, 100)));
			HeldItemScale = Config.Bind("Visuals", "HeldItemScale", 2.0f,
				new ConfigDescription("Size of the item the dvergr carries, relative to its normal size (capped at 1.2 m).",
					new AcceptableValueRange<float>(0.5f, 4f)));
			Recipe = Config.Bind("General", "ChestRecipe", "YggdrasilWood:10,BlackMarble:10,Iron:4",
				"Build cost of the Dvergr Payment Chest, as Item:Amount pairs (prefab names, or item names like yggdrasilwood). The default needs Mistlands materials, so the chest only shows up in the build menu once you've found them. Requires restart. Use the same value on every client and the server.");
			CraftingStation = Config.Bind("General", "CraftingStation", "$piece_blackforge",
				"Crafting station required nearby to build the payment chest (prefab name or $piece_ key). Empty = none. Requires restart.");
			ItemBlocklist = Config.Bind("General", "ItemBlocklist", "",
				"Comma-separated item names (e.g. $item_wood) that are never moved.");

			// The Harmony id is the plugin Guid, so UnpatchSelf in OnDestroy removes only the
			// patches made under this id.
			_harmony = new Harmony(Guid);
			// Applies every [HarmonyPatch] class in this assembly, including the SetupLanguage
			// postfix in Localization.
			_harmony.PatchAll(typeof(DvergrSorterPlugin).Assembly);
			// Covers a Localization instance that was already set up before the postfix was
			// patched in.
			Localization.AddToExisting();
			Log.LogInfo(ModName + " " + Version + " loaded");
		}

		private void OnDestroy()
		{
			_harmony?.UnpatchSelf();
		}
	}

	/// <summary>
	/// Converts points to and from a local frame. A null frame means world space, and then both
	/// conversions return the input unchanged.
	/// </summary>
	internal static class Frames
	{
		/// <summary>Root transform the component is parented under, or null if it is its own root.</summary>
		internal static Transform? Of(Component c)
		{
			if (c == null) return null;
			Transform t = c.transform.root;
			// An object that is its own root gets null, so its positions stay in world
			// coordinates.
			return t == c.transform ? null : t;
		}

		internal static Vector3 ToLocal(Transform? frame, Vector3 world)
		{
			// Example: a frame at (10,0,0) with no rotation maps world (12,0,0) to local (2,0,0).
			// ToWorld maps it back as long as the frame has not moved or turned in between.
			return frame != null ? Quaternion.Inverse(frame.rotation) * (world - frame.position) : world;
		}

		internal static Vector3 ToWorld(Transform? frame, Vector3 local)
		{
			return frame != null ? frame.position + frame.rotation * local : local;
		}
	}
}
