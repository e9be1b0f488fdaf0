/*
 * Checks the walk grid: the dsort grid command writes a PNG once paths to both chests are found,
 * and a grid built tick by tick routes round a wall but finds no path into a closed room.
 */
using System.IO;
using System.Linq;
using System.Threading;
using DvergrSorter;
using UnityEngine;
using Xunit;

public class WalkGridTests
{
    [Fact]
    public void DsortGridWritesAPictureWithPathsToTheChests()
    {
        World.Start();
        World.PaymentChest(0, 4, 5);
        for (int x = -5; x <= 5; x += 2) Game.Spawn("wood_wall", x, 8);
        World.Chest(0, 11, ("Wood", 3));
        World.Chest(-8, 4, ("Stone", 3));
        Game.Interact(0, 4);

        Game.Console("dsort grid");
        Assert.True(World.RunUntil(() => World.Shown("Paths to 2/2 chests."), 10));
        byte[] png = File.ReadAllBytes(Path.Combine(World.Folder, "BepInEx", "dsort_grid.png"));
        // The first four bytes must match the PNG file signature.
        Assert.Equal(new byte[] { 137, 80, 78, 71 }, png.Take(4));
    }

    [Fact]
    public void PathsGoRoundWallsAndThereIsNoneIntoAClosedRoom()
    {
        World.Start();
        for (int x = -3; x <= 3; x += 2) Game.Spawn("wood_wall", x, 0);
        World.Room(0, 12, 2, false);
        var builder = new WalkGridBuilder(new Vector3(0f, 0f, 4f), 14f, LayerMask.GetMask("piece", "terrain"));
        // The builder works in steps, so it is ticked until Done before Result is read.
        while (!builder.Done)
        {
            builder.Tick();
            Thread.Sleep(1);
        }
        WalkGrid grid = builder.Result;

        Vector3 goal = new Vector3(0f, 0f, 3f);
        var path = grid.FindPath(new Vector3(0f, 0f, -3f), p => (p - goal).magnitude < 0.6f, goal, 60000);
        // The path must swing past the ends of the wall and never cross z near 0 within the span
        // of the wall.
        Assert.True(path.Any(p => Mathf.Abs(p.x) > 4f) && path.All(p => Mathf.Abs(p.z) > 0.3f || Mathf.Abs(p.x) > 4.2f));

        Vector3 inside = new Vector3(0f, 0f, 12f);
        Assert.Null(grid.FindPath(new Vector3(0f, 0f, 6f), p => (p - inside).magnitude < 0.6f, inside, 60000));
    }
}
