/*
 * Registers a "dsort" console command once, when the terminal initializes, and sends its first
 * argument down one of three paths. "cleanup" removes leftover dvergr. Six other keywords inspect
 * or steer the dvergr nearest the player. Anything else runs an immediate sort of containers
 * within the configured radius, which borrows home assignments from the nearest valid dvergr.
 * Every message is printed to the terminal when one is given, and always to the plugin log.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace DvergrSorter
{
    internal static class SortCommand
    {
        // dsort — sorts chests around the player without any dvergr
        private static void Run(string arg, Terminal context, string arg2 = null)
        {
            Player player = Player.m_localPlayer;
            // Every branch measures distances from the player's position, so nothing runs without
            // a local player.
            if (player == null) { Print(context, "No local player"); return; }

            if (arg == "cleanup")
            {
                // "cleanup all" keeps only the dvergr of the bell nearest to the player
                bool all = arg2 == "all";

                List<SorterBrain> dvergr = Object.FindObjectsByType<SorterBrain>(FindObjectsSortMode.None)
                    .Where(b => b.IsValid).ToList();
                // Bells with key 0 are dropped, which matches the rule that dvergr with ChestKey 0
                // never join a group below.
                List<SortingBell> bells = SortingBell.All.Where(b => b.Key != 0L).ToList();
                SortingBell nearestBell = bells
                    .OrderBy(b => (b.transform.position - player.transform.position).sqrMagnitude)
                    .FirstOrDefault();

                // keep at most one dvergr per bell: the group's own dvergr,
                // else the first bound to that bell (load order)
                var keepers = new HashSet<SorterBrain>();
                // Only bound dvergr with no leftover reason can be kept, and there is one group
                // per bell key. Example: three dvergr share key 5 and the second one's OwnKey
                // equals that bell's DvergrKey, so the second is kept and the other two are
                // dismissed in the loop below.
                foreach (var group in dvergr.Where(b => b.ChestKey != 0 && b.LeftoverReason() == null).GroupBy(b => b.ChestKey))
                {
                    SortingBell bell = bells.FirstOrDefault(x => x.Key == group.Key);
                    SorterBrain own = bell != null ? group.FirstOrDefault(b => b.OwnKey == bell.DvergrKey) : null;
                    // If the bell is not loaded, or no member matches its DvergrKey, the first
                    // dvergr in the group is kept.
                    keepers.Add(own ?? group.First());
                }
                // With "all", keepers bound to any other bell are dropped; if no bell is loaded at
                // all, every keeper stays.
                if (all && nearestBell != null)
                    keepers.RemoveWhere(b => b.ChestKey != nearestBell.Key);

                int removed = 0;
                foreach (SorterBrain brain in dvergr)
                {
                    SortingBell bell = bells.FirstOrDefault(x => x.Key == brain.ChestKey);
                    string bellDesc = bell != null
                        ? $"bell at {bell.transform.position:F0} ({Vector3.Distance(bell.transform.position, player.transform.position):F0} m from you)"
                        : "bell not loaded or gone";
                    if (keepers.Contains(brain))
                    {
                        Print(context, $"Keeping dvergr at {brain.transform.position:F0}: current worker of {bellDesc}");
                        continue;
                    }

                    // The dvergr's own leftover reason wins, then the unbound case, then whichever
                    // mode excluded it from the keepers.
                    string reason = brain.LeftoverReason() ??
                        (brain.ChestKey == 0 ? "not bound to a chest yet" :
                         all ? "not the nearest bell's dvergr" : "duplicate for the same bell");
                    Print(context, $"Removing dvergr at {brain.transform.position:F0}: {reason} ({bellDesc})");
                    brain.Dismiss();
                    removed++;
                }
                // The tip is printed only without "all", since that mode has already pruned the
                // other bells' keepers.
                Print(context, $"Removed {removed} dvergr, kept {keepers.Count}. " +
                    (all ? "" : "Tip: a dvergr whose bell still exists stays; break that bell or use 'dsort cleanup all'."));
                return;
            }

            if (arg is "cache" or "forget" or "come" or "homes" or "rehome" or "grid")
            {
                // Unlike cleanup and the sort path, this picks the nearest dvergr without checking
                // IsValid.
                SorterBrain brain = Object.FindObjectsByType<SorterBrain>(FindObjectsSortMode.None)
                    .OrderBy(b => (b.transform.position - player.transform.position).sqrMagnitude)
                    .FirstOrDefault();
                if (brain == null) { Print(context, "No dvergr nearby"); return; }
                if (arg == "grid")
                {
                    string path = Path.Combine(Paths.BepInExRootPath, "dsort_grid.png");
                    brain.DebugGrid(path, msg => Print(context, msg));
                    return;
                }
                if (arg == "rehome")
                {
                    brain.ForgetHomes();
                    Print(context, "Dvergr forgot which chest holds what; it will reassign next round");
                    return;
                }
                if (arg == "homes")
                {
                    var homes = brain.LoadHomes();
                    // One line per assigned value, in sorted order, listing every chest key that
                    // maps to it.
                    foreach (var group in homes.GroupBy(kv => kv.Value).OrderBy(g => g.Key))
                        Print(context, $"  {group.Key}: {group.Count()} chest(s) at {string.Join("  ", group.Select(kv => kv.Key))}");
                    Print(context, $"{homes.Count} chests assigned");
                    return;
                }
                if (arg == "forget") { brain.ForgetCache(); Print(context, "Dvergr forgot which chests it can reach"); return; }
                if (arg == "come") { brain.Come(player.transform.position); Print(context, "Dvergr is walking to you (see BepInEx log for path details)"); return; }

                // Only "cache" reaches this point, because every other keyword in this branch has
                // already returned.
                List<string> lines = brain.Cache.Describe().ToList();
                foreach (string line in lines) Print(context, line);
                Print(context, $"{lines.Count} chests in the dvergr's list");
                return;
            }

            // Any other argument, including none, leads to a sort; "plan" only changes what is
            // collected and printed.
            bool plan = arg == "plan";
            List<Container> containers = ChestSorter.FindContainers(player.transform.position, DvergrSorterPlugin.SortRadius.Value);

            // share state with the nearest dvergr: its home assignments keep their colors
            SorterBrain helper = Object.FindObjectsByType<SorterBrain>(FindObjectsSortMode.None)
                .Where(b => b.IsValid)
                .OrderBy(b => (b.transform.position - player.transform.position).sqrMagnitude)
                .FirstOrDefault();

            // A non-null list asks SortInstant to fill in move descriptions; the normal sort
            // passes null.
            List<string> descriptions = plan ? new List<string>() : null;
            // When no valid dvergr exists, helper is null and null homes are passed on.
            var (moved, trips) = ChestSorter.SortInstant(containers, descriptions, helper?.LoadHomes());

            if (plan)
            {
                foreach (string line in descriptions) Print(context, line);
                Print(context, $"{containers.Count} chests in range; {trips} carries planned");
            }
            else
            {
                Print(context, $"{containers.Count} chests in range; moved {moved} stacks in {trips} carries");
            }
        }

        /// <summary>
        /// The flag is static, so the command is registered only once even if InitTerminal runs
        /// several times.
        /// </summary>
        private static bool _registered;

        [HarmonyPatch(typeof(Terminal), "InitTerminal")]
        private static class InitTerminalPatch
        {
            private static void Postfix()
            {
                // guard: register the command only once
                if (_registered) return;
                _registered = true;

                // Args[0] is the command word itself, so the second and third tokens become arg
                // and arg2, or null when they are missing.
                _ = new Terminal.ConsoleCommand("dsort",
                    "[plan|homes|rehome|cache|forget|come|grid|cleanup] - sort chests around you; 'grid' saves a picture of the dvergr's walk map to BepInEx\\dsort_grid.png; 'plan' only prints moves; 'homes'/'rehome' show or reset which chest holds which group; 'cache'/'forget' inspect or reset the reachable-chest list; 'come' makes the dvergr walk to you; 'cleanup' removes leftover dvergr ('cleanup all' keeps only the nearest bell's)",
                    args => Run(args.Args.Length > 1 ? args.Args[1] : null, args.Context, args.Args.Length > 2 ? args.Args[2] : null));
            }
        }

        private static void Print(Terminal context, string s)
        {
            // A null context skips the terminal, but the message still reaches the log.
            context?.AddString(s);
            DvergrSorterPlugin.Log.LogInfo(s);
        }
    }
}
