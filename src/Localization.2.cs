using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace DvergrSorter
{
    // The mod's own words, added to the game's word table whenever a language is set up,
    // and looked up through L() at the moment they're needed.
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

        /// <summary>
        /// Looks the word up at call time so a language change takes effect on the next call.
        /// </summary>
        public static string L(string text)
        {
            return global::Localization.instance.Localize(text);
        }

        private static readonly Dictionary<string, string> English = new Dictionary<string, string>
        {
            { BellName, "Dvergr Sorting Bell" },
            { BellDesc, "Ring to summon a dvergr who tidies the chests nearby." },
            { DvergrName, "Dvergr Tidier" },
            { Start, "Ring: start sorting" },
            { Stop, "Ring: stop sorting" },
            { Started, "The dvergr gets to work" },
            { Stopped, "The dvergr will rest after this trip" },
            { Working, "<color=orange>Sorting...</color>" },
            { Watching, "<color=orange>Keeping watch over the chests</color>" },
            { Take, "Take" },
            { ChestName, "Dvergr Payment Chest" },
            { ChestDesc, "Feed it coins to hire a dvergr who keeps the chests nearby sorted. Costs 1 coin per stack sorted." },
            { BellReplaced, "<color=orange>Replaced by the Dvergr Payment Chest. Break this with the hammer.</color>" },
        };

        // AddWord is private, so it's reached through a delegate
        private static readonly System.Action<global::Localization, string, string> AddWord =
            AccessTools.MethodDelegate<System.Action<global::Localization, string, string>>(
                AccessTools.Method(typeof(global::Localization), "AddWord"));

        /// <summary>
        /// Runs after each language setup, which rebuilds the word table, so the words are added
        /// again every time.
        /// </summary>
        [HarmonyPatch(typeof(global::Localization), "SetupLanguage")]
        private static class SetupLanguagePatch
        {
            private static void Postfix(global::Localization __instance)
            {
                foreach (KeyValuePair<string, string> kv in English)
                    AddWord(__instance, kv.Key.TrimStart('$'), kv.Value);
            }
        }
    }
}
