using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace DvergrSorter;

/// Standing spots on a square of cells 0.5 m apart, and the walkable links between
/// them, as built by WalkGridBuilder.  Points are in grid coordinates: world
/// coordinates for a grid that doesn't move, and for one built on a moving frame the
/// world points of the frame's pose when the build started (see ToGrid and ToWorld).
internal class WalkGrid
{
    /// <summary>
    /// One standing spot: where the feet go, the cell it lies in, and the extra cost of passing
    /// through it when a wide capsule doesn't fit there.
    /// </summary>
    public class Node
    {
        public Vector3 Pos;
        public int Cx;
        public int Cz;
        public float Penalty;
    }

    private const float GridStep = 0.5f;

    /// Pixels a side for one cell in SavePicture.
    private const int Block = 4;

    private readonly int _size;
    private readonly Vector3 _origin;
    private readonly List<Node> _nodes;
    /// <summary>
    /// Outgoing links per node, with their costs; null for a node with no links.
    /// </summary>
    private readonly List<(int, float)>[] _edges;

    public Transform Frame { get; set; }
    public Vector3 FramePos0 { get; set; }
    public Quaternion FrameRot0 { get; set; }
    public bool Moving { get; set; }
    public float BuildMs { get; set; }
    public float BuiltAt { get; set; }

    public Vector3 Center { get; }
    public int NodeCount => _nodes.Count;
    /// <summary>
    /// Linked pairs of spots; each pair is stored as two edges, one either way.
    /// </summary>
    public int LinkCount { get; }

    public WalkGrid(Vector3 center, float radius, int size, Vector3 origin, List<Node> nodes, List<int>[] cells,
        List<(int, float)>[] edges)
    {
        Center = center;
        _size = size;
        _origin = origin;
        _nodes = nodes;
        _edges = edges;

        var count = 0;
        foreach (var list in edges)
            if (list != null) count += list.Count;
        LinkCount = count / 2;
    }

    /// <summary>
    /// World point to grid coordinates: the point is taken relative to the frame now and placed
    /// where the frame stood when the build started.
    /// </summary>
    public Vector3 ToGrid(Vector3 world) => Moving ? FramePos0 + FrameRot0 * Frames.ToLocal(Frame, world) : world;

    /// Grid coordinates back to where that point is in the world now.
    public Vector3 ToWorld(Vector3 grid) => Moving ? Frames.ToWorld(Frame, Quaternion.Inverse(FrameRot0) * (grid - FramePos0)) : grid;

    public bool Contains(Vector3 p)
    {
        var far = (_size - 1) * GridStep;
        return p.x >= _origin.x && p.x <= _origin.x + far
            && p.z >= _origin.z && p.z <= _origin.z + far;
    }

    /// <summary>
    /// A* from the spot nearest `from` to the first spot isGoal accepts, estimating with the
    /// straight distance to goal.  Returns the spots' positions, start first, or null when there
    /// is no way or maxSteps spots were expanded first.  Runs on a worker thread, so it touches
    /// only the grid's own data.
    /// </summary>
    public List<Vector3> FindPath(Vector3 from, Func<Vector3, bool> isGoal, Vector3 goal, int maxSteps)
    {
        var start = -1;
        var best = float.MaxValue;
        for (var i = 0; i < _nodes.Count; i++)
        {
            var d = (_nodes[i].Pos - from).sqrMagnitude;
            if (d < best)
            {
                best = d;
                start = i;
            }
        }

        if (start < 0) return null;

        var cost = new float[_nodes.Count];
        var came = new int[_nodes.Count];
        var closed = new bool[_nodes.Count];
        Array.Fill(cost, float.MaxValue);
        cost[start] = 0f;
        came[start] = -1;

        var open = new PriorityQueue<int, float>();
        open.Enqueue(start, Vector3.Distance(_nodes[start].Pos, goal));
        var expanded = 0;

        while (open.TryDequeue(out var cur, out _))
        {
            // A node can sit in the queue several times; only its first, cheapest visit counts.
            if (closed[cur]) continue;
            if (isGoal(_nodes[cur].Pos)) return Trace(came, cur);
            if (expanded == maxSteps) return null;
            expanded++;
            closed[cur] = true;

            var links = _edges[cur];
            if (links == null) continue;

            foreach (var (next, step) in links)
            {
                if (closed[next]) continue;
                var c = cost[cur] + step;
                if (c >= cost[next]) continue;

                cost[next] = c;
                came[next] = cur;
                open.Enqueue(next, c + Vector3.Distance(_nodes[next].Pos, goal));
            }
        }

        return null;
    }

    private List<Vector3> Trace(int[] came, int end)
    {
        var path = new List<Vector3>();
        for (var i = end; i >= 0; i = came[i])
            path.Add(_nodes[i].Pos);
        path.Reverse();
        return path;
    }

    /// <summary>
    /// Writes a PNG of the grid, Block pixels a side per cell with z growing upward: standing
    /// spots, the dearer ones apart, then each path in its own colour, the chests and the centre
    /// on top.  All points are in grid coordinates.
    /// </summary>
    public void SavePicture(string file, IEnumerable<Vector3> chests, List<List<Vector3>> paths, Vector3 center)
    {
        var width = _size * Block;
        var pixels = new Color[width * width];
        Array.Fill(pixels, new Color(0.08f, 0.08f, 0.1f));

        var spot = new Color(0.35f, 0.55f, 0.35f);
        var dear = new Color(0.65f, 0.45f, 0.2f);
        foreach (var n in _nodes)
            Fill(n.Cx, n.Cz, n.Penalty > 0f ? dear : spot);

        var palette = new[]
        {
            new Color(0.2f, 0.8f, 1f),
            new Color(1f, 0.3f, 0.9f),
            new Color(1f, 0.95f, 0.2f),
            new Color(0.4f, 0.5f, 1f),
            new Color(0.3f, 1f, 0.6f),
            new Color(1f, 0.6f, 0.6f),
        };
        for (var k = 0; k < paths.Count; k++)
            foreach (var p in paths[k])
                Mark(p, palette[k % palette.Length]);

        foreach (var c in chests)
            Mark(c, new Color(0.9f, 0.1f, 0.1f));
        Mark(center, new Color(1f, 1f, 1f));

        var tex = new Texture2D(width, width, TextureFormat.RGBA32, false);
        tex.SetPixels(pixels);
        tex.Apply();
        File.WriteAllBytes(file, tex.EncodeToPNG());

        void Mark(Vector3 p, Color color) =>
            Fill(Mathf.RoundToInt((p.x - _origin.x) / GridStep), Mathf.RoundToInt((p.z - _origin.z) / GridStep), color);

        void Fill(int cx, int cz, Color color)
        {
            if (cx < 0 || cz < 0 || cx >= _size || cz >= _size) return;
            for (var y = cz * Block; y < (cz + 1) * Block; y++)
                for (var x = cx * Block; x < (cx + 1) * Block; x++)
                    pixels[y * width + x] = color;
        }
    }
}
