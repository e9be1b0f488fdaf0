// Stand-in for the game's characters: health and damage, inventories and equipment, and an AI that
// walks at a walking pace (the navmesh walks straight) and goes for its enemies.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// Here a hit carries a single damage number, whereas the game splits damage by kind, such as
/// blunt, slash and fire, and GetTotalDamage adds those kinds up.
/// </summary>
public class HitData
{
    public float m_damage;
    public float GetTotalDamage() => m_damage;
}

public class Character : MonoBehaviour, Hoverable
{
    public enum Faction { Players, Dverger, ForestMonsters }

    public string m_name = "";
    public Faction m_faction = Faction.ForestMonsters;
    public float m_health = 100f;
    public float m_walkSpeed = 2f;
    public float m_runSpeed = 5f;
    public float m_turnSpeed = 300f;

    protected ZNetView m_nview;
    Vector3 m_moveDir;
    bool m_run;

    /// <summary>The layers that stop a walking character.</summary>
    static readonly int SolidMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "vehicle");
    static readonly int GroundMask = SolidMask | LayerMask.GetMask("terrain");

    protected virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }

    public float GetHealth() => m_nview.IsValid() ? m_nview.GetZDO().GetFloat("health", m_health) : m_health;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit)
    {
        if (!m_nview.IsValid()) return;
        float health = GetHealth() - hit.GetTotalDamage();
        m_nview.GetZDO().Set("health", health);
        if (health <= 0f) ZNetScene.instance.Destroy(gameObject);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText() => Localization.instance.Localize(m_name);

    public string GetHoverName() => m_name;

    public virtual void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null) { }

    /// <summary>
    /// Always true in this stub, whereas the game reports whether the character actually touches
    /// the ground.
    /// </summary>
    public bool IsOnGround() => true;

    /// <summary>
    /// Does nothing in this stub, whereas in the game the character jumps.
    /// </summary>
    public void Jump(bool force = false) { }

    internal void SetMoveDir(Vector3 dir, bool run)
    {
        m_moveDir = dir;
        m_run = run;
    }

    internal void TurnTo(Vector3 dir)
    {
        dir.y = 0f;
        if (dir.sqrMagnitude > 1e-4f) transform.rotation = Quaternion.LookRotation(dir);
    }

    /// <summary>One frame of walking: turn and step, slide along what blocks, and stand on the ground below.</summary>
    internal void PhysicsStep(float dt)
    {
        if (m_moveDir.sqrMagnitude < 1e-6f) return;
        Vector3 step = m_moveDir * ((m_run ? m_runSpeed : m_walkSpeed) * dt);
        transform.rotation = Quaternion.RotateTowards(transform.rotation, Quaternion.LookRotation(m_moveDir), m_turnSpeed * dt);
        Vector3 pos = transform.position;
        foreach (Vector3 s in new[] { step, new Vector3(step.x, 0f, 0f), new Vector3(0f, 0f, step.z) })
        {
            if (s.sqrMagnitude < 1e-8f || Blocked(pos + s)) continue;
            Vector3 to = pos + s;
            if (Physics.Raycast(to + Vector3.up * 0.7f, Vector3.down, out RaycastHit ground, 2f, GroundMask)) to.y = ground.point.y;
            transform.position = to;
            return;
        }
    }

    bool Blocked(Vector3 at)
        => Physics.OverlapCapsule(at + Vector3.up * 0.7f, at + Vector3.up * 1.5f, 0.3f, Physics.Colliders(SolidMask, false))
            .Any(c => !c.transform.IsChildOf(transform));
}

public class Humanoid : Character
{
    public GameObject[] m_defaultItems = new GameObject[0];

    protected Inventory m_inventory;
    protected VisEquipment m_visEquipment;
    ItemDrop.ItemData m_rightItem;
    ItemDrop.ItemData m_leftItem;

    protected override void Awake()
    {
        base.Awake();
        m_inventory = new Inventory("Inventory", null, 8, 4);
        m_visEquipment = GetComponent<VisEquipment>();
        foreach (GameObject prefab in m_defaultItems)
        {
            ItemDrop.ItemData item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
            item.m_dropPrefab = prefab;
            m_inventory.AddItem(item);
            EquipItem(m_inventory.GetAllItems().Last(), false);
        }
    }

    public Inventory GetInventory() => m_inventory;

    /// <summary>Shields go in the left hand; weapons and tools in the right.</summary>
    public bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield)
        {
            if (m_leftItem != null) UnequipItem(m_leftItem, false);
            m_leftItem = item;
            m_visEquipment?.SetItem(false, item);
        }
        else if (item.m_shared.m_itemType is ItemDrop.ItemData.ItemType.OneHandedWeapon or ItemDrop.ItemData.ItemType.TwoHandedWeapon
                 or ItemDrop.ItemData.ItemType.Bow or ItemDrop.ItemData.ItemType.Tool or ItemDrop.ItemData.ItemType.Torch)
        {
            if (m_rightItem != null) UnequipItem(m_rightItem, false);
            m_rightItem = item;
            m_visEquipment?.SetItem(true, item);
        }
        else return false;
        item.m_equipped = true;
        return true;
    }

    public void UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null) return;
        if (item == m_rightItem) { m_rightItem = null; m_visEquipment?.SetItem(true, null); }
        if (item == m_leftItem) { m_leftItem = null; m_visEquipment?.SetItem(false, null); }
        item.m_equipped = false;
    }

    public ItemDrop.ItemData GetRightItem() => m_rightItem;
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    long m_playerID;

    protected override void Awake()
    {
        base.Awake();
        m_playerID = Utils.GenerateUID();
    }

    public long GetPlayerID() => m_playerID;

    public override void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null)
        => MessageHud.instance?.ShowMessage(type, msg);
}

/// <summary>Shows what a character holds: a model of the item under each hand.</summary>
public class VisEquipment : MonoBehaviour
{
    public Transform m_rightHand;
    public Transform m_leftHand;
    GameObject m_rightItemInstance;
    GameObject m_leftItemInstance;

    internal void SetItem(bool right, ItemDrop.ItemData item)
    {
        GameObject old = right ? m_rightItemInstance : m_leftItemInstance;
        if (old != null) Destroy(old);
        GameObject shown = null;
        Transform hand = right ? m_rightHand : m_leftHand;
        if (item != null && item.m_dropPrefab != null && hand != null)
        {
            shown = new GameObject(item.m_dropPrefab.name);
            var r = shown.AddComponent<MeshRenderer>();
            r.m_localSize = item.m_dropPrefab.GetComponent<Renderer>()?.m_localSize ?? Vector3.one * 0.3f;
            shown.transform.SetParent(hand, false);
        }
        if (right) m_rightItemInstance = shown;
        else m_leftItemInstance = shown;
    }
}

public class Pathfinding : MonoBehaviour
{
    public enum AgentType { Humanoid, Troll, HugeSize }

    public static Pathfinding instance;

    void Awake() => instance = this;

    /// <summary>The stand-in's navmesh is the straight line.</summary>
    public bool HavePath(Vector3 from, Vector3 to, AgentType agentType) => true;
}

public class BaseAI : MonoBehaviour
{
    public Pathfinding.AgentType m_pathAgentType = Pathfinding.AgentType.Humanoid;

    protected ZNetView m_nview;
    protected Character m_character;
    List<Vector3> m_path = new List<Vector3>();

    protected virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_character = GetComponent<Character>();
    }

    internal bool RunAI(float dt) => UpdateAI(dt);

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected virtual bool UpdateAI(float dt) => m_nview.IsValid() && m_nview.IsOwner();

    public virtual bool IsSleeping() => false;

    /// <summary>
    /// In this stub any two different factions are enemies, unlike the game, where the Dverger
    /// leave players alone until provoked.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool IsEnemy(Character a, Character b) => a != b && a.m_faction != b.m_faction;

    /// <summary>Walks straight to the point; true once within dist of it.</summary>
    protected bool MoveTo(float dt, Vector3 point, float dist, bool run)
    {
        Vector3 d = point - transform.position;
        d.y = 0f;
        if (d.magnitude <= dist)
        {
            StopMoving();
            return true;
        }
        m_path.Clear();
        m_path.Add(transform.position);
        m_path.Add(point);
        MoveTowards(d.normalized, run);
        return false;
    }

    protected void LookAt(Vector3 point) => m_character.TurnTo(point - transform.position);

    public void MoveTowards(Vector3 dir, bool run) => m_character.SetMoveDir(dir, run);

    public void StopMoving()
    {
        m_path.Clear();
        m_character.SetMoveDir(Vector3.zero, false);
    }
}

public class MonsterAI : BaseAI
{
    public bool m_sleeping;
    public bool m_aggravatable = true;
    public bool m_attackPlayerObjects = true;
    public float m_alertRange = 9f;
    public float m_attackDamage = 10f;

    float m_attackTimer;

    void Wakeup() => m_sleeping = false;

    public override bool IsSleeping() => m_sleeping;

    /// <summary>Goes for the nearest enemy within its alert range and hits it when close.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    protected override bool UpdateAI(float dt)
    {
        if (!base.UpdateAI(dt) || m_sleeping) return false;
        Character target = FindObjectsByType<Character>(FindObjectsSortMode.None)
            .Where(c => IsEnemy(m_character, c) && Vector3.Distance(c.transform.position, transform.position) <= m_alertRange)
            .OrderBy(c => Vector3.Distance(c.transform.position, transform.position)).FirstOrDefault();
        if (target == null)
        {
            StopMoving();
            return true;
        }
        m_attackTimer -= dt;
        if (MoveTo(dt, target.transform.position, 1.5f, true) && m_attackTimer <= 0f)
        {
            m_attackTimer = 1.5f;
            target.Damage(new HitData { m_damage = m_attackDamage });
        }
        return true;
    }
}
