/*
 * Supplies the plugin's $-tokens and their English text to the game's Localization through its
 * private AddWord method, called via a reflection delegate. The words are added once at plugin
 * load to an instance that already exists, and again after every SetupLanguage call through a
 * Harmony postfix. The same English text is added whatever language is set up. L localizes a
 * string with the current instance.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace DvergrSorter
{
	internal static class Localization
	{
		public const string BellName = "$piece_dvergrsortingbell";
		public const string BellDesc = "$piece_dvergrsortingbell_desc";
		public const string DvergrName = "$npc_dvergrsorter";
		public const string Start = "$dsort_start";
		public const string Stop = "$dsort_stop";
		public const string Started = "$dsort_started";
		public const string Stopped = "$dsort_stopped";
		public const string Working = "$dsort_working";
		public const string Watching = "$dsort_watching";
		public const string Take = "$dsort_take";
		public const string ChestName = "$piece_dvergrpaymentchest";
		public const string ChestDesc = "$piece_dvergrpaymentchest_desc";
		public const string BellReplaced = "$dsort_bell_replaced";

		private static readonly Dictionary<string, string> English = new()
		{
			[BellName] = "Dvergr Sorting Bell",
			[BellDesc] = "Ring to summon a dvergr who tidies the chests nearby.",
			[DvergrName] = "Dvergr Tidier",
			[Start] = "Ring: start sorting",
			[Stop] = "Ring: stop sorting",
			[Started] = "The dvergr gets to work",
			[Stopped] = "The dvergr will rest after this trip",
			[Working] = "<color=orange>Sorting...</color>",
			[Watching] = "<color=orange>Keeping watch over the chests</color>",
			[Take] = "Take",
			[ChestName] = "Dvergr Payment Chest",
			[ChestDesc] = "Feed it coins to hire a dvergr who keeps the chests nearby sorted. Costs 1 coin per stack sorted.",
			[BellReplaced] = "<color=orange>Replaced by the Dvergr Payment Chest. Break this with the hammer.</color>",
		};

		/// <summary>
		/// Delegate to the private AddWord method, bound once when the class is initialized.
		/// </summary>
		private static readonly System.Action<global::Localization, string, string> AddWord =
			AccessTools.MethodDelegate<System.Action<global::Localization, string, string>>(
				AccessTools.Method(typeof(global::Localization), "AddWord"));

		public static void AddToExisting()
		{
			// If the field is missing or still null, nothing is added here and the SetupLanguage
			// postfix adds the words later.
			if (InstanceField?.GetValue(null) is global::Localization loc) AddAll(loc);
		}

		private static readonly System.Reflection.FieldInfo? InstanceField =
			AccessTools.Field(typeof(global::Localization), "m_instance");

		private static void AddAll(global::Localization loc)
		{
			foreach (KeyValuePair<string, string> w in English)
				AddWord(loc, w.Key.TrimStart('$'), w.Value);
		}

		[HarmonyPatch(typeof(global::Localization), "SetupLanguage")]
		private static class SetupLanguagePatch
		{
			/// <summary>
			/// Adds the words again after every SetupLanguage call, which also covers instances set
			/// up after plugin load.
			/// </summary>
			private static void Postfix(global::Localization __instance) => AddAll(__instance);
		}

		/// <summary>
		/// Uses the current Localization.instance, so it needs one to exist when called.
		/// </summary>
		public static string L(string text) => global::Localization.instance.Localize(text);
	}
}
