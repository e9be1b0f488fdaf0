using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace DvergrSorter
{
    internal static class ChestLock
    {
        /// <summary>
        /// Read through a reflected field reference, so a rename of m_nview fails when this class
        /// is first initialised, not at each call.
        /// </summary>
        private static readonly AccessTools.FieldRef<Container, ZNetView> ContainerNview =
            AccessTools.FieldRefAccess<Container, ZNetView>("m_nview");
        private static readonly AccessTools.FieldRef<InventoryGui, Container> CurrentContainer =
            AccessTools.FieldRefAccess<InventoryGui, Container>("m_currentContainer");

        // ZDO keys. Both replicate to the clients, so the panel and the hover text see them too.
        private const string ZdoLocked = "dsort_locked";
        private const string ZdoFilter = "dsort_filter";

        // The button lives in the container's own panel and is a clone of "Take all", so it matches
        // it in size, anchor and backing for free. Its icon is a procedurally drawn padlock.
        private static Button _button;
        private static Image _icon;
        private static Sprite _lockedSprite;
        private static Sprite _unlockedSprite;
        private static bool? _shownLocked;        // what the button is currently showing
        private static Container _shownFor;       // the container that state belongs to

        // Whether a payment chest is close by. Memoised per opened container: a proximity scan
        // every frame would be silly, and the menu only opens next to something anyway.
        private static Container _rangeCheckedFor;
        private static bool _inRange;

        // Single glyphs TMP can draw in any font, with plain text if no padlock sprite asset is installed.
        // Resolved the first time they're needed.
        private static string _lockedIcon;
        private static string _unlockedIcon;

        /// <summary>
        /// Null when the container is null or its view has no valid ZDO; every caller treats that
        /// as unlocked with no filter.
        /// </summary>
        private static ZDO Zdo(Container c)
        {
            ZNetView nview = c != null ? ContainerNview(c) : null;
            return nview != null && nview.IsValid() ? nview.GetZDO() : null;
        }

        public static bool IsLocked(Container c)
        {
            // A ZDO that was never locked has no key, so the default false reads as unlocked.
            return Zdo(c)?.GetBool(ZdoLocked, false) ?? false;
        }

        public static HashSet<string> Filter(Container c)
        {
            // Names are stored newline-joined. An empty string or a missing ZDO gives an empty
            // set, and repeated names collapse into one entry.
            return new HashSet<string>((Zdo(c)?.GetString(ZdoFilter, "") ?? "")
                .Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries));
        }

        /// <summary>
        /// Returns how many distinct item names were kept, or 0 when the view is invalid and
        /// nothing was written. Ownership is claimed before the ZDO is written.
        /// </summary>
        public static int SetLocked(Container c, bool locked)
        {
            ZNetView nview = ContainerNview(c);
            if (nview == null || !nview.IsValid()) return 0;
            if (!nview.IsOwner()) nview.ClaimOwnership();

            ZDO zdo = nview.GetZDO();

            // The items it holds at the moment, before their origin stops mattering.
            List<string> filter = locked
                ? c.GetInventory().GetAllItems().Select(i => i.m_shared.m_name).Distinct().ToList()
                : new List<string>();

            zdo.Set(ZdoLocked, locked);
            // Unlocking writes an empty string, so a later Filter call returns an empty set.
            zdo.Set(ZdoFilter, string.Join("\n", filter));
            DvergrSorterPlugin.Log.LogInfo((locked ? "Locked" : "Unlocked") + " " + ChestSorter.Describe(c)
                + (locked ? ": " + string.Join(", ", filter.Select(Localization.L)) : ""));
            return filter.Count;
        }

        // A padlock, closed or with its shackle lifted, gold when locked and grey when not.
        // A Sprite needs nothing from any asset bundle, so this works wherever the plugin does.
        private static Sprite MakePadlock(bool locked)
        {
            // 32×32 pixels, and Sprite.Create below uses 32 pixels per unit, so the sprite is one
            // unit square.
            const int S = 32;

            var tex = new Texture2D(S, S, TextureFormat.RGBA32, false);
            tex.filterMode = FilterMode.Point;
            tex.wrapMode = TextureWrapMode.Clamp;
            var clear = new Color(0f, 0f, 0f, 0f);

            Color body = locked ? new Color(1f, 0.72f, 0.2f) : new Color(0.85f, 0.85f, 0.85f);
            Color dark = locked ? new Color(0.45f, 0.25f, 0.05f) : new Color(0.3f, 0.3f, 0.3f);
            Color key = new Color(0.12f, 0.08f, 0.04f);

            var px = new Color[S * S];
            // Clips silently, so shapes may run past the edges.
            void Put(int x, int y, Color c) { if (x >= 0 && x < S && y >= 0 && y < S) px[y * S + x] = c; }

            // Starts fully transparent; anything not drawn stays see-through.
            for (int i = 0; i < px.Length; i++) px[i] = clear;

            // Open padlock: the body stays, the shackle is lifted clear of it.
            int lift = locked ? 0 : 6;
            // Unlocked raises the arc centre from y=18 to y=24, lifting the whole shackle 6
            // pixels.
            int cx = S / 2, top = 18 + lift; // arc centre

            for (int y = 0; y < S; y++)
            {
                for (int x = 0; x < S; x++)
                {
                    // Shackle: an arc over the body plus its legs.
                    float d = Mathf.Sqrt((x - cx + 0.5f) * (x - cx + 0.5f) + (y - top + 0.5f) * (y - top + 0.5f));
                    // A ring 6 to 9 pixels from (16, top), kept only above its centre, so just the
                    // upper half is drawn.
                    bool arc = y >= top && d <= 9f && d >= 6f;
                    // Left leg runs x=7..9 from y=15 up to the arc; when unlocked it is 6 pixels
                    // taller.
                    bool leftLeg = x >= cx - 9 && x < cx - 6 && y >= 15 && y < top;
                    // Only the closed padlock gets a right leg; its absence leaves the open side.
                    bool rightLeg = x >= cx + 6 && x < cx + 9 && y >= 15 && y < top && locked;   // closed padlock only
                    if (arc || leftLeg || rightLeg) Put(x, y, dark);
                }
            }

            // Body: a rectangle with a keyhole in it.
            for (int y = 2; y <= 17; y++)
            {
                // The body is drawn after the shackle, so it covers the legs' lowest rows
                // (y=15..17) and they appear to enter it.
                for (int x = 5; x <= 26; x++)
                {
                    bool rim = x == 5 || x == 26 || y == 2 || y == 17;
                    Put(x, y, rim ? dark : body);
                }
            }
            for (int y = 9; y <= 13; y++)    // keyhole circle
                for (int x = 14; x <= 17; x++)
                    if ((x - 15.5f) * (x - 15.5f) + (y - 11f) * (y - 11f) <= 4.5f)
                        Put(x, y, key);
            for (int y = 5; y <= 9; y++)     // keyhole slot
                for (int x = 15; x <= 16; x++)
                    Put(x, y, key);

            tex.SetPixels(px);
            tex.Apply();
            return Sprite.Create(tex, new Rect(0, 0, S, S), new Vector2(0.5f, 0.5f), S);
        }

        // TMP draws its sprites by inline tag; plain text stands in when no padlock sprite is found.
        private static string LockedIcon { get { return _lockedIcon ?? (_lockedIcon = Icon("locked", "lockedWithKey") ?? "[L]"); } }
        /// <summary>
        /// The lookup result is cached, so a sprite asset installed later is not picked up.
        /// </summary>
        private static string UnlockedIcon { get { return _unlockedIcon ?? (_unlockedIcon = Icon("unlock", "unlocked", "openLock") ?? "[ ]"); } }

        /// <summary>
        /// Searches the default sprite asset, then its non-null fallbacks. The first listed name
        /// found anywhere wins; null when none match or there is no default asset.
        /// </summary>
        private static string Icon(params string[] names)
        {
            var defaultAsset = TMP_Settings.defaultSpriteAsset;
            if (defaultAsset == null) return null;

            var assets = new List<TMP_SpriteAsset> { defaultAsset };
            if (defaultAsset.fallbackSpriteAssets != null)
                assets.AddRange(defaultAsset.fallbackSpriteAssets.Where(a => a != null));

            foreach (string name in names)
                if (assets.Any(a => a.GetSpriteIndexFromName(name) >= 0))
                    return "<sprite name=\"" + name + "\">";

            return null;
        }

        // Clones "Take all" rather than building a button from scratch: its size, anchors and the
        // backing behind its label are all there, and it's the panel's own convention.
        private static void CreateButton(InventoryGui gui)
        {
            Button takeAll = gui.m_takeAllButton;
            if (takeAll == null) return;

            // Same parent with local values kept, so the clone starts exactly on top of Take all
            // until it is moved below.
            GameObject go = UnityEngine.Object.Instantiate(takeAll.gameObject, takeAll.transform.parent, false);
            go.name = "dsort_LockButton";

            _button = go.GetComponent<Button>();
            // The clone still carries the original's OnClick, which would also run "Take all".
            _button.onClick = new Button.ButtonClickedEvent();
            _button.onClick.AddListener(OnClick);

            // Hide the clone's label; the padlock takes its place.
            foreach (TMP_Text text in go.GetComponentsInChildren<TMP_Text>(true))
                text.gameObject.SetActive(false);

            _lockedSprite = MakePadlock(true);
            _unlockedSprite = MakePadlock(false);
            var iconGo = new GameObject("dsort_LockIcon", typeof(RectTransform), typeof(Image));
            iconGo.transform.SetParent(go.transform, false);
            RectTransform icon = (RectTransform)iconGo.transform;
            icon.anchorMin = icon.anchorMax = new Vector2(0.5f, 0.5f);
            icon.pivot = new Vector2(0.5f, 0.5f);
            icon.anchoredPosition = Vector2.zero;
            _icon = iconGo.GetComponent<Image>();
            _icon.preserveAspect = true;
            // Without this the image would take the clicks meant for the button.
            _icon.raycastTarget = false;   // the clicks belong to the button behind it
            _icon.sprite = _unlockedSprite;

            // In the same row, just to the right of Take all, roughly square so it reads as
            // Take all's companion rather than second in line.
            RectTransform src = (RectTransform)takeAll.transform;
            RectTransform dst = (RectTransform)go.transform;
            // 46 is used when the rect has no height yet, for example before layout has run. With
            // side 46 the button is 52.9 wide and the icon 32.2 square.
            float side = src.rect.height > 1f ? src.rect.height : 46f;
            dst.sizeDelta = new Vector2(side * 1.15f, src.sizeDelta.y);
            // Right edge of Take all, plus the part of the new button left of its pivot, plus an
            // 8-pixel gap. With pivots of 0.5 and Take all 100 wide: 50 + 26.45 + 8.
            dst.anchoredPosition = src.anchoredPosition
                + new Vector2(src.rect.width * (1f - src.pivot.x) + dst.sizeDelta.x * dst.pivot.x + 8f, 0f);
            icon.sizeDelta = new Vector2(side * 0.7f, side * 0.7f);

            // Null never equals a bool, so the next Update always sets the sprite.
            _shownLocked = null;
        }

        private static void OnClick()
        {
            Container c = InventoryGui.instance != null ? CurrentContainer(InventoryGui.instance) : null;
            if (c == null) return;

            // Toggles the stored state rather than the shown one, so a stale icon cannot invert
            // the action.
            bool locked = !IsLocked(c);
            int n = SetLocked(c, locked);
            // Forces Update to redraw the icon for the new state.
            _shownLocked = null;

            Player.m_localPlayer?.Message(MessageHud.MessageType.Center, locked
                ? (n == 0 ? "Locked (empty): the dvergr won't put anything here"
                          : string.Format("Locked: the dvergr keeps {0} item type{1} here", n, n == 1 ? "" : "s"))
                : "Unlocked: back to automatic sorting");
        }

        [HarmonyPatch(typeof(Container), "GetHoverText")]
        private static class Container_GetHoverText
        {
            private static void Postfix(Container __instance, ref string __result)
            {
                if (!IsLocked(__instance)) return;

                List<string> filter = Filter(__instance).Select(Localization.L).ToList();
                // At most four names are shown. Six kept types read "a, b, c, d +2".
                string names = filter.Count <= 4
                    ? string.Join(", ", filter)
                    : string.Join(", ", filter.Take(4)) + string.Format(" +{0}", filter.Count - 4);

                __result += "\n<color=orange>Locked. Sorted here: "
                    + (filter.Count == 0 ? "nothing" : names) + "</color>";
            }
        }

        [HarmonyPatch(typeof(InventoryGui), "Awake")]
        private static class InventoryGui_Awake
        {
            private static void Postfix(InventoryGui __instance)
            {
                // A failure only logs; _button stays null and the Update patch then does nothing.
                try { CreateButton(__instance); }
                catch (Exception ex) { DvergrSorterPlugin.Log.LogError("Couldn't add the lock button: " + ex); }
            }
        }

        [HarmonyPatch(typeof(InventoryGui), "Update")]
        private static class InventoryGui_Update
        {
            private static void Postfix(InventoryGui __instance)
            {
                if (_button == null) return;

                Container c = CurrentContainer(__instance);

                // A payment chest close by is what makes sorting possible at all.
                // Checked once per container, not every frame.
                if (c != _rangeCheckedFor)
                {
                    _rangeCheckedFor = c;
                    _inRange = c != null && SortingBell.AnyPaymentChestNear(c.transform.position);
                }

                // Our own chests only, and only with a payment chest in reach.
                bool show = c != null && _inRange && __instance.IsContainerOpen()
                    && c.GetComponent<Piece>() != null;   // the player's own, not a boss/dungeon chest

                if (_button.gameObject.activeSelf != show) _button.gameObject.SetActive(show);
                // Cleared so that reopening the same chest redraws its icon.
                if (!show) { _shownFor = null; return; }

                bool locked = IsLocked(c);
                // Sets the sprite only when the chest or its lock state changes.
                if (_shownLocked == locked && _shownFor == c) return;
                _shownLocked = locked;
                _shownFor = c;
                if (_icon != null) _icon.sprite = locked ? _lockedSprite : _unlockedSprite;
            }
        }
    }
}
