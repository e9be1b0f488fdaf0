using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace DvergrSorter;

/// <summary>
/// Chest sorting: finds eligible chests, plans a home per item group and
/// moves whole stacks of the same (name, quality, world level) to their homes.
/// </summary>
internal static class ChestSorter
{
    public struct Key : IEquatable<Key>
    {
        public string Name;
        public int Quality;
        public int WorldLevel;
        /// <summary>
        /// Items match only when name, quality and world level are all equal, so stacks that differ
        /// in any of these are moved as separate keys.
        /// </summary>
        public bool Equals(Key o) => Name == o.Name && Quality == o.Quality && WorldLevel == o.WorldLevel;
        public override bool Equals(object o) => o is Key k && Equals(k);
        public override int GetHashCode() => (Name?.GetHashCode() ?? 0) ^ (Quality * 397) ^ (WorldLevel * 7919);
        public override string ToString() => Quality <= 1 ? Localization.L(Name) : $"{Localization.L(Name)} *{Quality}";
    }

    public static Key KeyOf(ItemDrop.ItemData item) =>
        new Key { Name = item.m_shared.m_name, Quality = item.m_quality, WorldLevel = item.m_worldLevel };

    public static string GroupOf(ItemDrop.ItemData item) => ItemGroups.Of(item);

    /// <summary>
    /// Homes are normally per group, but an item whose own name has a home
    /// ("=" + name, as set by locked chests) goes there instead.
    /// </summary>
    public static string HomeKey(SortPlan plan, ItemDrop.ItemData item)
    {
        // The "=" prefix keeps item-name homes in a separate namespace from group names in the
        // same Homes map.
        string ident = "=" + item.m_shared.m_name;
        return plan.Homes.ContainsKey(ident) ? ident : GroupOf(item);
    }

    static readonly AccessTools.FieldRef<Container, ZNetView> ContainerNview =
        AccessTools.FieldRefAccess<Container, ZNetView>("m_nview");
    static readonly System.Func<Container, long, bool> ContainerCheckAccess =
        AccessTools.MethodDelegate<System.Func<Container, long, bool>>(
            AccessTools.Method(typeof(Container), "CheckAccess"));

    /// <summary>
    /// Chests eligible for sorting within radius: no wagons, ships or
    /// tombstones, only accessible ones, and none marked by a nearby sign.
    /// </summary>
    public static List<Container> FindContainers(Vector3 center, float radius)
    {
        List<Container> found = new List<Container>();
        Player me = Player.m_localPlayer;
        // The value 0 means there is no local player, and the per-chest access check below is then
        // skipped.
        long id = me != null ? me.GetPlayerID() : 0L;
        Container[] all = UnityEngine.Object.FindObjectsByType<Container>(FindObjectsSortMode.None);
        foreach (Container c in all)
        {
            if (Vector3.Distance(center, c.transform.position) > radius) continue;
            ZNetView nv = ContainerNview(c);
            if (nv == null || !nv.IsValid()) continue;
            if (c.GetComponent<Piece>() == null) continue;
            if (c.m_wagon != null) continue;
            if (c.GetComponentInParent<Ship>() != null) continue;
            if (c.GetComponent<TombStone>() != null) continue;
            if (c.GetInventory() == null) continue;
            // Skip private chests the local player may not open.
            if (id != 0 && !ContainerCheckAccess(c, id)) continue;
            // Skip chests inside wards the player has no access to.
            if (!PrivateArea.CheckAccess(c.transform.position, 0f, false, false)) continue;
            if (HasNoSortSign(c)) continue;
            found.Add(c);
        }
        return found;
    }

    /// <summary>True if a sign within 1.5m mentions #nosort anywhere.</summary>
    static bool HasNoSortSign(Container c)
    {
        Collider[] hits = Physics.OverlapSphere(c.transform.position, 1.5f);
        foreach (Collider h in hits)
        {
            Sign s = h.GetComponentInParent<Sign>();
            if (s == null) continue;
            string text = s.GetText() ?? "";
            if (text.IndexOf("#nosort",
                StringComparison.OrdinalIgnoreCase) >= 0) return true;
        }
        return false;
    }

    /// <summary>
    /// Build a sorting plan for the given chests. Locked chests are homes of
    /// their filter items; saved assignments are reused; remaining groups go
    /// to the chests holding most of them, then to empty chests.
    /// </summary>
    public static SortPlan Plan(List<Container> chests, IDictionary<string, string> saved = null)
    {
        ItemGroups.EnsureLoaded();
        SortPlan plan = new SortPlan(chests);
        HashSet<string> blocked = Blocklist();

        foreach (Container c in chests.Where(ChestLock.IsLocked))
        {
            plan.Locked.Add(c);
            plan.Owner[c] = SortPlan.LockedOwner;
            // Each filter item gets its own "=" home, so later counting excludes those items from
            // group planning.
            foreach (string id in ChestLock.Filter(c)) AddHome(plan, "=" + id, c);
        }

        // Group counts per chest: Dictionary<group, Dictionary<container, count>>
        Dictionary<string, Dictionary<Container, int>> counts = new Dictionary<string, Dictionary<Container, int>>();
        foreach (Container c in chests.Where(c => !plan.Locked.Contains(c)))
        {
            foreach (ItemDrop.ItemData item in c.GetInventory().GetAllItems())
            {
                if (blocked.Contains(item.m_shared.m_name)) continue;
                // Items that have a locked chest home are left out of the group counts, so they
                // never pull a group home to their chest.
                if (plan.Homes.ContainsKey("=" + item.m_shared.m_name)) continue;
                string g = GroupOf(item);
                if (!counts.TryGetValue(g, out Dictionary<Container, int> byC))
                    counts[g] = byC = new Dictionary<Container, int>();
                byC.TryGetValue(c, out int n);
                byC[c] = n + 1;
            }
        }

        // Reuse last cycle's assignments; those chests keep serving their home.
        if (saved != null)
            foreach (Container c in chests.Where(c => !plan.Locked.Contains(c)))
                if (saved.TryGetValue(ReachCache.Id(c), out string prev)) { plan.Owner[c] = prev; AddHome(plan, prev, c); }
        // Restoring saved homes must not count as a change, so the flag is reset after they are
        // re-added and only later assignments set it.
        plan.HomesChanged = false;

        // Then the biggest holdings, greedily by amount.
        foreach ((string g, Container c, int n) in counts.SelectMany(kv => kv.Value.Select(p => (kv.Key, p.Key, p.Value)))
            .OrderByDescending(t => t.Item3))
        {
            // Greedy by count: a (group, chest) pair is skipped once the group has a home or the
            // chest has an owner. So each chest gets at most one group here, and each group gets
            // its largest holder still free.
            if (plan.Homes.ContainsKey(g) || plan.Owner.ContainsKey(c)) continue;
            plan.Assign(c, g);
        }

        // Unassigned chests that hold items take their largest group.
        foreach (Container c in chests.Where(c => !plan.Owner.ContainsKey(c) && c.GetInventory().GetAllItems().Count > 0))
        {
            // A chest skipped above takes the group it holds most of, even if that group already
            // has a home elsewhere. So a group can end up with several homes.
            string g = counts.Where(kv => kv.Value.ContainsKey(c)).OrderByDescending(kv => kv.Value[c])
                .Select(kv => kv.Key).FirstOrDefault();
            if (g != null) plan.Assign(c, g);
        }

        // Leftover homeless groups take the remaining empty chests outright.
        foreach (KeyValuePair<string, Dictionary<Container, int>> kv in counts
            .Where(kv => !plan.Homes.ContainsKey(kv.Key)).OrderByDescending(kv => kv.Value.Sum(p => p.Value)))
        {
            // With no empty chest left, the group's largest holder becomes an extra home without
            // being made its owner, so that chest can serve two groups.
            Container c = chests.FirstOrDefault(x => !plan.Owner.ContainsKey(x) && x.GetInventory().GetAllItems().Count == 0);
            if (c != null) plan.Assign(c, kv.Key);
            else AddHome(plan, kv.Key, kv.Value.OrderByDescending(p => p.Value).First().Key);
        }

        // Tasks: every foreign stack to the first home of its group.
        foreach (Container c in chests)
            foreach (ItemDrop.ItemData item in Foreign(plan, c)
                .GroupBy(KeyOf).Select(g => g.First()))
            {
                string g = HomeKey(plan, item);
                // Tasks point at the first home only; Execute spills into the later homes itself.
                plan.Tasks.Add(new SortTask { From = c, To = plan.Homes[g][0], Group = g, Key = KeyOf(item) });
            }

        return plan;
    }

    static void AddHome(SortPlan plan, string group, Container c)
    {
        if (!plan.Homes.TryGetValue(group, out List<Container> l)) plan.Homes[group] = l = new List<Container>();
        if (!l.Contains(c)) l.Add(c);
    }

    /// <summary>
    /// Move all held stacks of the task's key into the group's homes, spilling
    /// into the next home when one fills.
    /// Returns number of transfers made.
    /// </summary>
    public static int Execute(SortPlan plan, SortTask task, List<string> dryRunLog = null)
    {
        // The task is marked done before any early return, so a failed claim or a dry run is not
        // retried in the same plan.
        task.Done = true;
        if (dryRunLog != null)
        {
            int count = task.From.GetInventory().GetAllItems()
                .Where(i => KeyOf(i).Equals(task.Key)).Sum(i => i.m_stack);
            dryRunLog.Add($"{count}x {task.Key} [{task.Group}]: {Describe(task.From)} -> {Describe(task.To)}");
            // A dry run counts as one transfer per task whatever the amount, so the moved total
            // then equals the number of logged lines.
            return 1;
        }
        if (!Claim(task.From)) return 0;
        int moved = 0;
        foreach (ItemDrop.ItemData item in task.From.GetInventory().GetAllItems()
            .Where(i => KeyOf(i).Equals(task.Key)).ToList())
        {
            int remaining = item.m_stack, h = 0;
            while (remaining > 0)
            {
                List<Container> homes = plan.Homes[task.Group];
                // The home list is read again on each pass because AddOverflowHome can append to
                // it, which lets h reach the new chest. When no empty chest is left, the loop ends
                // with the rest still in the source.
                Container home = h < homes.Count ? homes[h] : AddOverflowHome(plan, task.Group, task.From);
                if (home == null) break;
                // The source chest and homes that cannot be claimed are skipped but still advance
                // h, so a busy home never stalls the loop.
                if (home != task.From && Claim(home))
                {
                    int portion = Math.Min(remaining, MaxFit(home.GetInventory(), item));
                    if (portion > 0)
                    {
                        // After a failed transfer the source is unchanged, and the item is
                        // abandoned rather than tried in the next home.
                        if (!Transfer(task.From.GetInventory(), home.GetInventory(), item, portion)) break;
                        remaining -= portion;
                        moved++;
                    }
                }
                h++;
            }
        }
        return moved;
    }

    /// <summary>
    /// Plan and execute in one go. Returns (moved, total tasks).
    /// </summary>
    public static (int moved, int tasks) SortInstant(List<Container> chests, List<string> dryRunLog = null,
        IDictionary<string, string> saved = null)
    {
        SortPlan plan = Plan(chests, saved);
        int moved = 0;
        foreach (SortTask t in plan.Tasks) moved += Execute(plan, t, dryRunLog);
        return (moved, plan.Tasks.Count);
    }

    /// <summary>
    /// A chest's foreign stacks: held here, but their group's homes lie
    /// elsewhere. Blocked items and a locked chest's own filter items stay.
    /// </summary>
    public static List<ItemDrop.ItemData> Foreign(SortPlan plan, Container c)
    {
        HashSet<string> blocked = Blocklist();
        bool locked = plan.Locked.Contains(c) || ChestLock.IsLocked(c);
        // The filter is read only for locked chests; the locked check guards its use in the query
        // below.
        HashSet<string> filter = locked ? ChestLock.Filter(c) : null;
        // Stacks whose home key has no entry in Homes are never foreign, so items without a
        // planned home stay where they are.
        return c.GetInventory().GetAllItems().Where(i => !blocked.Contains(i.m_shared.m_name)
            && !(locked && filter.Contains(i.m_shared.m_name))
            && plan.Homes.TryGetValue(HomeKey(plan, i), out List<Container> h) && !h.Contains(c)).ToList();
    }

    public static bool IsHomeOf(SortPlan plan, string group, Container c)
        => plan.Homes.TryGetValue(group, out List<Container> h) && h.Contains(c);

    /// <summary>
    /// Move every held stack accepted by filter into target (manual trigger).
    /// </summary>
    public static int Deposit(Container target, Inventory carry, Func<ItemDrop.ItemData, bool> filter)
    {
        if (!Claim(target)) return 0;
        int moved = 0;
        foreach (ItemDrop.ItemData item in carry.GetAllItems().Where(filter).ToList())
        {
            int portion = MaxFit(target.GetInventory(), item);
            if (portion > 0 && Transfer(carry, target.GetInventory(), item, portion)) moved++;
        }
        return moved;
    }

    /// <summary>
    /// Move up to amount of the item from source into carry.
    /// Returns the amount moved.
    /// </summary>
    public static int Take(Container source, Inventory carry, ItemDrop.ItemData item, int amount)
    {
        if (!Claim(source)) return 0;
        // The amount is capped to what the carry inventory can hold; a result of zero or less
        // moves nothing.
        amount = Math.Min(amount, MaxFit(carry, item));
        if (amount <= 0 || !Transfer(source.GetInventory(), carry, item, amount)) return 0;
        return amount;
    }

    /// <summary>
    /// Room for the item at its homes (optionally only usable ones), less what
    /// carry already holds of the same key.
    /// </summary>
    public static int RoomAtHomes(SortPlan plan, ItemDrop.ItemData item, Inventory carry, Func<Container, bool> usable = null)
    {
        if (!plan.Homes.TryGetValue(HomeKey(plan, item), out List<Container> homes)) return 0;
        int room = homes.Where(h => h != null && (usable == null || usable(h))).Sum(h => MaxFit(h.GetInventory(), item));
        if (carry == null) return room;
        Key key = KeyOf(item);
        int held = carry.GetAllItems().Where(i => KeyOf(i).Equals(key)).Sum(i => i.m_stack);
        // Room is reduced by what is already carried of the same key and clamped at zero. Example:
        // 40 free, 55 carried gives 0.
        return Math.Max(0, room - held);
    }

    /// <summary>
    /// When a group's homes are full, assign it the first unowned empty chest
    /// (other than exclude). Item-name homes get none.
    /// </summary>
    public static Container AddOverflowHome(SortPlan plan, string group, Container exclude = null)
    {
        // Item-name homes come from locked chests and never overflow into other chests.
        if (group.StartsWith("=")) return null;
        Container target = plan.Chests.FirstOrDefault(x => x != exclude
            && !plan.Owner.ContainsKey(x) && x.GetInventory().GetAllItems().Count == 0);
        if (target != null) plan.Assign(target, group);
        return target;
    }

    public static bool HasRoomFor(Container c, ItemDrop.ItemData item) => MaxFit(c.GetInventory(), item) > 0;

    /// <summary>Largest amount of the item's stack that fits in target.</summary>
    static int MaxFit(Inventory target, ItemDrop.ItemData item)
    {
        // A full-stack fit returns at once; otherwise a binary search runs over 0..stack-1, and
        // the result is 0 when not even one fits. Example: stack 50, room for 37: lo climbs to 37
        // after about six CanAddItem calls.
        if (target.CanAddItem(item, item.m_stack)) return item.m_stack;
        int lo = 0, hi = item.m_stack - 1;
        while (lo < hi)
        {
            // The +1 rounds mid up so lo = mid always moves forward; rounding down would loop
            // forever once hi = lo + 1.
            int mid = (lo + hi + 1) / 2;
            if (target.CanAddItem(item, mid)) lo = mid; else hi = mid - 1;
        }
        return lo;
    }

    /// <summary>
    /// Clone with target amount, docking from source only after the add has
    /// succeeded; a failed move leaves the source untouched.
    /// </summary>
    static bool Transfer(Inventory from, Inventory to, ItemDrop.ItemData item, int amount)
    {
        try
        {
            // The clone is added before anything is removed, so a failed add leaves both
            // inventories as they were.
            ItemDrop.ItemData copy = item.Clone();
            copy.m_stack = amount;
            if (!to.AddItem(copy)) return false;
            if (!from.RemoveItem(item, amount))
            {
                // The removal failed after the add went through, so the copy is taken back out by
                // name, quality and amount to avoid duplicating items.
                to.RemoveItem(item.m_shared.m_name, amount, item.m_quality, false); // undo duplicate
                return false;
            }
            return true;
        }
        catch (Exception e)
        {
            DvergrSorterPlugin.Log.LogError($"Transfer of {item?.m_shared?.m_name} failed: {e}");
            return false;
        }
    }

    /// <summary>
    /// Gain (or refresh) write ownership of a chest. Fails for invalid chests
    /// and chests in use.
    /// </summary>
    internal static bool Claim(Container c)
    {
        if (c == null) return false;
        ZNetView nv = ContainerNview(c);
        if (nv == null || !nv.IsValid() || c.IsInUse()) return false;
        // Ownership is requested only when not already held, and IsOwner is checked again because
        // the claim may not take effect.
        if (!nv.IsOwner()) nv.ClaimOwnership();
        return nv.IsOwner();
    }

    static HashSet<string> Blocklist()
        => new HashSet<string>(DvergrSorterPlugin.ItemBlocklist.Value
            .Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(s => s.Trim()));

    /// <summary>
    /// Readable container name for logs and messages.
    /// </summary>
    internal static string Describe(Container c)
        => $"{Localization.L(c.m_name)}@{c.transform.position.x:F0},{c.transform.position.y:F0},{c.transform.position.z:F0}";
}
