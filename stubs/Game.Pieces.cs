// Stand-in for the game's pieces: building pieces, chests, stations, wards, signs, doors, carts,
// ships and tombstones, and the interfaces for what a player can hover and use.
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public interface Hoverable
{
    string GetHoverText();
    string GetHoverName();
}

public interface Interactable
{
    bool Interact(Humanoid user, bool hold, bool alt);
    bool UseItem(Humanoid user, ItemDrop.ItemData item);
}

[Serializable]
public class EffectList { }

public class Piece : MonoBehaviour
{
    public enum PieceCategory { Misc, Crafting, BuildingWorkbench, Furniture }

    [Flags]
    public enum UsageTagFlags { None = 0, Detachment = 1, HideFromHammerUI = 2 }

    [Serializable]
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public bool m_recover = true;
    }

    public string m_name = "";
    public string m_description = "";
    public PieceCategory m_category;
    public UsageTagFlags m_usage;
    public bool m_canBeRemoved = true;
    public Sprite m_icon;
    public EffectList m_placeEffect = new EffectList();
    public bool m_groundPiece;
    public bool m_groundOnly;
    public CraftingStation m_craftingStation;
    public Requirement[] m_resources = new Requirement[0];

    ZNetView View => GetComponent<ZNetView>();
    public long GetCreator() => View != null && View.IsValid() ? View.GetZDO().GetLong("creator") : 0L;
    public void SetCreator(long id) { if (View != null && View.IsValid()) View.GetZDO().Set("creator", id); }
}

public class CraftingStation : MonoBehaviour
{
    public string m_name = "";
    public float m_rangeBuild = 20f;

    public static bool HaveBuildStationInRange(string name, Vector3 point)
        => FindObjectsByType<CraftingStation>(FindObjectsSortMode.None)
            .Any(s => s.m_name == name && Vector3.Distance(s.transform.position, point) <= s.m_rangeBuild);
}

public class Container : MonoBehaviour, Hoverable, Interactable
{
    public enum PrivacySetting { Private, Group, Public }

    public string m_name = "Container";
    public int m_width = 3;
    public int m_height = 2;
    public PrivacySetting m_privacy = PrivacySetting.Public;
    public Vagon m_wagon;

    ZNetView m_nview;
    Inventory m_inventory;
    bool m_inUse;

    void Awake()
    {
        m_nview = GetComponentInParent<ZNetView>();
        // The inventory lives only in this component and is never written to the ZDO, unlike the
        // game's chests, which save their items in their ZDO so they are kept with the world.
        m_inventory = new Inventory(m_name, null, m_width, m_height);
    }

    public Inventory GetInventory() => m_inventory;
    public bool IsInUse() => m_inUse;
    public void SetInUse(bool inUse) => m_inUse = inUse;

    bool CheckAccess(long playerID)
    {
        Piece piece = GetComponent<Piece>();
        return m_privacy != PrivacySetting.Private || (piece != null && piece.GetCreator() == playerID);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText()
        => Localization.instance.Localize(m_name + " ( " + (m_inventory.NrOfItems() == 0 ? "$piece_container_empty" : m_inventory.NrOfItems() + " stacks")
            + " )\n[<color=yellow><b>$KEY_Use</b></color>] $piece_container_open");

    public string GetHoverName() => m_name;

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold) return false;
        if (user is Player p && !CheckAccess(p.GetPlayerID()))
        {
            user.Message(MessageHud.MessageType.Center, "$msg_cantopen");
            return true;
        }
        if (!PrivateArea.CheckAccess(transform.position))
        {
            user.Message(MessageHud.MessageType.Center, "$msg_privatezone");
            return true;
        }
        InventoryGui.instance.Show(this);
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}

public class PrivateArea : MonoBehaviour, Hoverable
{
    public float m_radius = 10f;
    public bool m_enabled = true;

    /// <summary>
    /// Only the ward's creator has access here; the game's wards also admit the players on their
    /// permitted list.
    /// </summary>
    bool HaveAccess(long playerID) => GetComponent<Piece>()?.GetCreator() == playerID;

    /// <summary>False inside an active ward of someone else.</summary>
    public static bool CheckAccess(Vector3 point, float radius = 0f, bool flash = true, bool wardCheck = false)
    {
        long id = Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerID() : 0L;
        return !FindObjectsByType<PrivateArea>(FindObjectsSortMode.None)
            .Any(w => w.m_enabled && Vector3.Distance(w.transform.position, point) <= w.m_radius + radius && !w.HaveAccess(id));
    }

    public string GetHoverText() => Localization.instance.Localize("$piece_guardstone" + (HaveAccess(Player.m_localPlayer?.GetPlayerID() ?? 0) ? "" : " ( $piece_guardstone_noaccess )"));
    public string GetHoverName() => "$piece_guardstone";
}

public class Sign : MonoBehaviour, Hoverable
{
    ZNetView View => GetComponent<ZNetView>();
    public string GetText() => View.GetZDO().GetString("text", "");
    public void SetText(string text) => View.GetZDO().Set("text", text);
    public string GetHoverText() => "\"" + GetText() + "\"";
    public string GetHoverName() => "$piece_sign";
}

/// <summary>Use opens and closes it (ZDO "state", 0 = closed); a closed door's collider blocks the way.</summary>
public class Door : MonoBehaviour, Hoverable, Interactable
{
    public string m_name = "$piece_wooddoor";
    public ItemDrop m_keyItem;

    ZNetView View => GetComponent<ZNetView>();
    int State => View != null && View.IsValid() ? View.GetZDO().GetInt("state") : 0;

    void Update()
    {
        foreach (Collider c in GetComponentsInChildren<Collider>(true)) c.enabled = State == 0;
    }

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || !View.IsValid()) return false;
        if (m_keyItem != null && user.GetInventory().CountItems(m_keyItem.m_itemData.m_shared.m_name) == 0)
        {
            user.Message(MessageHud.MessageType.Center, "$msg_door_needkey");
            return true;
        }
        // Opening always writes 1 here, while the game's doors store 1 or -1 by the side they are
        // opened from.
        View.GetZDO().Set("state", State == 0 ? 1 : 0);
        Update();
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
    public string GetHoverText() => Localization.instance.Localize(m_name + (State == 0 ? " ( $piece_door_closed )" : " ( $piece_door_open )"));
    public string GetHoverName() => m_name;
}

public class Vagon : MonoBehaviour { }

public class Ship : MonoBehaviour { }

public class TombStone : MonoBehaviour { }

public class CharacterDrop : MonoBehaviour { }

public class NpcTalk : MonoBehaviour { }
