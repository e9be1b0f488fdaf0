/*
 * Builds the sorting bell, the worker dvergr and the payment chest at runtime by cloning game
 * prefabs under an inactive holder object, removing components that are not wanted and attaching
 * the mod's own. A Harmony postfix on ZNetScene.Awake builds any prefab not yet cached in the
 * static fields, registers all three in the scene's prefab list and name-hash lookup, and then
 * tries to add the chest to the hammer. A postfix on ObjectDB.Awake repeats only the hammer step.
 * AddToHammer waits until the chest exists and does not add it twice. It takes the chest's station
 * and cost from the plugin config as it stands at each call.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System;
using HarmonyLib;
using UnityEngine;
using static DvergrSorter.DvergrSorterPlugin;

namespace DvergrSorter;

/* Runtime construction of the three custom prefabs. No asset bundle: each object is cloned from a
 * vanilla one, the behaviour components irrelevant to this mod are stripped out, and the custom
 * components attached. */
internal static class Prefabs
{
    /// <summary>
    /// These become the clones' object names, and through GetStableHashCode their keys in the
    /// scene's named-prefab lookup, so renaming one changes that key.
    /// </summary>
    public const string BellPrefab   = "DvergrSortingBell";
    public const string DvergrPrefab = "DvergrSorter_Dvergr";
    public const string ChestPrefab  = "DvergrPaymentChest";

    /// <summary>
    /// Matched against Container.m_name of scene prefabs, not against a prefab name; the fallback
    /// is looked up by prefab name.
    /// </summary>
    private const string ChestLookKey        = "$piece_dvergrchest";
    private const string ChestFallbackPrefab = "piece_chest_wood";
    private const string DvergrSource        = "Dverger";
    private const string WorkbenchPrefab     = "piece_workbench";
    private const string HammerPrefab        = "Hammer";

    /* Pieces whose look the bell borrows, by their piece name, in order of preference. */
    private static readonly string[] BellLookKeys =
    {
        "$piece_dvergr_lantern_pole",
        "$piece_dvergr_lantern",
        "$piece_hoodedlantern",
    };

    /* Vanilla prefabs to fall back on when none of the pieces above are found. */
    private static readonly string[] BellFallbackPrefabs =
    {
        "piece_brazierceiling01",
        "sign",
    };

    /// <summary>
    /// Harmony accessor for the scene's private hash-to-prefab dictionary; Register writes into it
    /// so the clones can be found by name hash.
    /// </summary>
    private static readonly AccessTools.FieldRef<ZNetScene, Dictionary<int, GameObject>> NamedPrefabs =
        AccessTools.FieldRefAccess<ZNetScene, Dictionary<int, GameObject>>("m_namedPrefabs");
    /// <summary>
    /// Accessor for the ObjectDB's private build-piece list, which is cleared once the chest joins
    /// the hammer table.
    /// </summary>
    private static readonly AccessTools.FieldRef<ObjectDB, List<Piece>> BuildPiecesCache =
        AccessTools.FieldRefAccess<ObjectDB, List<Piece>>("m_buildPieces");

    /// <summary>
    /// The cached prefabs and their holder are static and survive scene loads, so each is built
    /// once per session unless its build failed.
    /// </summary>
    private static GameObject _holder;
    private static GameObject _bell;
    private static GameObject _dvergr;
    private static GameObject _chest;

    /* ------------------------ Registration ------------------------ */

    private static void Register(ZNetScene scene, GameObject prefab)
    {
        if (prefab == null) return;
        // The Contains check and the keyed dictionary write keep repeated Awake calls from
        // registering a prefab twice.
        if (!scene.m_prefabs.Contains(prefab)) scene.m_prefabs.Add(prefab);
        NamedPrefabs(scene)[prefab.name.GetStableHashCode()] = prefab;
    }

    private static void EnsurePrefabs(ZNetScene scene)
    {
        // The holder must exist before any Create call, because Clone parents every copy under it.
        if (_holder == null)
        {
            _holder = new GameObject("DvergrSorter_Prefabs");
            _holder.SetActive(false); /* a clone-source must be inactive while we strip it */
            UnityEngine.Object.DontDestroyOnLoad(_holder);
        }
        // A field left null by a failed build is retried on the next ZNetScene.Awake.
        if (_bell   == null) _bell   = CreateBell(scene);
        if (_dvergr == null) _dvergr = CreateDvergr(scene);
        if (_chest  == null) _chest  = CreatePaymentChest(scene);
    }

    [HarmonyPatch(typeof(ZNetScene), "Awake")]
    private static class ZNetSceneAwake
    {
        /// <summary>
        /// Runs after other postfixes on the same method, so prefabs they register can serve as
        /// look sources.
        /// </summary>
        [HarmonyPriority(Priority.Last)]
        private static void Postfix(ZNetScene __instance)
        {
            // Any failure is logged instead of escaping into the scene's Awake.
            try
            {
                EnsurePrefabs(__instance);
                Register(__instance, _bell);
                Register(__instance, _dvergr);
                Register(__instance, _chest);
                // Only possible here when the ObjectDB already exists; otherwise the ObjectDB
                // postfix makes the attempt.
                if (ObjectDB.instance != null) AddToHammer(ObjectDB.instance, __instance);
            }
            catch (Exception e) { Log.LogError($"Prefab registration failed: {e}"); }
        }
    }

    /* Either Awake may run first, so the hammer registration is attempted from both. */
    [HarmonyPatch(typeof(ObjectDB), "Awake")]
    private static class ObjectDBAwake
    {
        [HarmonyPriority(Priority.Last)]
        private static void Postfix(ObjectDB __instance)
        {
            try
            {
                if (ZNetScene.instance != null) AddToHammer(__instance, ZNetScene.instance);
            }
            catch (Exception e) { Log.LogError($"Hammer registration failed: {e}"); }
        }
    }

    /* ------------------------ Bell ------------------------ */

    private static GameObject CreateBell(ZNetScene scene)
    {
        var pieces = scene.m_prefabs.Where(p => p != null)
                                    .Select(p => p.GetComponent<Piece>()).Where(p => p != null).ToList();

        GameObject source = null;
        // The first key found wins: with no lantern pole but a lantern present, the lantern is
        // used.
        foreach (var key in BellLookKeys)
        {
            source = pieces.FirstOrDefault(p => p.m_name == key)?.gameObject;
            if (source != null) break;
        }
        // The fallbacks are looked up by prefab name, and the first one present is taken.
        if (source == null) source = BellFallbackPrefabs.Select(scene.GetPrefab).FirstOrDefault(p => p != null);
        // Returning null leaves the field empty; Register skips it and EnsurePrefabs tries again
        // later.
        if (source == null) { Log.LogError("No prefab found to build the bell from"); return null; }
        Log.LogInfo($"Bell look cloned from '{source.name}'");

        var bellObj = Clone(source, BellPrefab);

        /* Keep only the donor's appearance: strip anything the player could interact with or hover. */
        foreach (var other in bellObj.GetComponentsInChildren<MonoBehaviour>(true))
            if (other is Interactable || other is Hoverable) UnityEngine.Object.DestroyImmediate(other);
        // Added after the stripping loop, so it survives even if it implements Interactable or
        // Hoverable; the chest gets the same component without the legacy flag.
        bellObj.AddComponent<SortingBell>().IsLegacyBell = true;

        var piece      = bellObj.GetComponent<Piece>();
        piece.m_name       = Localization.BellName;
        piece.m_description = Localization.BellDesc;
        piece.m_category   = Piece.PieceCategory.Misc;
        // HideFromHammerUI keeps the bell out of the build menu; only the chest is added to the
        // hammer.
        piece.m_usage      = Piece.UsageTagFlags.Detachment | Piece.UsageTagFlags.HideFromHammerUI;
        return bellObj;
    }

    /* ------------------------ Payment chest ------------------------ */

    private static GameObject CreatePaymentChest(ZNetScene scene)
    {
        // The wooden chest supplies the piece settings below even when another prefab supplies the
        // look.
        var source = scene.GetPrefab(ChestFallbackPrefab);
        /* The fallback keeps working when the source mod is missing. */
        var look = scene.m_prefabs
            .Where(p => p != null && p.GetComponent<Container>()?.m_name == ChestLookKey)
            .FirstOrDefault() ?? source;
        if (look == null) { Log.LogError("No prefab found to build the payment chest from"); return null; }
        Log.LogInfo($"Payment chest look cloned from '{look.name}'");

        var obj = Clone(look, ChestPrefab);

        /* Strip the donor's spawning, destruction, loot and pickup behaviour, and its own container and
         * interaction components. */
        foreach (var component in obj.GetComponentsInChildren<MonoBehaviour>(true))
        {
            var type = component.GetType().Name;
            // Five behaviours are matched by type-name string and the rest by type, which also
            // removes the donor's own Container.
            if (type is "RandomSpawn" or "Destructible" or "DropOnDestroyed" or "LootSpawner" or "Pickable"
                || component is Container or Interactable or Hoverable)
                UnityEngine.Object.DestroyImmediate(component);
        }

        // A look taken from a container without a Piece gets a fresh one.
        var piece      = obj.GetComponent<Piece>() ?? obj.AddComponent<Piece>();
        var vanillaPiece = source != null ? source.GetComponent<Piece>() : null;
        piece.m_name       = Localization.ChestName;
        piece.m_description = Localization.ChestDesc;
        piece.m_category   = Piece.PieceCategory.Misc;
        piece.m_usage      = Piece.UsageTagFlags.Detachment;
        piece.m_canBeRemoved = true;

        /* Borrow the vanilla chest's icon when the clone has none. */
        if (piece.m_icon == null && vanillaPiece != null) piece.m_icon = vanillaPiece.m_icon;

        /* The place effect and ground-support setup of the vanilla chest. */
        if (vanillaPiece != null)
        {
            // Copied whenever the wooden chest exists, overriding whatever the look donor had.
            piece.m_placeEffect = vanillaPiece.m_placeEffect;
            piece.m_groundPiece = vanillaPiece.m_groundPiece;
            piece.m_groundOnly  = vanillaPiece.m_groundOnly;
        }

        // Added after stripping, so the chest's own behaviour is not removed by the loop above.
        obj.AddComponent<SortingBell>();
        return obj;
    }

    /* ------------------------ The worker's own prefab ------------------------ */

    /* Cloned from Valheim's "Dverger" - its model, behaviour and animations come with it. The clone
       gets its own name, a peaceful AI, no drops and no talk, and the sorter's brain. */
    private static GameObject CreateDvergr(ZNetScene scene)
    {
        var source = scene.GetPrefab(DvergrSource);
        if (source == null) { Log.LogError("Vanilla prefab 'Dverger' not found"); return null; }

        var dvergr = Clone(source, DvergrPrefab);
        // Only the name changes; the model and animations are the donor's.
        dvergr.GetComponent<Character>().m_name = Localization.DvergrName;

        var ai = dvergr.GetComponent<MonsterAI>();
        if (ai == null)
        {
            // Lists the clone's component types to show what the donor carried instead.
            Log.LogError($"'Dverger' has no MonsterAI ({string.Join(",", dvergr.GetComponents<Component>().Select(c => c.GetType().Name))})");
            return null;
        }
        // Keeps the worker awake, not provokable, ignoring player-built objects, and with zero
        // alert range.
        ai.m_sleeping            = false;
        ai.m_aggravatable        = false;
        ai.m_attackPlayerObjects = false;
        ai.m_alertRange          = 0f;

        // Searches children too, including inactive ones, so nested drop or talk components are
        // removed as well.
        foreach (var type in new[] { typeof(CharacterDrop), typeof(NpcTalk) })
            foreach (var component in dvergr.GetComponentsInChildren(type, true))
                UnityEngine.Object.DestroyImmediate(component);

        dvergr.AddComponent<SorterBrain>();
        Log.LogInfo("Created DvergrSorter_Dvergr");
        return dvergr;
    }

    /* ------------------------ Recipe & hammer ------------------------ */

    private static void AddToHammer(ObjectDB db, ZNetScene scene)
    {
        // Either Awake can arrive before the chest is built; the later call then completes the
        // job.
        if (_chest == null) return;

        // Any missing link in this chain yields null, logs a warning, and leaves the step for the
        // next Awake.
        var table = db.GetItemPrefab(HammerPrefab)?.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_buildPieces;
        if (table == null) { Log.LogWarning("Hammer piece table not found (yet)"); return; }

        var piece = _chest.GetComponent<Piece>();
        // Station and cost are reassigned on every call, even when the chest is already in the
        // table.
        piece.m_craftingStation = FindStation(scene, DvergrSorterPlugin.CraftingStation.Value);
        piece.m_resources       = ParseRecipe(db).ToArray();

        if (!table.m_pieces.Contains(_chest))
        {
            table.m_pieces.Add(_chest);
            // Cleared only when the table actually changed.
            BuildPiecesCache(db)?.Clear();
            Log.LogInfo($"Added {ChestPrefab} to the hammer ({piece.m_resources.Length} requirements)");
        }
    }

    /* Looks the station up by prefab name first, then by its piece name. */
    private static CraftingStation FindStation(ZNetScene scene, string name)
    {
        // A null or blank setting means no station is required.
        name = (name ?? "").Trim();
        if (name.Length == 0) return null;

        // An exact prefab name is tried first, then a case-insensitive match on the station's
        // piece name such as "$piece_workbench".
        var station = scene.GetPrefab(name)?.GetComponent<CraftingStation>()
                   ?? scene.m_prefabs.Where(p => p != null).Select(p => p.GetComponent<CraftingStation>())
                           .FirstOrDefault(s => s != null && string.Equals(s.m_name, name,
                                                   StringComparison.OrdinalIgnoreCase));
        if (station == null) Log.LogWarning($"Crafting station '{name}' not found; the payment chest needs no station");
        else Log.LogInfo($"Payment chest requires {Localization.L(station.m_name)} ({station.name})");
        return station;
    }

    private static IEnumerable<Piece.Requirement> ParseRecipe(ObjectDB db)
    {
        // Expects "Name:Amount" pairs separated by commas; "Wood:10, Bronze:2" gives two
        // requirements.
        foreach (var entry in DvergrSorterPlugin.Recipe.Value.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
        {
            var parts = entry.Split(':');
            // Entries without exactly one colon or with a non-integer amount are skipped without a
            // warning.
            if (parts.Length != 2 || !int.TryParse(parts[1].Trim(), out var amount)) continue;
            var name = parts[0].Trim();

            // Falls back to matching the shared item name, so "wood" matches an item named
            // "$item_wood" regardless of case.
            var item = db.GetItemPrefab(name)?.GetComponent<ItemDrop>()
                    ?? db.m_items.Where(i => i != null).Select(i => i.GetComponent<ItemDrop>())
                         .FirstOrDefault(i => i != null && string.Equals(i.m_itemData.m_shared.m_name, "$item_" + name,
                                                 StringComparison.OrdinalIgnoreCase));
            if (item == null) { Log.LogWarning($"Recipe item '{name}' not found"); continue; }

            yield return new Piece.Requirement { m_resItem = item, m_amount = amount, m_recover = true };
        }
    }

    /* ------------------------ Clone helper ------------------------ */

    private static GameObject Clone(GameObject source, string name)
    {
        // Under the inactive holder the clone stays inactive in the hierarchy, so its components'
        // Awake does not run while it is being stripped.
        var obj = UnityEngine.Object.Instantiate(source, _holder.transform, false);
        obj.name = name;
        return obj;
    }
}
