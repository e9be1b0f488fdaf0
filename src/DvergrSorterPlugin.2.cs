using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;

namespace DvergrSorter
{
    [BepInPlugin(Guid, ModName, Version)]
    public class DvergrSorterPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// The Harmony instance is created with this id and UnpatchSelf removes only patches made
        /// under it, so it must stay unique to this mod.
        /// </summary>
        public const string Guid = "com.example.dvergrsorter";
        public const string ModName = "DvergrSorter";
        public const string Version = "1.2.5";

        internal static ManualLogSource Log;

        // timing
        internal static ConfigEntry<float> SortRadius;
        internal static ConfigEntry<float> RescanSeconds;        // while paid up and watching, how often it re-checks

        // movement
        internal static ConfigEntry<bool> WalkToChests;

        // behaviour
        internal static ConfigEntry<bool> CloseDoorsBehind;      // the dvergr shuts doors it opened
        internal static ConfigEntry<float> UnreachableRetryMinutes; // chest that couldn't be reached, retried after this
        internal static ConfigEntry<int> CoinsPerStack;          // coins the dvergr takes from the payment chest per stack delivered

        // visuals
        internal static ConfigEntry<float> HeldItemScale;        // size of the item it carries, relative to normal

        // the chest's build cost
        internal static ConfigEntry<string> Recipe;
        internal static ConfigEntry<string> CraftingStation;

        // items
        internal static ConfigEntry<string> ItemBlocklist;

        private Harmony _harmony;

        private void Awake()
        {
            // Set before anything else so that every later step, including Harmony patch setup,
            // can log through it.
            Log = Logger;
            // Marks the game as running with mods, which Valheim uses to tell modded sessions
            // apart.
            Game.isModded = true;

            // Values outside the acceptable range are clamped by BepInEx, so code reading
            // SortRadius can rely on 5 to 60.
            SortRadius = Config.Bind("General", "SortRadius", 20f, new ConfigDescription(
                "Chests within this many meters of the payment chest get sorted.",
                new AcceptableValueRange<float>(5f, 60f)));
            WalkToChests = Config.Bind("General", "WalkToChests", true,
                "If true, a dvergr walks to each chest. If false, sorting happens instantly.");
            CloseDoorsBehind = Config.Bind("General", "CloseDoorsBehind", true,
                "The dvergr closes doors it opened once it has walked through.");
            // Minutes, not seconds; the range allows anything from one minute to a full day
            // (1440).
            UnreachableRetryMinutes = Config.Bind("General", "UnreachableRetryMinutes", 3f, new ConfigDescription(
                "After the dvergr fails to walk to a chest, leave it out of sorting for this long before trying again.",
                new AcceptableValueRange<float>(1f, 1440f)));
            RescanSeconds = Config.Bind("General", "RescanSeconds", 30f, new ConfigDescription(
                "While the dvergr is paid, how often it re-checks the chests after finishing a round.",
                new AcceptableValueRange<float>(5f, 600f)));
            // Zero is allowed and means the dvergr works for free.
            CoinsPerStack = Config.Bind("General", "CoinsPerStack", 1, new ConfigDescription(
                "Coins the dvergr takes from the payment chest per stack delivered to its final chest. Make-room moves and put-backs are free.",
                new AcceptableValueRange<int>(0, 100)));

            HeldItemScale = Config.Bind("Visuals", "HeldItemScale", 2f, new ConfigDescription(
                "Size of the item the dvergr carries, relative to its normal size (capped at 1.2 m).",
                new AcceptableValueRange<float>(0.5f, 4f)));

            // Read only at startup, so a change needs a restart; clients and server disagreeing on
            // it would give different build costs.
            Recipe = Config.Bind("General", "ChestRecipe",
                "YggdrasilWood:10,BlackMarble:10,Iron:4",
                "Build cost of the Dvergr Payment Chest, as Item:Amount pairs (prefab names, or item names"
                + " like yggdrasilwood). The default needs Mistlands materials, so the chest only shows up in"
                + " the build menu once you've found them. Requires restart. Use the same value on every client and the server.");
            // An empty string means no station is required.
            CraftingStation = Config.Bind("General", "CraftingStation", "$piece_blackforge",
                "Crafting station required nearby to build the payment chest (prefab name or $piece_ key). Empty = none. Requires restart.");

            ItemBlocklist = Config.Bind("General", "ItemBlocklist", "",
                "Comma-separated item names (e.g. $item_wood) that are never moved.");

            _harmony = new Harmony(Guid);
            // Applies every [HarmonyPatch] class in this assembly, including the nested language
            // patch.
            _harmony.PatchAll(typeof(DvergrSorterPlugin).Assembly);
            Log.LogInfo(ModName + " " + Version + " loaded");
        }

        /// <summary>
        /// Undoes only this mod's patches when the plugin object is destroyed; the null check
        /// covers destruction before Awake finished.
        /// </summary>
        private void OnDestroy() { _harmony?.UnpatchSelf(); }
    }
}
