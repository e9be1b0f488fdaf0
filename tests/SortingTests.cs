/*
 * Drives the sorter end to end through console commands and checks chest contents: a plan reports
 * moves without making them, sorting gathers each item group into one chest, excluded containers
 * and blocked items stay untouched, and the groups file is created and reread each round.
 */
using System.IO;
using System.Linq;
using DvergrSorter;
using UnityEngine;
using Xunit;

public class SortingTests
{
    [Fact]
    public void DsortPlanPrintsTheMovesAndDsortMakesThem()
    {
        World.Start();
        Container a = World.Chest(-6, 6, ("Wood", 30), ("Stone", 10));
        Container b = World.Chest(6, 6, ("Stone", 40), ("Wood", 5));

        Game.Console("dsort plan");
        Assert.True(World.Shown("10x Stone [Stone]: Chest@-6,0,6 -> Chest@6,0,6"));
        Assert.True(World.Shown("2 chests in range; 2 carries planned"));
        // A plan only reports: a still holds its 10 stone afterwards.
        Assert.Equal(10, World.Count(a, "stone"));

        Game.Console("dsort");
        // Wood gathers in a and stone in b, each in the chest that already held more of it: 30+5
        // wood and 40+10 stone.
        Assert.Equal((35, 0, 50, 0), (World.Count(a, "wood"), World.Count(a, "stone"), World.Count(b, "stone"), World.Count(b, "wood")));
    }

    [Fact]
    public void ChestsThatMustNotBeSortedAreLeftOut()
    {
        World.Start();
        World.Chest(-6, 6, ("Wood", 3));
        World.Chest(6, 6, ("Stone", 3));
        World.Chest(0, 12, ("Wood", 1));
        Game.PlaceSign(1, 12.5f, "keep #NOSORT");
        Game.Spawn("piece_chest_private", 10, 0);
        Game.Spawn("guard_stone", -12, -12);
        World.Chest(-10, -8, ("Wood", 1));
        Game.Spawn("Cart", 12, 12);
        Game.Spawn("Karve", -14, 12);
        Game.Spawn("Player_tombstone", 5, -5);
        // Each excluded container is also given wood, so only the exclusion rules, not emptiness,
        // keep it out of the result.
        foreach ((float x, float z) in new[] { (10f, 0f), (12f, 12f), (-14f, 12f), (5f, -5f) })
            Game.Fill(x, z, new[] { ("Wood", 1) });

        Assert.Equal(new[] { "Chest@-6,0,6", "Chest@6,0,6" }, ChestSorter.FindContainers(Vector3.zero, 30f).Select(ChestSorter.Describe));
    }

    [Fact]
    public void BlockedItemsAreNeverMoved()
    {
        World.Start("[General]", "ItemBlocklist = $item_flint, $item_resin");
        Container a = World.Chest(-6, 6, ("Wood", 30), ("Flint", 4));
        Container b = World.Chest(6, 6, ("Stone", 40), ("Flint", 2), ("Wood", 5));

        Game.Console("dsort");
        // Flint stays split 4 and 2 while the 5 wood from b still moves to a.
        Assert.Equal((35, 4, 2), (World.Count(a, "wood"), World.Count(a, "flint"), World.Count(b, "flint")));
    }

    [Fact]
    public void TheGroupsFileIsWrittenWhenMissingAndEditsApplyOnTheNextRound()
    {
        World.Start();
        string file = Path.Combine(World.Folder, "BepInEx", "config", "DvergrSorter.groups.txt");
        World.Chest(-6, 6, ("Wood", 30), ("Stone", 10));
        World.Chest(6, 6, ("Stone", 40), ("Wood", 5));
        Game.Console("dsort plan");
        Assert.Contains("Wood              = wood$, roundlog, elderbark, barkabranch", File.ReadAllLines(file));
        Assert.True(World.Shown("[Wood]"));

        // Each group gets one good and one broken entry: the broken type and pattern are reported
        // by name, but both groups still appear.
        File.WriteAllText(file, "Logs = wood$, type:Nonsense\nRocks = ([, stone\n");
        Game.Console("dsort plan");
        Assert.True(World.Shown("[Logs]"));
        Assert.True(World.Shown("[Rocks]"));
        Assert.True(World.Shown("Unknown item type in 'type:Nonsense' (group Logs)"));
        Assert.True(World.Shown("Bad pattern '([' (group Rocks)"));
    }
}
