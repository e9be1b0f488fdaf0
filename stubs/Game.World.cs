// Stand-in for the game itself: its start (the loader loads the plugins, then the world is made),
// its content as plain data, the frame step, and the player's actions that the example types.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using UnityEngine;
using UnityEngine.UI;

public class Game : MonoBehaviour
{
    public static bool isModded;
    public const float FrameSeconds = 0.05f;

    /// <summary>Every line the game has shown, in order.</summary>
    public static readonly List<string> Output = new List<string>();

    public static void Print(string line)
    {
        Output.Add(line);
        System.Console.WriteLine(line);
    }

    /// <summary>
    /// Ends any earlier world, loads the plugins of the assembly from GAMEFOLDER/BepInEx, then makes the
    /// world: language, item database, scene, inventory panel, console, ground, and the player at 0,0
    /// with a hammer.
    /// </summary>
    public static Player Launch(string gameFolder, Assembly plugins)
    {
        foreach (GameObject go in GameObject.Live.Where(g => g.transform.parent == null).ToList()) Destroy(go);
        Output.Clear();
        Time.time = 0f;
        // The engine's worker threads: work handed to other threads must not wait behind a frame loop
        // that itself runs on a pool thread (as under a test runner).
        System.Threading.ThreadPool.SetMinThreads(Math.Max(8, Environment.ProcessorCount * 2), 8);
        Chainloader.Load(gameFolder, plugins);

        Localization.Create("English");
        new ZDOMan();
        new GameObject("_ZNet", typeof(ZNet), typeof(Pathfinding), typeof(Chat), typeof(MessageHud));
        var holder = new GameObject("_GameContent");
        holder.SetActive(false);
        Content content = Content.Make(holder.transform);
        Wake<ObjectDB>("_ObjectDB", db => db.m_items = content.Items);
        Wake<ZNetScene>("_ZNetScene", scene => scene.m_prefabs = content.Items.Concat(content.Others).ToList());
        new GameObject("_GUI", typeof(InventoryGui));
        new GameObject("_Console", typeof(Terminal));
        var ground = new GameObject("Terrain", typeof(BoxCollider)) { layer = LayerMask.NameToLayer("terrain") };
        ground.GetComponent<BoxCollider>().center = new Vector3(0f, -0.5f, 0f);
        ground.GetComponent<BoxCollider>().size = new Vector3(4000f, 1f, 4000f);

        Player player = ZNetScene.instance.Spawn("Player", Vector3.zero, Quaternion.identity).GetComponent<Player>();
        Player.m_localPlayer = player;
        Give(player, "Hammer", 1);
        player.EquipItem(player.GetInventory().GetAllItems().Last(), false);
        return player;
    }

    static void Wake<T>(string name, Action<T> fill) where T : Component
    {
        var go = new GameObject(name);
        go.SetActive(false);
        fill(go.AddComponent<T>());
        go.SetActive(true);
    }

    /// <summary>
    /// One frame: Update of every active behaviour, the AI of every character, then walking. A frame
    /// lasts at least a millisecond, so work the game hands to other threads keeps pace with it.
    /// </summary>
    public static void Frame()
    {
        System.Threading.Thread.Sleep(1);
        // Unlike Unity, where Time.time and Time.deltaTime are read-only and the engine advances
        // them, this step sets both itself, adding 0.05 s a frame.
        Time.deltaTime = FrameSeconds;
        Time.time += FrameSeconds;
        // This loop sends only Update; Unity also calls FixedUpdate and LateUpdate, which this
        // step does not.
        foreach (MonoBehaviour b in FindObjectsByType<MonoBehaviour>(FindObjectsSortMode.None))
            if (b && b.enabled && b.gameObject.activeInHierarchy) Messages.Send(b, "Update");
        foreach (BaseAI ai in FindObjectsByType<BaseAI>(FindObjectsSortMode.None))
            if (ai && ai.enabled) ai.RunAI(FrameSeconds);
        foreach (Character c in FindObjectsByType<Character>(FindObjectsSortMode.None))
            if (c) c.PhysicsStep(FrameSeconds);
        foreach (ZNetView v in FindObjectsByType<ZNetView>(FindObjectsSortMode.None))
            if (v.IsValid()) v.GetZDO().SetPosition(v.transform.position);
    }

    public static void Run(float seconds)
    {
        for (float t = 0f; t < seconds - 1e-4f; t += FrameSeconds) Frame();
    }

    // ------------------------------------------------------------------ the player's actions

    static Player Me => Player.m_localPlayer;

    static Vector3 At(float x, float z) => new Vector3(x, 0f, z);

    /// <summary>The nearest active T within 3 m (on the ground plane) of x,z, leaving out the player.</summary>
    static T Nearest<T>(float x, float z) where T : class
        => FindObjectsByType<Component>(FindObjectsSortMode.None).OfType<T>()
            .Select(t => (t, d: Flat(((Component)(object)t).transform.position, At(x, z))))
            .Where(p => p.d <= 3f && !((Component)(object)p.t).transform.IsChildOf(Me.transform))
            .OrderBy(p => p.d).Select(p => p.t).FirstOrDefault();

    static float Flat(Vector3 a, Vector3 b) => new Vector2(a.x - b.x, a.z - b.z).magnitude;

    static GameObject ItemPrefab(string name)
        => ObjectDB.instance.m_items.FirstOrDefault(i => string.Equals(i.name, name, StringComparison.OrdinalIgnoreCase)
            || string.Equals(i.GetComponent<ItemDrop>().m_itemData.m_shared.m_name, "$item_" + name, StringComparison.OrdinalIgnoreCase));

    static bool Give(Humanoid to, string item, int amount) => Add(to.GetInventory(), item, amount);

    static bool Add(Inventory inv, string item, int amount)
    {
        GameObject prefab = ItemPrefab(item);
        if (prefab == null) { Print("No item " + item); return false; }
        ItemDrop.ItemData data = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
        data.m_dropPrefab = prefab;
        data.m_stack = amount;
        if (inv.AddItem(data)) return true;
        Print("No room for " + amount + " " + item);
        return false;
    }

    public static GameObject Spawn(string prefab, float x, float z, float angle = 0f)
    {
        GameObject go = ZNetScene.instance.Spawn(prefab, At(x, z), Quaternion.Euler(0f, angle, 0f));
        Print(go == null ? "No prefab " + prefab : "Placed " + prefab + " at " + x + "," + z);
        return go;
    }

    /// <summary>A piece the hammer menu shows: its station near, its cost taken from the player's inventory.</summary>
    public static GameObject Build(string prefab, float x, float z, float angle = 0f)
    {
        PieceTable table = Me.GetInventory().GetAllItems().Select(i => i.m_shared.m_buildPieces).FirstOrDefault(t => t != null);
        Piece piece = table == null ? null : ObjectDB.instance.BuildPieces(table).FirstOrDefault(p => p.name == prefab && (p.m_usage & Piece.UsageTagFlags.HideFromHammerUI) == 0);
        if (piece == null) { Print("The hammer has no " + prefab); return null; }
        // Unlike placing in the game, no ward, ground or overlap test is made here; only the
        // station range and the resources decide.
        if (piece.m_craftingStation != null && !CraftingStation.HaveBuildStationInRange(piece.m_craftingStation.m_name, At(x, z)))
        {
            Me.Message(MessageHud.MessageType.Center, "Requires " + piece.m_craftingStation.m_name + " nearby");
            return null;
        }
        foreach (Piece.Requirement r in piece.m_resources)
        {
            if (Me.GetInventory().CountItems(r.m_resItem.m_itemData.m_shared.m_name) >= r.m_amount) continue;
            Me.Message(MessageHud.MessageType.Center, "Missing " + r.m_amount + " " + r.m_resItem.m_itemData.m_shared.m_name);
            return null;
        }
        foreach (Piece.Requirement r in piece.m_resources) Me.GetInventory().RemoveItem(r.m_resItem.m_itemData.m_shared.m_name, r.m_amount);
        GameObject go = ZNetScene.instance.Spawn(prefab, At(x, z), Quaternion.Euler(0f, angle, 0f));
        go.GetComponent<Piece>().SetCreator(Me.GetPlayerID());
        Print("Built " + Localization.instance.Localize(piece.m_name) + " at " + x + "," + z);
        return go;
    }

    public static void Fill(float x, float z, IEnumerable<(string Item, int Amount)> items)
    {
        Container c = Nearest<Container>(x, z);
        if (c == null) { Print("No container there"); return; }
        foreach ((string item, int amount) in items) Add(c.GetInventory(), item, amount);
    }

    public static void Give(IEnumerable<(string Item, int Amount)> items)
    {
        foreach ((string item, int amount) in items) Give(Me, item, amount);
    }

    public static void PlaceSign(float x, float z, string text)
    {
        Spawn("sign", x, z)?.GetComponent<Sign>().SetText(text);
    }

    public static void Goto(float x, float z) => Me.transform.position = At(x, z);

    public static void Hover(float x, float z)
    {
        Hoverable h = Nearest<Hoverable>(x, z);
        Print(h == null ? "Nothing there" : Localization.instance.Localize(h.GetHoverText()));
    }

    public static void Interact(float x, float z)
    {
        Interactable i = Nearest<Interactable>(x, z);
        if (i == null) Print("Nothing to use there");
        else if (!i.Interact(Me, false, false)) Print("Nothing happens");
        Frame();
    }

    public static void Use(string item, float x, float z)
    {
        ItemDrop.ItemData data = Me.GetInventory().GetAllItems().FirstOrDefault(i =>
            string.Equals(i.m_dropPrefab?.name, item, StringComparison.OrdinalIgnoreCase)
            || string.Equals(i.m_shared.m_name, "$item_" + item, StringComparison.OrdinalIgnoreCase));
        Interactable target = Nearest<Interactable>(x, z);
        if (data == null) Print("You have no " + item);
        else if (target == null) Print("Nothing to use it on there");
        else if (!target.UseItem(Me, data)) Print("Nothing happens");
    }

    public static void Open(float x, float z)
    {
        Container c = Nearest<Container>(x, z);
        if (c == null) { Print("No container there"); return; }
        c.Interact(Me, false, false);
        Frame();
        if (InventoryGui.instance.IsContainerOpen()) ShowContainer(c);
    }

    public static void Close()
    {
        InventoryGui.instance.Hide();
        Frame();
    }

    public static void Click(string name)
    {
        Button b = FindObjectsByType<Button>(FindObjectsSortMode.None).FirstOrDefault(x => x.name == name);
        if (b == null || !b.Click()) { Print("No button " + name + " shown"); return; }
        Frame();
    }

    public static void Hit(float x, float z, float damage)
    {
        Character c = Nearest<Character>(x, z);
        if (c == null) { Print("Nobody there"); return; }
        c.Damage(new HitData { m_damage = damage });
        Print(Localization.instance.Localize(c.m_name) + (c ? " health " + c.GetHealth() : " died"));
    }

    public static void Remove(float x, float z)
    {
        Piece p = Nearest<Piece>(x, z);
        if (p == null || !p.m_canBeRemoved) { Print("No piece to remove there"); return; }
        Print("Removed " + Localization.instance.Localize(p.m_name));
        // No resources are given back here, whatever Requirement.m_recover says; the game drops a
        // removed piece's recoverable resources.
        ZNetScene.instance.Destroy(p.gameObject);
    }

    public static void Console(string text) => Terminal.instance.TryRunCommand(text);

    public static void Show(float x, float z)
    {
        Container c = Nearest<Container>(x, z);
        if (c == null) Print("No container there");
        else ShowContainer(c);
    }

    public static void ShowPlayer() => Print("Player: " + Items(Me.GetInventory()));

    static void ShowContainer(Container c)
        => Print(Localization.instance.Localize(c.m_name) + " at " + c.transform.position.ToString("F0") + ": " + Items(c.GetInventory()));

    static string Items(Inventory inv)
        => inv.NrOfItems() == 0 ? "empty" : string.Join(", ", inv.GetAllItems().Select(i => Localization.instance.Localize(i.m_shared.m_name) + " x" + i.m_stack));

    public static void List()
    {
        foreach (ZNetView v in FindObjectsByType<ZNetView>(FindObjectsSortMode.None).Where(v => v.IsValid()))
        {
            ItemDrop drop = v.GetComponent<ItemDrop>();
            Print(ZNetView.PrefabName(v.gameObject) + " at " + v.transform.position.ToString("F1")
                + (drop != null ? ": " + Localization.instance.Localize(drop.m_itemData.m_shared.m_name) + " x" + drop.m_itemData.m_stack : ""));
        }
    }
}
