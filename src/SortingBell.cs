using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace DvergrSorter
{
    // A sort is a queue of per-chest tasks.
    internal class SortTask
    {
        public Container From;
        public Container To;
        /// <summary>
        /// Null Group marks leftovers with no home group.
        /// </summary>
        public string Group;          // null for leftovers
        public ChestSorter.Key Key;
        public bool Done;
    }

    // The result of classifying a set of chests.
    //
    // A chest locked with an item filter (ChestLock.Filter, keyed on shared.m_name) gets its own
    // home, named "#locked".
    internal class SortPlan
    {
        /// <summary>
        /// The leading # keeps it apart from ordinary group names built from item names.
        /// </summary>
        public const string LockedOwner = "#locked";

        public readonly List<Container> Chests;
        public readonly Dictionary<string, List<Container>> Homes = new Dictionary<string, List<Container>>();
        public readonly Dictionary<Container, string> Owner = new Dictionary<Container, string>();
        public readonly List<SortTask> Tasks = new List<SortTask>();
        /// <summary>
        /// Containers that take part in the plan as locked chests.
        /// </summary>
        public readonly HashSet<Container> Locked = new HashSet<Container>();
        public bool HomesChanged;

        public SortPlan(List<Container> chests)
        {
            Chests = chests;
        }

        /// <summary>
        /// Reassigning a chest overwrites its owner but leaves it in the old group's list. A list
        /// never holds a chest twice, and HomesChanged is set even when nothing new was added.
        /// </summary>
        public void Assign(Container c, string group)
        {
            Owner[c] = group;
            if (!Homes.TryGetValue(group, out List<Container> list)) Homes[group] = list = new List<Container>();
            if (!list.Contains(c)) list.Add(c);
            HomesChanged = true;
        }
    }

    // The payment chest: it holds the coins and hires the dvergr who sorts the chests around it.
    // A legacy bell (the old piece) keeps its place in old worlds, but only says it was replaced.
    public class SortingBell : MonoBehaviour, Interactable, Hoverable
    {
        const string ZdoCoins = "dsort_coins";

        internal static readonly List<SortingBell> All = new List<SortingBell>();

        /// <summary>
        /// Set on the prefab, so every placed bell carries it.
        /// </summary>
        public bool IsLegacyBell;

        ZNetView _nview;

        internal ZDO Zdo => _nview.GetZDO();

        internal long Key => Zdo.GetLong(Links.Key, 0L);

        internal long DvergrKey => Zdo.GetLong(Links.DvergrKey, 0L);

        internal int Coins => Zdo.GetInt(ZdoCoins, 0);

        void Awake()
        {
            _nview = GetComponent<ZNetView>();
            if (_nview == null || !_nview.IsValid()) return;
            if (Key == 0L && _nview.IsOwner()) Zdo.Set(Links.Key, Links.NewKey());
            All.Add(this);
        }

        void OnDestroy() => All.Remove(this);

        /// <summary>
        /// Takes at most what the chest holds; returns what it took.
        /// </summary>
        internal int Charge(int amount)
        {
            int taken = Mathf.Min(amount, Coins);
            if (taken <= 0) return 0;
            if (!_nview.IsOwner()) _nview.ClaimOwnership();
            Zdo.Set(ZdoCoins, Coins - taken);
            return taken;
        }

        /// <summary>The spot in front of the chest where its dvergr waits.</summary>
        internal Vector3 HomePosition() => transform.position + transform.forward * 1.5f;

        internal static bool AnyPaymentChestNear(Vector3 point) =>
            All.Any(b => !b.IsLegacyBell && Vector3.Distance(b.transform.position, point) <= DvergrSorterPlugin.SortRadius.Value);

        /// <summary>A dvergr works for a key only while a loaded payment chest carries it.</summary>
        static bool Working(long key) => All.Any(b => !b.IsLegacyBell && b.Key == key);

        SorterBrain OwnDvergr() => SorterBrain.All.FirstOrDefault(b => b.IsValid && b.ChestKey == Key);

        public string GetHoverName() => IsLegacyBell ? Localization.BellName : Localization.ChestName;

        public string GetHoverText()
        {
            if (IsLegacyBell) return Localization.L(Localization.BellName + "\n" + Localization.BellReplaced);
            string text = Localization.ChestName + "\n$item_coins: " + Coins
                + "\n[<color=yellow><b>$KEY_Use</b></color>] " + Localization.Start;
            SorterBrain brain = OwnDvergr();
            if (brain != null && brain.Busy) text += "\n" + Localization.Working;
            else if (brain != null && Coins > 0) text += "\n" + Localization.Watching;
            return Localization.L(text);
        }

        /// <summary>
        /// Nothing is done without coins. Instant mode sorts at once and charges per stack moved;
        /// otherwise the chest's own dvergr, an idle one nearby, or a new one is set to work.
        /// </summary>
        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            if (hold || IsLegacyBell) return false;
            if (Coins <= 0)
            {
                user.Message(MessageHud.MessageType.Center, "No coins, no work: put coins in the payment chest first");
                return true;
            }
            float radius = DvergrSorterPlugin.SortRadius.Value;
            if (!DvergrSorterPlugin.WalkToChests.Value)
            {
                (int moved, int _) = ChestSorter.SortInstant(ChestSorter.FindContainers(transform.position, radius));
                int paid = Charge(moved * DvergrSorterPlugin.CoinsPerStack.Value);
                user.Message(MessageHud.MessageType.Center, string.Format("Sorted: moved {0} stacks for {1} coins", moved, paid));
                return true;
            }

            SorterBrain brain = OwnDvergr() ?? SorterBrain.All
                .Where(b => b.IsValid && !Working(b.ChestKey) && Vector3.Distance(b.transform.position, transform.position) <= radius)
                .OrderBy(b => Vector3.Distance(b.transform.position, transform.position))
                .FirstOrDefault();
            if (brain != null)
            {
                brain.Adopt(this);
            }
            else
            {
                GameObject prefab = ZNetScene.instance.GetPrefab(Prefabs.DvergrPrefab);
                brain = Instantiate(prefab, HomePosition(), transform.rotation).GetComponent<SorterBrain>();
                brain.Bind(this, HomePosition());
            }
            if (!_nview.IsOwner()) _nview.ClaimOwnership();
            Zdo.Set(Links.DvergrKey, brain.OwnKey);
            if (!brain.Busy)
            {
                brain.StartJob(this, ChestSorter.FindContainers(transform.position, radius));
                user.Message(MessageHud.MessageType.Center, Localization.Started);
            }
            return true;
        }

        /// <summary>Coins used on the chest go into it, the whole stack.</summary>
        public bool UseItem(Humanoid user, ItemDrop.ItemData item)
        {
            if (IsLegacyBell || item.m_shared.m_name != "$item_coins") return false;
            if (!_nview.IsOwner()) _nview.ClaimOwnership();
            Zdo.Set(ZdoCoins, Coins + item.m_stack);
            user.GetInventory().RemoveItem(item);
            return true;
        }
    }
}
