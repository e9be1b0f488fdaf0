// Stand-in for the game's content, as plain data: items, building pieces, a cart, a ship, a tombstone,
// the player and the Dverger. The prefabs wait asleep under an inactive holder, as assets do.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Type = ItemDrop.ItemData.ItemType;

internal class Content
{
    public readonly List<GameObject> Items = new List<GameObject>();
    public readonly List<GameObject> Others = new List<GameObject>();
    Transform m_holder;

    static readonly int PieceLayer = LayerMask.NameToLayer("piece");

    internal static Content Make(Transform holder)
    {
        var c = new Content { m_holder = holder };
        foreach (string line in ("Wood wood Material 50|Stone stone Material 50|Resin resin Material 50|Flint flint Material 50|"
            + "Coins coins Material 999|Copper copper Material 30|CopperOre copperore Material 30|Bronze bronze Material 30|"
            + "Iron iron Material 30|YggdrasilWood yggdrasilwood Material 50|BlackMarble blackmarble Material 50|"
            + "DeerHide deerhide Material 50|LeatherScraps leatherscraps Material 50|BoneFragments bonefragments Material 50|"
            + "Raspberry raspberries Consumable 50|MeadHealthMinor mead_hp_minor Consumable 10|Club club OneHandedWeapon 1|"
            + "ArmorLeatherChest chest_leather Chest 1|TrophyDeer trophy_deer Trophy 20|Hammer hammer Tool 1").Split('|'))
        {
            string[] f = line.Split(' ');
            c.Item(f[0], "$item_" + f[1], Enum.Parse<Type>(f[2]), int.Parse(f[3]));
        }
        ItemDrop wood = c.Res("Wood"), copper = c.Res("Copper"), stone = c.Res("Stone");

        GameObject bench = c.Make("piece_workbench", "$piece_workbench", new Vector3(2f, 1f, 1f), PieceLayer, typeof(CraftingStation));
        bench.GetComponent<CraftingStation>().m_name = "$piece_workbench";
        c.Cost(bench, null, (wood, 10));
        CraftingStation workbench = bench.GetComponent<CraftingStation>();
        GameObject forge = c.Make("piece_blackforge", "$piece_blackforge", new Vector3(2f, 2f, 1.5f), PieceLayer, typeof(CraftingStation));
        forge.GetComponent<CraftingStation>().m_name = "$piece_blackforge";
        c.Cost(forge, workbench, (copper, 10), (stone, 10));

        GameObject chest = c.Make("piece_chest_wood", "$piece_chest_wood", new Vector3(1.5f, 1f, 0.8f), PieceLayer, typeof(Container));
        Storage(chest, "$piece_chest_wood", 5, 2);
        c.Cost(chest, workbench, (wood, 10));
        GameObject privateChest = c.Make("piece_chest_private", "$piece_chestprivate", new Vector3(1f, 1f, 0.6f), PieceLayer, typeof(Container));
        Storage(privateChest, "$piece_chestprivate", 3, 2).m_privacy = Container.PrivacySetting.Private;
        c.Cost(privateChest, workbench, (wood, 10));
        c.Cost(c.Make("wood_wall", "$piece_woodwall", new Vector3(2f, 2f, 0.2f), PieceLayer), workbench, (wood, 2));
        GameObject door = c.Make("wood_door", "$piece_wooddoor", Vector3.zero, PieceLayer, typeof(Door));
        Box(Child(door, "door"), new Vector3(2f, 2f, 0.2f), PieceLayer);
        c.Cost(door, workbench, (wood, 4));
        c.Cost(c.Make("sign", "$piece_sign", new Vector3(0.8f, 1.2f, 0.1f), PieceLayer, typeof(Sign)), workbench, (wood, 1));
        c.Cost(c.Make("guard_stone", "$piece_guardstone", new Vector3(0.5f, 1.5f, 0.5f), PieceLayer, typeof(PrivateArea)), workbench, (wood, 5), (stone, 5));
        c.Cost(c.Make("Player_tombstone", "$piece_tombstone", new Vector3(0.8f, 1f, 0.5f), PieceLayer, typeof(TombStone), typeof(Container)), null);
        Storage(c.Others.Last(), "$piece_tombstone", 8, 4);

        GameObject cart = c.Make("Cart", "$tool_cart", new Vector3(1.5f, 1f, 3f), LayerMask.NameToLayer("vehicle"), typeof(Vagon), typeof(Rigidbody), typeof(Container));
        Storage(cart, "$tool_cart", 6, 3).m_wagon = cart.GetComponent<Vagon>();
        GameObject ship = c.Make("Karve", null, new Vector3(2.5f, 1f, 8f), LayerMask.NameToLayer("vehicle"), typeof(Ship));
        GameObject hold = Child(ship, "piece_chest");
        hold.AddComponent<Piece>().m_name = "$piece_chest";
        Storage(hold.AddComponent<Container>(), "$ship_karve", 4, 2);

        Humanoid dverger = c.Creature("Dverger", "$enemy_dverger", Character.Faction.Dverger, typeof(Humanoid), typeof(MonsterAI), typeof(CharacterDrop), typeof(NpcTalk));
        dverger.m_defaultItems = new[] { c.Items.First(i => i.name == "Club") };
        c.Creature("Player", "$player", Character.Faction.Players, typeof(Player));

        GameObject table = Child(c.Items.First(i => i.name == "Hammer"), "_HammerPieceTable");
        table.AddComponent<PieceTable>().m_pieces = c.Others.Where(o => o.GetComponent<Piece>()?.m_resources.Length > 0).ToList();
        c.Items.First(i => i.name == "Hammer").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces = table.GetComponent<PieceTable>();
        return c;
    }

    /// <summary>A prefab under the inactive holder, so none of its components wakes.</summary>
    GameObject Asleep(string name, IEnumerable<System.Type> components)
    {
        var go = new GameObject(name);
        go.transform.SetParent(m_holder, false);
        foreach (System.Type t in components) go.AddComponent(t);
        return go;
    }

    static Container Storage(GameObject go, string name, int w, int h) => Storage(go.GetComponent<Container>(), name, w, h);

    static Container Storage(Container c, string name, int w, int h)
    {
        c.m_name = name;
        c.m_width = w;
        c.m_height = h;
        return c;
    }

    static GameObject Child(GameObject parent, string name)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent.transform, false);
        return go;
    }

    /// <summary>A box collider on the layer and a renderer of the same size, standing on the ground.</summary>
    static void Box(GameObject go, Vector3 size, int layer)
    {
        go.layer = layer;
        BoxCollider box = go.AddComponent<BoxCollider>();
        box.size = size;
        box.center = new Vector3(0f, size.y / 2f, 0f);
        MeshRenderer r = go.AddComponent<MeshRenderer>();
        r.m_localSize = size;
        r.m_localCenter = box.center;
    }

    GameObject Make(string prefab, string pieceName, Vector3 size, int layer, params System.Type[] components)
    {
        GameObject go = Asleep(prefab, new[] { typeof(ZNetView) }.Concat(pieceName != null ? new[] { typeof(Piece) } : new System.Type[0]).Concat(components));
        if (pieceName != null) go.GetComponent<Piece>().m_name = pieceName;
        if (size != Vector3.zero) Box(go, size, layer);
        Others.Add(go);
        return go;
    }

    void Cost(GameObject piece, CraftingStation station, params (ItemDrop Item, int Amount)[] cost)
    {
        Piece p = piece.GetComponent<Piece>();
        p.m_craftingStation = station;
        p.m_resources = cost.Select(c => new Piece.Requirement { m_resItem = c.Item, m_amount = c.Amount }).ToArray();
    }

    ItemDrop Res(string name) => Items.First(i => i.name == name).GetComponent<ItemDrop>();

    void Item(string prefab, string name, Type type, int maxStack)
    {
        GameObject go = Asleep(prefab, new[] { typeof(ZNetView), typeof(Rigidbody), typeof(ItemDrop) });
        Box(go, type == Type.Material ? new Vector3(0.4f, 0.3f, 1.2f) : new Vector3(0.3f, 0.3f, 0.5f), LayerMask.NameToLayer("item"));
        ItemDrop.ItemData.SharedData shared = go.GetComponent<ItemDrop>().m_itemData.m_shared;
        shared.m_name = name;
        shared.m_itemType = type;
        shared.m_maxStackSize = maxStack;
        go.GetComponent<ItemDrop>().m_itemData.m_dropPrefab = go;
        Items.Add(go);
    }

    Humanoid Creature(string prefab, string name, Character.Faction faction, params System.Type[] components)
    {
        GameObject go = Asleep(prefab, new[] { typeof(ZNetView), typeof(Rigidbody) }.Concat(components).Append(typeof(VisEquipment)));
        BoxCollider body = go.AddComponent<BoxCollider>();
        go.layer = LayerMask.NameToLayer("character");
        body.size = new Vector3(0.6f, 1.8f, 0.6f);
        body.center = new Vector3(0f, 0.9f, 0f);
        GameObject visual = Child(go, "Visual");
        visual.AddComponent<SkinnedMeshRenderer>().m_localSize = body.size;
        VisEquipment vis = go.GetComponent<VisEquipment>();
        vis.m_rightHand = Child(visual, "RightHand").transform;
        vis.m_rightHand.localPosition = new Vector3(0.4f, 1f, 0.2f);
        vis.m_leftHand = Child(visual, "LeftHand").transform;
        vis.m_leftHand.localPosition = new Vector3(-0.4f, 1f, 0.2f);
        Humanoid h = go.GetComponent<Humanoid>();
        h.m_name = name;
        h.m_faction = faction;
        Others.Add(go);
        return h;
    }
}
