/*
 * Plays the sorting mod end to end through the World and Game helpers. Each test starts a fresh
 * world, sometimes with settings lines, and places a payment chest and some chests. It then
 * interacts, types console commands or lets time run, and checks chest contents, coins and shown
 * messages. RunUntil waits for a condition up to a limit and returns whether it came true, which
 * is why most waits are asserted.
 */
using System.Linq;
using DvergrSorter;
using UnityEngine;
using Xunit;

public class DvergrTests
{
    /// <summary>
    /// Chest A at (-6,6) holds mostly wood and B at (6,6) mostly stone, so a full sort moves two
    /// stacks: 10 stone to B (40+10=50) and 5 wood to A (30+5=35).
    /// </summary>
    static (Container A, Container B) TwoMixedChests()
        => (World.Chest(-6, 6, ("Wood", 30), ("Stone", 10)), World.Chest(6, 6, ("Stone", 40), ("Wood", 5)));

    [Fact]
    public void RingingHiresADvergrWhoSortsIsPaidPerStackAndRescansWhilePaid()
    {
        World.Start("[General]", "RescanSeconds = 10");
        SortingBell bell = World.PaymentChest(0, 4, 10);
        (Container a, Container b) = TwoMixedChests();

        Game.Interact(0, 4);
        Assert.True(World.RunUntil(() => World.Shown("Dvergr Tidier: Done! Moved 2 stacks."), 60));
        Assert.Equal((35, 50), (World.Count(a, "wood"), World.Count(b, "stone")));
        // Two stacks at one coin each leave 10-2=8 coins.
        Assert.Equal(8, bell.Coins);
        Assert.Equal(World.Dvergr.OwnKey, bell.DvergrKey);

        // Putting 5 stone into the wood chest after the job gives the rescan, set here to every 10
        // seconds, new work while coins remain: B reaches 55 and one more coin is paid, leaving 7.
        Game.Fill(-6, 6, new[] { ("Stone", 5) });
        Assert.True(World.RunUntil(() => World.Count(b, "stone") == 55, 60));
        Assert.Equal(7, bell.Coins);
    }

    [Fact]
    public void TheDvergrStopsWhenTheCoinsRunOut()
    {
        World.Start();
        SortingBell bell = World.PaymentChest(0, 4, 1);
        (Container a, Container b) = TwoMixedChests();

        Game.Interact(0, 4);
        // One coin pays for one stack only. Both wood counts stay unchanged, so the moved stack
        // was the stone.
        Assert.True(World.RunUntil(() => World.Shown("Dvergr Tidier: Done! Moved 1 stacks."), 60));
        Assert.True(World.Shown("Dvergr Tidier: Out of coins. I'll finish what I'm carrying."));
        Assert.Equal((0, 30, 5), (bell.Coins, World.Count(a, "wood"), World.Count(b, "wood")));
    }

    [Fact]
    public void WithoutWalkingRingingSortsAtOnceAndNothingHappensWithoutCoins()
    {
        World.Start("[General]", "WalkToChests = false", "CoinsPerStack = 3");
        SortingBell bell = World.PaymentChest(0, 4, 0);
        (Container a, Container b) = TwoMixedChests();

        Game.Interact(0, 4);
        // With no coins the first ring moves nothing, and A keeps its 10 stone.
        Assert.Equal(10, World.Count(a, "stone"));

        Game.Give(new[] { ("Coins", 10) });
        Game.Use("Coins", 0, 4);
        Game.Interact(0, 4);
        // Without walking, the sort finishes inside Interact itself. Two stacks at 3 coins each
        // leave 10-6=4, and no dvergr is spawned.
        Assert.Equal((35, 50, 4), (World.Count(a, "wood"), World.Count(b, "stone"), bell.Coins));
        Assert.Empty(SorterBrain.All);
    }

    [Fact]
    public void ThePadlockLocksAChestToWhatItHoldsNearAPaymentChestOnly()
    {
        World.Start();
        World.PaymentChest(0, 4, 5);
        Container locked = World.Chest(0, 10, ("Flint", 5), ("Wood", 3));
        Container other = World.Chest(-6, 6, ("Wood", 30), ("Stone", 2));

        Game.Open(0, 10);
        // The button locks the open chest to the kinds it already holds, flint and wood.
        Game.Click("dsort_LockButton");
        Assert.True(ChestLock.IsLocked(locked));
        Game.Close();
        Game.Hover(0, 10);
        Assert.True(World.Shown("Locked. Sorted here: Flint, Wood"));
        Game.Console("dsort");
        // The console sort sends the other chest's 30 wood into the locked chest (3+30=33). Its 2
        // stone stay, because the locked chest does not take stone.
        Assert.Equal((33, 0, 2), (World.Count(locked, "wood"), World.Count(other, "wood"), World.Count(other, "stone")));

        Game.Open(0, 10);
        Game.Click("dsort_LockButton");
        Assert.False(ChestLock.IsLocked(locked));

        // This chest is far from the only payment chest, so no lock button is offered. Output is
        // cleared first so the message checked comes from this click.
        World.Chest(60, 60);
        Game.Open(60, 60);
        Game.Output.Clear();
        Game.Click("dsort_LockButton");
        Assert.True(World.Shown("No button dsort_LockButton shown"));
    }

    [Fact]
    public void TheConsoleShowsAndResetsWhatTheDvergrKnowsAndCallsIt()
    {
        Player player = World.Start();
        World.PaymentChest(0, 4, 10);
        TwoMixedChests();
        Game.Interact(0, 4);
        World.RunUntil(() => World.Shown("Done!"), 60);

        Game.Console("dsort homes");
        Assert.True(World.Shown("  Wood: 1 chest(s) at -6.0,0.0,6.0"));
        // After one job the dvergr knows chest A as the wood home and chest B as reachable. rehome
        // empties the stored homes, and forget empties that cache.
        Game.Console("dsort rehome");
        Assert.Empty(World.Dvergr.LoadHomes());
        Game.Console("dsort cache");
        Assert.True(World.Shown("  reachable    6.0,0.0,6.0"));
        Game.Console("dsort forget");
        Assert.Empty(World.Dvergr.Cache.Describe());

        Game.Goto(8, -8);
        // The player is moved to (8,-8), and come must bring the dvergr within 2 units of them.
        Game.Console("dsort come");
        Assert.True(World.RunUntil(() => World.Shown("Dvergr Tidier: Here I am."), 30));
        Assert.True(Vector3.Distance(World.Dvergr.transform.position, player.transform.position) < 2f);
    }

    [Fact]
    public void CleanupKeepsOneDvergrPerPaymentChestAndAllKeepsOnlyTheNearest()
    {
        World.Start();
        World.PaymentChest(0, 4, 10);
        World.PaymentChest(30, 4, 10);
        Game.Interact(0, 4);
        Game.Interact(30, 4);
        // A third dvergr is spawned without being bound to any payment chest.
        Game.Spawn(Prefabs.DvergrPrefab, 2, 2);

        // Plain cleanup removes only the unbound one, leaving one per payment chest. With all,
        // only the nearest is kept, and x < 15 puts it on the side of the chest at x = 0 rather
        // than the one at x = 30.
        Game.Console("dsort cleanup");
        Assert.True(World.Shown("not bound to a chest yet"));
        Assert.Equal(2, SorterBrain.All.Count);
        Game.Console("dsort cleanup all");
        Assert.True(World.Dvergr.transform.position.x < 15f);
    }

    [Fact]
    public void TheLoadCanBeTakenFromTheDvergr()
    {
        World.Start();
        World.PaymentChest(0, 4, 10);
        TwoMixedChests();
        Game.Interact(0, 4);
        Assert.True(World.RunUntil(() => World.Dvergr.IsCarryingVisibly, 30));

        Vector3 at = World.Dvergr.transform.position;
        // The hover text offers the carried load, which is the 10 stone from chest A.
        Assert.Contains("[<color=yellow><b>E</b></color>] Take Stone x10", World.Dvergr.GetComponent<Character>().GetHoverText());
        Game.Interact(at.x, at.z);
        Assert.True(World.Shown("Dvergr Tidier: Hey! Fine, keep it."));
        // Taking it must leave exactly one live drop: the whole 10 stone, lying at ground height
        // 0.
        ItemDrop dropped = Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None).Single(d => d.GetComponent<ZNetView>().IsValid());
        Assert.Equal(("$item_stone", 10, 0f), (dropped.m_itemData.m_shared.m_name, dropped.m_itemData.m_stack, dropped.transform.position.y));
    }

    [Fact]
    public void TheDvergrTakesNoDamageAndIsNobodysEnemy()
    {
        Player player = World.Start();
        World.PaymentChest(0, 4, 10);
        Game.Interact(0, 4);
        Character dvergr = World.Dvergr.GetComponent<Character>();
        Character wild = Game.Spawn("Dverger", 20, 20).GetComponent<Character>();

        // The first hit aims at the hired dvergr beside the payment chest. The same 50 damage
        // leaves it at full 100 health, while the wild Dverger drops to 50.
        Game.Hit(0, 5.5f, 50);
        Game.Hit(20, 20, 50);
        Assert.Equal((100f, 50f), (dvergr.GetHealth(), wild.GetHealth()));
        Assert.False(BaseAI.IsEnemy(dvergr, player));
        Assert.False(BaseAI.IsEnemy(player, dvergr));
        // The wild Dverger still counts the player as an enemy, so the exemption covers only the
        // hired one.
        Assert.True(BaseAI.IsEnemy(wild, player));
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void TheDvergrOpensDoorsInItsWayAndClosesThemBehindIt(bool closeBehind)
    {
        World.Start("[General]", "CloseDoorsBehind = " + closeBehind);
        World.PaymentChest(0, 4, 10);
        // The chest inside this room is the stone home. To deliver 10 stone (40+10=50), the dvergr
        // must pass the room's only door.
        World.Room(0, 16, 2, true);
        Container inside = World.Chest(0, 16, ("Stone", 40), ("Wood", 5));
        World.Chest(-6, 4, ("Wood", 30), ("Stone", 10));
        ZDO door = Object.FindObjectsByType<Door>(FindObjectsSortMode.None).Single().GetComponent<ZNetView>().GetZDO();

        Game.Interact(0, 4);
        Assert.True(World.RunUntil(() => door.GetInt("state") != 0, 60));
        Assert.True(World.RunUntil(() => World.Shown("Done!"), 120));
        // The door's state is back at 0 afterwards exactly when CloseDoorsBehind is true.
        Assert.Equal((50, closeBehind), (World.Count(inside, "stone"), door.GetInt("state") == 0));
    }

    [Fact]
    public void AnUnreachableChestIsLeftOutForAWhileThenTriedAgain()
    {
        World.Start("[General]", "UnreachableRetryMinutes = 1", "RescanSeconds = 5");
        World.PaymentChest(0, 4, 10);
        World.Chest(-6, 4, ("Wood", 30), ("Stone", 2));
        // Here the room is built with false, and the chest inside it is never reached.
        World.Room(0, 16, 2, false);
        Container shut = World.Chest(0, 16, ("Stone", 40));

        Game.Interact(0, 4);
        Assert.True(World.RunUntil(() => World.Dvergr.Cache.IsBlocked(shut), 120));
        Game.Console("dsort cache");
        Assert.True(World.Shown("unreachable  0.0,0.0,16.0"));
        Game.Output.Clear();
        // During Game.Run(50) no new "Couldn't reach" line may appear, as UnreachableRetryMinutes
        // is 1. A retry must then report it within 120 more.
        Game.Run(50);
        Assert.False(World.Shown("Couldn't reach"));
        Assert.True(World.RunUntil(() => World.Shown("Couldn't reach Chest@0,0,16"), 120));
    }

    [Fact]
    public void ADvergrStuckOnItsPathReplansInEveryJob()
    {
        World.Start();
        World.PaymentChest(0, 4, 10);
        World.Chest(0, 20, ("Wood", 30));
        World.Chest(0, -10, ("Stone", 40));
        // Each job has two stacks in the wrong place: 10 stone at (0,20) and 5 wood at (0,-10).
        // Once the walk grid is logged, three walls at z = 12 across x -2..2 block the path north
        // and force a re-plan. The second job checks that re-planning happens again, and the walls
        // are removed after each job.
        for (int job = 1; job <= 2; job++)
        {
            Game.Fill(0, 20, new[] { ("Stone", 10) });
            Game.Fill(0, -10, new[] { ("Wood", 5) });
            Game.Output.Clear();
            Game.Interact(0, 4);
            Assert.True(World.RunUntil(() => World.Shown("Walk grid:"), 30));
            GameObject[] walls = { Game.Spawn("wood_wall", -2, 12), Game.Spawn("wood_wall", 0, 12), Game.Spawn("wood_wall", 2, 12) };
            Assert.True(World.RunUntil(() => World.Shown("Dvergr Tidier: Done!"), 120));
            Assert.True(World.Shown("re-planning") && World.Shown("Done! Moved 2 stacks."), "job " + job);
            foreach (GameObject wall in walls) ZNetScene.instance.Destroy(wall);
        }
    }

    [Fact]
    public void ADvergrWhosePaymentChestIsGoneLeavesAndPutsItsLoadAway()
    {
        World.Start();
        World.PaymentChest(0, 4, 10);
        (Container a, Container b) = TwoMixedChests();
        Game.Interact(0, 4);
        Assert.True(World.RunUntil(() => World.Dvergr.IsCarryingVisibly, 30));

        // The payment chest is removed while a load is carried. The totals 30+5=35 wood and
        // 10+40=50 stone across both chests show the load went back into a chest rather than being
        // lost.
        Game.Remove(0, 4);
        Assert.True(World.RunUntil(() => SorterBrain.All.Count == 0, 30));
        Assert.True(World.Shown("leaves: its payment chest is gone"));
        Assert.Equal((35, 50), (World.Count(a, "wood") + World.Count(b, "wood"), World.Count(a, "stone") + World.Count(b, "stone")));
    }

    [Fact]
    public void ALegacyBellSaysItWasReplacedAndItsDvergrDoesNoWork()
    {
        Player player = World.Start("[General]", "RescanSeconds = 5");
        SortingBell bell = Game.Spawn(Prefabs.BellPrefab, 0, 4).GetComponent<SortingBell>();
        (Container a, _) = TwoMixedChests();
        SorterBrain dvergr = Game.Spawn(Prefabs.DvergrPrefab, 0, 6).GetComponent<SorterBrain>();
        // The dvergr is bound to the old bell by hand, since ringing the bell returns false.
        // Without coins it rests, so A keeps its 10 stone.
        dvergr.Bind(bell, bell.HomePosition());

        Assert.Contains("Replaced by the Dvergr Payment Chest", bell.GetHoverText());
        Assert.False(bell.Interact(player, false, false));
        Game.Run(20);
        Assert.True(World.Shown("Dvergr Tidier: No coins, no work. I'll be resting."));
        Assert.Equal(10, World.Count(a, "stone"));
    }

    [Fact]
    public void TheDvergrHoldsWhatItCarriesAndPutsItsWeaponAway()
    {
        World.Start("[Visuals]", "HeldItemScale = 0.5");
        World.PaymentChest(0, 4, 10);
        TwoMixedChests();
        Game.Interact(0, 4);
        Humanoid body = World.Dvergr.GetComponent<Humanoid>();
        // At first the dvergr holds a weapon in its right hand.
        Assert.NotNull(body.GetRightItem());
        Assert.True(World.RunUntil(() => World.Dvergr.IsCarryingVisibly, 30));
        // After one frame, the carried stone shows as a child named after the item and scaled by
        // HeldItemScale to 0.5. The weapon is put away meanwhile and the club returns after the
        // job.
        Game.Frame();

        Transform held = World.Dvergr.transform.Find("dsort_carried_Stone");
        Assert.Equal(0.5f, held.localScale.x, 3);
        Assert.Null(body.GetRightItem());
        Assert.True(World.RunUntil(() => World.Shown("Done!"), 60));
        Assert.Equal("$item_club", body.GetRightItem().m_shared.m_name);
    }
}
