// Stand-in for the game's screens: NPC speech, centre messages, the inventory panel that shows one
// container, the console with its commands, and the word table of each language.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class Chat : MonoBehaviour
{
    public static Chat instance;

    void Awake() => instance = this;

    /// <summary>
    /// Prints the speaker and the text at once and ignores the offset, cull distance, time to live,
    /// topic and size, whereas the game shows the text floating above the talker for a while.
    /// </summary>
    public void SetNpcText(GameObject talker, Vector3 offset, float cullDistance, float ttl, string topic, string text, bool large)
    {
        string name = talker.GetComponent<Character>()?.m_name ?? talker.name;
        Game.Print(Localization.instance.Localize(name) + ": " + Localization.instance.Localize(text));
    }
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }

    public static MessageHud instance;

    void Awake() => instance = this;

    /// <summary>
    /// Prints the message at once, tagged with its type, instead of showing it on screen as the
    /// game does.
    /// </summary>
    public void ShowMessage(MessageType type, string text) => Game.Print("[" + type + "] " + Localization.instance.Localize(text));
}

public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;
    public RectTransform m_container;
    public Button m_takeAllButton;
    Container m_currentContainer;

    /// <summary>Builds the container panel (hidden) with its "Take all" button.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    void Awake()
    {
        instance = this;
        var panel = new GameObject("Container", typeof(RectTransform));
        panel.transform.SetParent(transform, false);
        panel.SetActive(false);
        m_container = (RectTransform)panel.transform;
        var take = new GameObject("TakeAll", typeof(RectTransform), typeof(Button));
        take.transform.SetParent(panel.transform, false);
        var rect = (RectTransform)take.transform;
        rect.sizeDelta = new Vector2(100f, 46f);
        rect.anchoredPosition = new Vector2(300f, -200f);
        var label = new GameObject("Text", typeof(RectTransform), typeof(TextMeshProUGUI));
        label.GetComponent<TMP_Text>().text = "$inventory_takeall";
        label.transform.SetParent(take.transform, false);
        m_takeAllButton = take.GetComponent<Button>();
        m_takeAllButton.onClick.AddListener(TakeAll);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Update()
    {
        if (m_currentContainer == null && m_container.gameObject.activeSelf) Hide();
    }

    public bool IsContainerOpen() => m_currentContainer != null;

    public void Show(Container container)
    {
        Hide();
        m_currentContainer = container;
        container.SetInUse(true);
        m_container.gameObject.SetActive(true);
    }

    public void Hide()
    {
        if (m_currentContainer != null) m_currentContainer.SetInUse(false);
        m_currentContainer = null;
        m_container.gameObject.SetActive(false);
    }

    void TakeAll()
    {
        Inventory into = Player.m_localPlayer.GetInventory();
        foreach (ItemDrop.ItemData item in m_currentContainer.GetInventory().GetAllItems().ToList())
            if (into.AddItem(item.Clone())) m_currentContainer.GetInventory().RemoveItem(item);
    }
}

public class Terminal : MonoBehaviour
{
    public delegate void ConsoleEvent(ConsoleEventArgs args);

    public class ConsoleEventArgs
    {
        public string[] Args;
        public Terminal Context;
    }

    public class ConsoleCommand
    {
        public string Command;
        public string Description;
        readonly ConsoleEvent m_action;

        public ConsoleCommand(string command, string description, ConsoleEvent action)
        {
            Command = command;
            Description = description;
            m_action = action;
            commands[command.ToLowerInvariant()] = this;
        }

        internal void Run(ConsoleEventArgs args) => m_action(args);
    }

    public static readonly Dictionary<string, ConsoleCommand> commands = new Dictionary<string, ConsoleCommand>();
    public static Terminal instance;

    void Awake()
    {
        instance = this;
        InitTerminal();
    }

    /// <summary>The game's own commands.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void InitTerminal()
    {
        _ = new ConsoleCommand("help", "lists the commands",
            args => { foreach (ConsoleCommand c in commands.Values.OrderBy(c => c.Command)) args.Context.AddString(c.Command + " " + c.Description); });
        _ = new ConsoleCommand("language", "[name] - sets the language of the texts",
            args => Localization.instance.SetupLanguage(args.Args.Length > 1 ? args.Args[1] : "English"));
    }

    public void AddString(string text) => Game.Print(text);

    public void TryRunCommand(string text)
    {
        string[] args = text.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (args.Length == 0) return;
        if (commands.TryGetValue(args[0].ToLowerInvariant(), out ConsoleCommand c))
            c.Run(new ConsoleEventArgs { Args = args, Context = this });
        else AddString("Unknown command " + args[0]);
    }
}

/// <summary>
/// A $word that the table lacks is left as written in this stub, whereas the game shows the bare
/// word in square brackets.
/// </summary>
public class Localization
{
    static Localization m_instance;
    public static Localization instance => m_instance;
    readonly Dictionary<string, string> m_translations = new Dictionary<string, string>();

    /// <summary>The game's own words, by language: "word=text" a line.</summary>
    static readonly Dictionary<string, string> Words = new Dictionary<string, string>
    {
        ["English"] = "KEY_Use=E\npiece_container_open=Open\npiece_container_empty=Empty\ninventory_takeall=Take all\n"
            + "msg_cantopen=You can't open this\nmsg_privatezone=This is a private area\nmsg_door_needkey=You need a key\n"
            + "piece_door_open=Open\npiece_door_closed=Closed\npiece_guardstone_noaccess=No access\n"
            + "item_wood=Wood\nitem_stone=Stone\nitem_resin=Resin\nitem_flint=Flint\nitem_coins=Coins\nitem_copper=Copper\n"
            + "item_copperore=Copper ore\nitem_bronze=Bronze\nitem_iron=Iron\nitem_yggdrasilwood=Yggdrasil wood\n"
            + "item_blackmarble=Black marble\nitem_deerhide=Deer hide\nitem_leatherscraps=Leather scraps\n"
            + "item_bonefragments=Bone fragments\nitem_raspberries=Raspberries\nitem_mead_hp_minor=Minor healing mead\n"
            + "item_club=Club\nitem_chest_leather=Leather tunic\nitem_trophy_deer=Deer trophy\nitem_hammer=Hammer\n"
            + "piece_chest_wood=Chest\npiece_chestprivate=Personal chest\npiece_workbench=Workbench\npiece_blackforge=Black forge\n"
            + "piece_woodwall=Wood wall\npiece_wooddoor=Wood door\npiece_sign=Sign\npiece_guardstone=Ward\npiece_tombstone=Tombstone\n"
            + "tool_cart=Cart\nship_karve=Karve\nenemy_dverger=Dvergr\nplayer=Player",
        ["German"] = "KEY_Use=E\npiece_container_open=Öffnen\npiece_container_empty=Leer\ninventory_takeall=Alles nehmen\n"
            + "msg_cantopen=Das kannst du nicht öffnen\nmsg_privatezone=Das ist ein privater Bereich\nmsg_door_needkey=Du brauchst einen Schlüssel\n"
            + "piece_door_open=Offen\npiece_door_closed=Geschlossen\npiece_guardstone_noaccess=Kein Zugang\n"
            + "item_wood=Holz\nitem_stone=Stein\nitem_resin=Harz\nitem_flint=Feuerstein\nitem_coins=Münzen\nitem_copper=Kupfer\n"
            + "item_copperore=Kupfererz\nitem_bronze=Bronze\nitem_iron=Eisen\nitem_yggdrasilwood=Yggdrasilholz\n"
            + "item_blackmarble=Schwarzer Marmor\nitem_deerhide=Hirschleder\nitem_leatherscraps=Lederfetzen\n"
            + "item_bonefragments=Knochenfragmente\nitem_raspberries=Himbeeren\nitem_mead_hp_minor=Kleiner Heilmet\n"
            + "item_club=Keule\nitem_chest_leather=Lederwams\nitem_trophy_deer=Hirschtrophäe\nitem_hammer=Hammer\n"
            + "piece_chest_wood=Truhe\npiece_chestprivate=Persönliche Truhe\npiece_workbench=Werkbank\npiece_blackforge=Schwarze Schmiede\n"
            + "piece_woodwall=Holzwand\npiece_wooddoor=Holztür\npiece_sign=Schild\npiece_guardstone=Schutzstein\npiece_tombstone=Grabstein\n"
            + "tool_cart=Karren\nship_karve=Karve\nenemy_dverger=Dvergr\nplayer=Spieler",
    };

    internal static void Create(string language)
    {
        m_instance = new Localization();
        m_instance.SetupLanguage(language);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool SetupLanguage(string language)
    {
        if (!Words.TryGetValue(language, out string words)) return false;
        m_translations.Clear();
        foreach (string line in words.Split('\n'))
        {
            int eq = line.IndexOf('=');
            AddWord(line.Substring(0, eq), line.Substring(eq + 1));
        }
        Game.Print("Language: " + language);
        return true;
    }

    void AddWord(string key, string text) => m_translations[key] = text;

    /// <summary>Replaces each $word that the table knows.</summary>
    public string Localize(string text)
        => Regex.Replace(text ?? "", @"\$([A-Za-z0-9_]+)", m => m_translations.TryGetValue(m.Groups[1].Value, out string t) ? t : m.Value);
}
