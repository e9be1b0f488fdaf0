using System;
using System.IO;
using System.Linq;
using DvergrSorter;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>Starts the stand-in game with the plugin, as the example does, in a fresh game folder.</summary>
internal static class World
{
    public static string Folder;

    /// <summary>Settings are lines of the plugin's .cfg file, written before the start.</summary>
    public static Player Start(params string[] settings)
    {
        Folder = Path.Combine(Path.GetTempPath(), "dsort-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Path.Combine(Folder, "BepInEx", "config"));
        if (settings.Length > 0) File.WriteAllLines(ConfigFile, settings);
        return Game.Launch(Folder, typeof(DvergrSorterPlugin).Assembly);
    }

    public static string ConfigFile => Path.Combine(Folder, "BepInEx", "config", DvergrSorterPlugin.Guid + ".cfg");

    public static Container Chest(float x, float z, params (string, int)[] items)
    {
        Container c = Game.Spawn("piece_chest_wood", x, z).GetComponent<Container>();
        Game.Fill(x, z, items);
        return c;
    }

    public static SortingBell PaymentChest(float x, float z, int coins)
    {
        SortingBell bell = Game.Spawn("DvergrPaymentChest", x, z).GetComponent<SortingBell>();
        if (coins <= 0) return bell;
        Game.Give(new[] { ("Coins", coins) });
        Game.Use("Coins", x, z);
        return bell;
    }

    /// <summary>A square room of walls, side 2 * half, around x,z; a door in the middle of the south side if asked.</summary>
    public static void Room(float x, float z, int half, bool door)
    {
        for (int i = -half; i < half; i++)
        {
            float along = i * 2 + 1;
            Game.Spawn(door && i == 0 ? "wood_door" : "wood_wall", x + along, z - half * 2);
            Game.Spawn("wood_wall", x + along, z + half * 2);
            Game.Spawn("wood_wall", x - half * 2, z + along, 90f);
            Game.Spawn("wood_wall", x + half * 2, z + along, 90f);
        }
    }

    public static int Count(Container c, string item) => c.GetInventory().CountItems("$item_" + item);

    public static SorterBrain Dvergr => SorterBrain.All.Single();

    /// <summary>Runs frames until the condition holds, at most the given game seconds.</summary>
    public static bool RunUntil(Func<bool> done, float seconds)
    {
        for (float t = 0f; t < seconds; t += Game.FrameSeconds)
        {
            if (done()) return true;
            Game.Frame();
        }
        return done();
    }

    public static bool Shown(string text) => Game.Output.Any(l => l.Contains(text));
}
