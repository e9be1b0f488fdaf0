/*
 * Checks the plugin's start-up: the settings file, Harmony patches, texts, prefabs, the build
 * recipe and station, and translation. Game.Launch starts the plugin again from the same folder,
 * which shows an edited setting is read back.
 */
using System.IO;
using System.Linq;
using DvergrSorter;
using HarmonyLib;
using UnityEngine;
using Xunit;

public class LoadingTests
{
    [Fact]
    public void SettingsAreWrittenAndReadBackPatchesAppliedAndTextsAdded()
    {
        World.Start();
        Assert.Contains("SortRadius = 20", File.ReadAllLines(World.ConfigFile));
        Assert.Contains(Harmony.GetPatchInfo(AccessTools.Method(typeof(MonsterAI), "UpdateAI")).Prefixes, p => p.owner == DvergrSorterPlugin.Guid);
        Assert.Equal("Take", Localization.instance.Localize("$dsort_take"));

        File.WriteAllText(World.ConfigFile, File.ReadAllText(World.ConfigFile).Replace("SortRadius = 20", "SortRadius = 35"));
        Game.Launch(World.Folder, typeof(DvergrSorterPlugin).Assembly);
        Assert.Equal(35f, DvergrSorterPlugin.SortRadius.Value);
    }

    [Fact]
    public void ThePaymentChestIsBuiltFromTheHammerWithItsRecipeAndStation()
    {
        Player player = World.Start();
        Assert.NotNull(ZNetScene.instance.GetPrefab(Prefabs.BellPrefab));
        Assert.NotNull(ZNetScene.instance.GetPrefab(Prefabs.DvergrPrefab));
        Game.Give(new[] { ("YggdrasilWood", 10), ("BlackMarble", 10), ("Iron", 4) });

        // Building fails until a piece_blackforge stands nearby. Afterwards the inventory holds
        // one item, so the build consumed materials.
        Assert.Null(Game.Build(Prefabs.ChestPrefab, 0, 4));
        Game.Spawn("piece_blackforge", 4, 0);
        Assert.NotNull(Game.Build(Prefabs.ChestPrefab, 0, 4));
        Assert.Equal(1, player.GetInventory().NrOfItems());
    }

    [Fact]
    public void BadRecipeEntriesAreSkippedAndAnUnknownStationMeansNone()
    {
        World.Start("[General]", "ChestRecipe = Wood:5,Bogus:3,Stone", "CraftingStation = piece_nowhere");
        Piece piece = ZNetScene.instance.GetPrefab(Prefabs.ChestPrefab).GetComponent<Piece>();

        // Bogus is no known item and Stone has no amount, so only Wood:5 remains. The unknown
        // station leaves none, so 5 wood alone suffices.
        Assert.Equal("$item_wood:5", string.Join(",", piece.m_resources.Select(r => r.m_resItem.m_itemData.m_shared.m_name + ":" + r.m_amount)));
        Assert.Null(piece.m_craftingStation);
        Assert.True(World.Shown("Recipe item 'Bogus' not found"));
        Game.Give(new[] { ("Wood", 5) });
        Assert.NotNull(Game.Build(Prefabs.ChestPrefab, 0, 4));
    }

    [Fact]
    public void TheTextsShowInAnotherLanguage()
    {
        World.Start();
        SortingBell bell = World.PaymentChest(0, 4, 3);
        Game.Console("language German");

        // In German only the coin line is translated (Münzen), while the name and ring line stay
        // in English.
        Assert.Equal("Dvergr Payment Chest\nMünzen: 3\n[<color=yellow><b>E</b></color>] Ring: start sorting", bell.GetHoverText());
    }
}
