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
}
