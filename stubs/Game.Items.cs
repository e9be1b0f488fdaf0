// Stand-in for the game's items: the item database, dropped items, item data and inventories.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();
    /// <summary>The hammer's build list as the build menu last read it; cleared, it is read again.</summary>
    List<Piece> m_buildPieces = new List<Piece>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Awake() => instance = this;

    public GameObject GetItemPrefab(string name) => m_items.FirstOrDefault(i => i.name == name);
    public GameObject GetItemPrefab(int hash) => m_items.FirstOrDefault(i => i.name.GetStableHashCode() == hash);
    public GameObject GetItemPrefab(ItemDrop.ItemData.SharedData shared)
        => m_items.FirstOrDefault(i => i.GetComponent<ItemDrop>().m_itemData.m_shared.m_name == shared.m_name);

    internal List<Piece> BuildPieces(PieceTable table)
    {
        if (m_buildPieces.Count == 0) m_buildPieces.AddRange(table.m_pieces.Select(p => p.GetComponent<Piece>()));
        return m_buildPieces;
    }
}

public class PieceTable : MonoBehaviour
{
    public List<GameObject> m_pieces = new List<GameObject>();
}

public class ItemDrop : MonoBehaviour, Hoverable
{
    public ItemData m_itemData = new ItemData();

    void Awake()
    {
        if (m_itemData.m_dropPrefab == null && ObjectDB.instance != null)
            m_itemData.m_dropPrefab = ObjectDB.instance.GetItemPrefab(ZNetView.PrefabName(gameObject));
    }

    public string GetHoverText() => Localization.instance.Localize(m_itemData.m_shared.m_name) + (m_itemData.m_stack > 1 ? " x" + m_itemData.m_stack : "");
    public string GetHoverName() => m_itemData.m_shared.m_name;

    /// <summary>Puts a pickable stack of the item on the ground below the point.</summary>
    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        if (Physics.Raycast(position, Vector3.down, out RaycastHit ground, 10f, LayerMask.GetMask("terrain", "piece"))) position = ground.point;
        ItemDrop drop = Instantiate(item.m_dropPrefab, position, rotation).GetComponent<ItemDrop>();
        drop.m_itemData = item.Clone();
        drop.m_itemData.m_stack = amount;
        drop.m_itemData.m_equipped = false;
        return drop;
    }

    [Serializable]
    public class ItemData
    {
        public enum ItemType
        {
            None, Material, Consumable, OneHandedWeapon, Bow, Shield, Helmet, Chest, Ammo, Customization, Legs, Hands,
            Trophy, TwoHandedWeapon, Torch, Misc, Shoulder, Utility, Tool, Attach_Atgeir, Fish, TwoHandedWeaponLeft,
            AmmoNonEquipable, Trinket
        }

        [Serializable]
        public class SharedData
        {
            public string m_name = "";
            public ItemType m_itemType = ItemType.Misc;
            public int m_maxStackSize = 1;
            public PieceTable m_buildPieces;
        }

        public SharedData m_shared = new SharedData();
        public int m_stack = 1;
        public int m_quality = 1;
        public int m_worldLevel;
        public bool m_equipped;
        public GameObject m_dropPrefab;

        public ItemData Clone() => (ItemData)MemberwiseClone();

        internal bool StacksWith(ItemData o)
            => o.m_shared.m_name == m_shared.m_name && o.m_quality == m_quality && o.m_worldLevel == m_worldLevel;
    }
}

/// <summary>Width x height slots, a stack a slot; stacks of one name, quality and world level fill up to the item's max.</summary>
public class Inventory
{
    readonly string m_name;
    readonly int m_width, m_height;
    /// <summary>
    /// Items here have no grid position: each entry takes one slot, and free room is the slot count
    /// less the entries, whereas the game's item data places each stack at a position in the grid.
    /// </summary>
    readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();

    public Inventory(string name, Sprite bkg, int w, int h)
    {
        m_name = name;
        m_width = w;
        m_height = h;
    }

    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
    public int NrOfItems() => m_inventory.Count;
    public int GetEmptySlots() => m_width * m_height - m_inventory.Count;

    public bool CanAddItem(ItemDrop.ItemData item, int stack = -1)
    {
        if (stack < 0) stack = item.m_stack;
        int max = item.m_shared.m_maxStackSize;
        int room = m_inventory.Where(i => i.StacksWith(item)).Sum(i => Math.Max(0, max - i.m_stack)) + GetEmptySlots() * max;
        return room >= stack;
    }

    public bool AddItem(ItemDrop.ItemData item)
    {
        if (!CanAddItem(item)) return false;
        int left = item.m_stack;
        foreach (ItemDrop.ItemData i in m_inventory.Where(i => i.StacksWith(item)))
        {
            int put = Math.Min(left, item.m_shared.m_maxStackSize - i.m_stack);
            if (put <= 0) continue;
            i.m_stack += put;
            left -= put;
        }
        while (left > 0)
        {
            ItemDrop.ItemData slot = item.Clone();
            slot.m_stack = Math.Min(left, item.m_shared.m_maxStackSize);
            left -= slot.m_stack;
            m_inventory.Add(slot);
        }
        return true;
    }

    public bool RemoveItem(ItemDrop.ItemData item) => m_inventory.Remove(item);

    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (!m_inventory.Contains(item) || amount > item.m_stack) return false;
        item.m_stack -= amount;
        if (item.m_stack <= 0) m_inventory.Remove(item);
        return true;
    }

    public void RemoveItem(string name, int amount, int itemQuality = -1, bool worldLevelBased = true)
    {
        foreach (ItemDrop.ItemData i in m_inventory.Where(i => i.m_shared.m_name == name && (itemQuality < 0 || i.m_quality == itemQuality)).ToList())
        {
            int take = Math.Min(amount, i.m_stack);
            RemoveItem(i, take);
            amount -= take;
            if (amount <= 0) break;
        }
    }

    public int CountItems(string name) => m_inventory.Where(i => i.m_shared.m_name == name).Sum(i => i.m_stack);

    public void RemoveAll() => m_inventory.Clear();

    /// <summary>
    /// Each item writes only its prefab name, stack, quality and world level, with no version
    /// number first, so these bytes are not the game's inventory save, which also keeps durability,
    /// grid position and more; Load reads back just this layout.
    /// </summary>
    public void Save(ZPackage pkg)
    {
        pkg.Write(m_inventory.Count);
        foreach (ItemDrop.ItemData i in m_inventory)
        {
            pkg.Write(i.m_dropPrefab != null ? i.m_dropPrefab.name : "");
            pkg.Write(i.m_stack);
            pkg.Write(i.m_quality);
            pkg.Write(i.m_worldLevel);
        }
    }

    /// <summary>Items are made anew from their prefabs in the item database; unknown ones are lost.</summary>
    public void Load(ZPackage pkg)
    {
        int n = pkg.ReadInt();
        for (int k = 0; k < n; k++)
        {
            string prefab = pkg.ReadString();
            int stack = pkg.ReadInt(), quality = pkg.ReadInt(), worldLevel = pkg.ReadInt();
            GameObject p = ObjectDB.instance?.GetItemPrefab(prefab);
            if (p == null) continue;
            ItemDrop.ItemData item = p.GetComponent<ItemDrop>().m_itemData.Clone();
            item.m_stack = stack;
            item.m_quality = quality;
            item.m_worldLevel = worldLevel;
            item.m_dropPrefab = p;
            m_inventory.Add(item);
        }
    }
}
