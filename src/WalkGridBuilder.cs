using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using Unity.Collections;
using Unity.Jobs;
using UnityEngine;

namespace DvergrSorter;

/// Drives the physics queries behind a WalkGrid (see WalkGrid for what goes in)
/// across the main thread, Unity jobs and background tasks.  Six stages:
///
///   1. Downward raycasts, one per cell                                — job
///   2. Filter the hits into candidate standing spots                  — TASK
///   3. Capsule checks for every candidate                             — job
///   4. Keep the spots that fit, pair up neighbouring spots            — TASK
///   5. Capsule checks for the gap between each pair                   — job
///   6. Build the edges, publish the finished grid                     — TASK
///
/// Tick polls the current stage and moves on once it has finished.  `Done` is the
/// only thing a reader checks before using the result.
internal class WalkGridBuilder : IDisposable
{
    /// <summary>
    /// Done and Failed are both terminal; Tick does nothing once either is reached, and a Failed
    /// build leaves Result null.
    /// </summary>
    private enum Stage { Rays, PickSurfaces, Fit, PickSpots, Gaps, Link, Done, Failed }

    private Stage _stage;
    /// <summary>
    /// Runs from construction, so BuildMs includes the frames spent waiting on jobs and tasks, not
    /// just main-thread work.
    /// </summary>
    private readonly Stopwatch _clock = Stopwatch.StartNew();

    private readonly Vector3 _center;
    private readonly Vector3 _origin;
    private readonly float _radius;
    private readonly int _size;
    private readonly int _mask;
    private readonly HashSet<int> _doorIds;
    private readonly PhysicsScene _scene;
    private readonly QueryParameters _query;

    // Time the builder spent on the main thread, in the constructor and in Tick.

    private double _mainThreadMs;

    /// <summary>
    /// One job slot serves all three job stages; a new batch is scheduled only after the previous
    /// one has been completed and its arrays freed.
    /// </summary>
    private JobHandle _job;
    private NativeArray<RaycastCommand> _rayCmds;
    private NativeArray<RaycastHit> _rayHits;

    private NativeArray<OverlapCapsuleCommand> _capCmds;
    private NativeArray<ColliderHit> _capHits;

	// Stage outputs, carried between the main thread and the background task.

    private Task _task;
    /// <summary>
    /// Each of these is set by the stage that produces it and nulled by the stage that consumes it,
    /// so only the current stage's data stays alive.
    /// </summary>
    private RaycastHit[] _rayResults;
    private List<Vector3> _candidates;
    private ColliderHit[] _fitResults;
    private List<WalkGrid.Node> _nodes;
    /// <summary>
    /// Indexed cz * _size + cx; an entry stays null for a cell with no node, and a cell can hold
    /// several nodes at different heights.
    /// </summary>
    private List<int>[] _cells;
    private List<(int I, int J, bool Diag, Vector3 Gap)> _pairs;
    private ColliderHit[] _gapResults;

    /// <summary>
    /// When set, the grid is built in world space but stored relative to this transform's pose at
    /// construction, so it can follow a moving base.
    /// </summary>
    private readonly Transform _frame;
    private readonly Vector3 _framePos0;
    private readonly Quaternion _frameRot0;

    public bool Done => _stage == Stage.Done || _stage == Stage.Failed;
    public WalkGrid Result { get; private set; }

    /// Hits kept per downward ray, so every surface stacked in a cell is seen.
    private const int MaxRayHits = 8;

    /// <summary>
    /// Capsule hits kept per command; a spot touching more colliders than this is judged on the
    /// first six only.
    /// </summary>
    private const int MaxOverlapHits = 6;

    private const float GridStep = 0.5f;
    /// <summary>
    /// Cosine of the steepest walkable slope; 0.6 allows about 53 degrees from level.
    /// </summary>
    private const float FloorNormalY = 0.6f;
    private const float CharacterHeight = 1.7f;

    // Neighbour offsets each node is paired with; the other four directions are
    // covered by the pairs made from the other side.
    private static readonly (int, int)[] Forward = { (1, 0), (0, 1), (1, 1), (-1, 1) };

    public WalkGridBuilder(Vector3 center, float radius, int mask, Transform frame = null)
    {
        var clock = Stopwatch.StartNew();

        _frame = frame;
        if (frame != null)
        {
            _framePos0 = frame.position;
            _frameRot0 = frame.rotation;
        }

        _center = center;
        _radius = radius;
        _mask = mask;
        // Cells per side, covering the full diameter inclusive of both edges, e.g. radius 10 gives
        // 2 * 10 / 0.5 + 1 = 41 cells, 1681 rays.
        _size = Mathf.CeilToInt(2f * radius / GridStep) + 1;
        // Corner cell (0, 0); the height is only a reference, since rays start 10 m above center
        // and reach 24 m down.
        _origin = new Vector3(center.x - radius, center.y, center.z - radius);
        _scene = Physics.defaultPhysicsScene;
        _query = new QueryParameters(mask, false, QueryTriggerInteraction.Ignore, false);

        // Collider instance ids, not transforms, for the doors.  Hits are tested against
        // this on a background thread, and Unity API must not be touched off the main thread.

        _doorIds = new HashSet<int>(UnityEngine.Object.FindObjectsByType<Door>(FindObjectsSortMode.None)
            .Where(d => Vector3.Distance(d.transform.position, center) < radius + 5f)
            .SelectMany(d => d.GetComponentsInChildren<Collider>(true))
            .Select(c => c.GetInstanceID()));

        // Stage 1: one downward ray per cell, with up to MaxRayHits hits each so that
        // every surface stacked in a cell is seen.

        var cellCount = _size * _size;
        var rays = new RaycastCommand[cellCount];
        var top = center.y + 10f;
        for (var cz = 0; cz < _size; cz++)
        {
            for (var cx = 0; cx < _size; cx++)
            {
                rays[cz * _size + cx] = new RaycastCommand(_scene,
                    new Vector3(_origin.x + cx * GridStep, top, _origin.z + cz * GridStep),
                    Vector3.down, _query, 24f);
            }
        }

        _rayCmds = new NativeArray<RaycastCommand>(rays, Allocator.Persistent);
        _rayHits = new NativeArray<RaycastHit>(cellCount * MaxRayHits, Allocator.Persistent);
        // 64 commands per job batch; MaxRayHits gives each ray its own block of eight result
        // slots, read back by cell index.
        _job = RaycastCommand.ScheduleBatch(_rayCmds, _rayHits, 64, MaxRayHits);
        _stage = Stage.Rays;

        _mainThreadMs += clock.Elapsed.TotalMilliseconds;
    }

    /// Advances the build by at most one stage; meant to be called once a frame
    /// until Done.
    public void Tick()
    {
        if (Done) return;
        var sw = Stopwatch.StartNew();
        try
        {
            Advance();
        }
        catch (Exception e)
        {
            DvergrSorterPlugin.Log.LogError($"Walk grid build failed: {e}");
            _stage = Stage.Failed;
            // Frees any native arrays still held; leaving them would leak the Persistent
            // allocations.
            Dispose();
        }

        _mainThreadMs += sw.Elapsed.TotalMilliseconds;
    }

    private void Advance()
    {
        switch (_stage)
        {
            case Stage.Rays:
                if (!_job.IsCompleted) return;
                _job.Complete();
                // Copied out so the native buffers can be freed at once and the background task
                // reads only managed memory.
                _rayResults = _rayHits.ToArray();
                _rayCmds.Dispose();
                _rayHits.Dispose();

                // Stage 2 is pure managed code over the results above, so it runs on a
                // thread.  Its inputs are plain copies; nothing there needs Unity's API.

                _task = Task.Run(PickSurfaces);
                _stage = Stage.PickSurfaces;
                break;

            case Stage.PickSurfaces:
                // TaskDone rethrows a task's fault here on the main thread, where Tick's catch
                // turns it into Failed.
                if (!TaskDone()) return;

                // Two capsules per candidate: the 0.3 m one decides whether the spot is
                // kept at all, the 0.55 m one whether it is passable without a penalty.

                ScheduleCapsules(_candidates.SelectMany(p => new[]
                {
                    Capsule(p, 0.3f),
                    Capsule(p, 0.55f),
                }).ToArray());
                _stage = Stage.Fit;
                break;

            case Stage.Fit:
                if (!_job.IsCompleted) return;
                // Both capsules of candidate i land at command indices 2i and 2i + 1, which
                // PickSpots relies on.
                _fitResults = TakeCapsuleResults();

                _task = Task.Run(PickSpots);
                _stage = Stage.PickSpots;
                break;

            case Stage.PickSpots:
                if (!TaskDone()) return;

                // A thin capsule at the midpoint between each pair of neighbouring spots;
                // a door in the gap does not count as blocking it.

                ScheduleCapsules(_pairs.Select(p => Capsule(p.Gap, 0.2f)).ToArray());
                _stage = Stage.Gaps;
                break;

            case Stage.Gaps:
                if (!_job.IsCompleted) return;
                _gapResults = TakeCapsuleResults();

                _task = Task.Run(Link);
                _stage = Stage.Link;
                break;

            case Stage.Link:
                if (!TaskDone()) return;

                // Frame and timings are set before the stage turns Done, so a reader that
                // sees Done sees them too.

                if (_frame != null)
                {
                    // Result is written by Link on the task thread; it is read here only after
                    // TaskDone has seen that task complete.
                    Result.Frame = _frame;
                    Result.FramePos0 = _framePos0;
                    Result.FrameRot0 = _frameRot0;
                    Result.Moving = true;
                }

                Result.BuildMs = (float)_clock.Elapsed.TotalMilliseconds;
                Result.BuiltAt = Time.time;
                _stage = Stage.Done;
                DvergrSorterPlugin.Log.LogInfo(
                    $"Walk grid: {_size}x{_size} cells, {Result.NodeCount} standing spots, {Result.LinkCount} links; " +
                    $"{Result.BuildMs:F0} ms total, {_mainThreadMs:F1} ms on the main thread"
                );
                break;
        }
    }

    private bool TaskDone()
    {
        if (!_task.IsCompleted) return false;
        if (_task.IsFaulted) throw _task.Exception.GetBaseException();
        return true;
    }

    /// <summary>
    /// Maps a position recorded against the frame's starting pose onto the frame's current pose;
    /// with no frame it is the identity.
    /// </summary>
    private Vector3 Now(Vector3 p) => _frame == null ? p : Frames.ToWorld(_frame, Quaternion.Inverse(_frameRot0) * (p - _framePos0));

    private OverlapCapsuleCommand Capsule(Vector3 p, float r)
    {
        // Positions are taken relative to the frame's pose at build start; move them to
        // where the frame is now.

        p = Now(p);

        // The capsule starts 0.55 m above the spot and reaches up to a character's height.

        var a = p + Vector3.up * (0.55f + r);
        // Max keeps the top end from dropping below the bottom end for a wide capsule, e.g. r =
        // 0.55 gives a at 1.1 m and b at max(1.1, 1.15) = 1.15 m.
        var b = p + Vector3.up * Mathf.Max(0.55f + r, CharacterHeight - r);
        return new OverlapCapsuleCommand(_scene, a, b, r, _query);
    }

    private void ScheduleCapsules(OverlapCapsuleCommand[] cmds)
    {
        _capCmds = new NativeArray<OverlapCapsuleCommand>(cmds, Allocator.Persistent);
        // At least one slot, so a build with no candidates or no pairs still gets a valid array to
        // schedule against.
        _capHits = new NativeArray<ColliderHit>(Math.Max(1, cmds.Length * MaxOverlapHits), Allocator.Persistent);
        _job = OverlapCapsuleCommand.ScheduleBatch(_capCmds, _capHits, 64, MaxOverlapHits);
    }

    /// Completes the job started by the last ScheduleCapsules and frees those arrays;
    /// the hits of command i start at i * MaxOverlapHits.
    private ColliderHit[] TakeCapsuleResults()
    {
        _job.Complete();
        var results = _capHits.ToArray();
        _capCmds.Dispose();
        _capHits.Dispose();
        return results;
    }

    private bool Blocked(ColliderHit[] hits, int i)
    {
        // Command i's hits sit in slots i * 6 up to i * 6 + 5; a zero id ends the list early.
        var from = i * MaxOverlapHits;
        for (var h = from; h < from + MaxOverlapHits; h++)
        {
            var id = hits[h].instanceID;
            if (id == 0) break;                       // unused slots are zeroed
            if (!_doorIds.Contains(id)) return true;  // a door'd be the way out, not a blockage
        }

        return false;
    }

    // Stage 2, on a thread: hits → candidate standing heights.

    private void PickSurfaces()
    {
        _candidates = new List<Vector3>();
        var surfaces = new List<RaycastHit>(MaxRayHits);

        for (var cell = 0; cell < _size * _size; cell++)
        {
            surfaces.Clear();
            var from = cell * MaxRayHits;
            for (var h = from; h < from + MaxRayHits; h++)
            {
                var hit = _rayResults[h];
                if (hit.colliderInstanceID == 0) break;
                if (hit.normal.y < FloorNormalY) continue;                // a wall or a ceiling's underside
                if (_doorIds.Contains(hit.colliderInstanceID)) continue;  // a door'd be passed through, never stood on

                surfaces.Add(hit);
            }

            // Topmost first, and a new standing height only where it is at least 0.3 m
            // below the last one taken.

            var last = float.MaxValue;
            foreach (var hit in surfaces.OrderByDescending(s => s.point.y))
            {
                var y = hit.point.y;
                // Hits closer than 0.3 m under the last kept surface are treated as the same
                // floor, e.g. a rug on a floor yields one spot, not two.
                if (last - y < 0.3f) continue;
                last = y;

                // x and z are the cell centre, not the hit point, so every spot in a cell shares
                // the same column position.
                _candidates.Add(new Vector3(_origin.x + (cell % _size) * GridStep,
                    y,
                    _origin.z + (cell / _size) * GridStep));
            }
        }

        _rayResults = null;
    }

    // Stage 4, on a thread: fit results → nodes, then the neighbour pairs whose gaps
    // are checked next.

    private void PickSpots()
    {
        _nodes = new List<WalkGrid.Node>();
        _cells = new List<int>[_size * _size];

        for (var i = 0; i < _candidates.Count; i++)
        {
            // The narrow capsule must fit for a spot to become a node at all; where the
            // wide one does not fit, passing through the spot costs more.

            if (Blocked(_fitResults, i * 2)) continue;

            var pos = _candidates[i];
            // Rounding recovers the exact cell index from the grid-aligned x and z set in
            // PickSurfaces.
            var cx = Mathf.RoundToInt((pos.x - _origin.x) / GridStep);
            var cz = Mathf.RoundToInt((pos.z - _origin.z) / GridStep);

            var id = _nodes.Count;
            // A wide-capsule hit makes the spot usable but dearer; see the halved penalty on its
            // edges in Link.
            _nodes.Add(new WalkGrid.Node { Pos = pos, Cx = cx, Cz = cz, Penalty = Blocked(_fitResults, i * 2 + 1) ? 1.5f : 0f });
            (_cells[cz * _size + cx] ??= new List<int>(2)).Add(id);
        }

        _fitResults = null;
        _candidates = null;

        // Every node is paired with the nodes in its forward neighbour cells that stand
        // within 0.65 m of its own height.

        _pairs = new List<(int I, int J, bool Diag, Vector3 Gap)>();
        for (var i = 0; i < _nodes.Count; i++)
        {
            var a = _nodes[i];
            foreach (var (dx, dz) in Forward)
            {
                var cx = a.Cx + dx;
                var cz = a.Cz + dz;
                if (cx < 0 || cz < 0 || cx >= _size || cz >= _size) continue;

                var cell = _cells[cz * _size + cx];
                if (cell == null) continue;

                foreach (var j in cell)
                {
                    var b = _nodes[j];
                    // 0.65 m is the largest height step between neighbouring spots that is still
                    // linked.
                    if (Mathf.Abs(b.Pos.y - a.Pos.y) > 0.65f) continue;  // not walking, and the gap check aims at one height

                    // The gap capsule stands on the higher of the two spots, so a step edge is
                    // tested clear of the lower floor.
                    var gap = new Vector3((a.Pos.x + b.Pos.x) * 0.5f, Mathf.Max(a.Pos.y, b.Pos.y), (a.Pos.z + b.Pos.z) * 0.5f);
                    _pairs.Add((i, j, dx != 0 && dz != 0, gap));
                }
            }
        }
    }

    // Final stage, on a thread: gap results → edges.

    private void Link()
    {
        var edges = new List<(int, float)>[_nodes.Count];
        for (var k = 0; k < _pairs.Count; k++)
        {
            if (Blocked(_gapResults, k)) continue;

            var (i, j, diag, _) = _pairs[k];
            var a = _nodes[i];
            var b = _nodes[j];

            // A diagonal squeezes between its two orthogonal neighbours, and is rejected
            // when either is missing.

            if (diag && !(HasNodeNear(b.Cx, a.Cz, a.Pos.y) && HasNodeNear(a.Cx, b.Cz, a.Pos.y))) continue;

            // Straight steps cost one cell width, 0.5 m, diagonals 0.5 * sqrt(2); each metre of
            // climb adds 0.5.
            var cost = (diag ? 0.7071f : 0.5f) + Mathf.Abs(b.Pos.y - a.Pos.y) * 0.5f;
            Edge(i, j, cost + b.Penalty * 0.5f);  // half of the destination's penalty
            // Edges are added both ways, since each pair was produced from only one side via
            // Forward.
            Edge(j, i, cost + a.Penalty * 0.5f);
        }

        // edges keeps a null entry for a node with no links.
        Result = new WalkGrid(_center, _radius, _size, _origin, _nodes, _cells, edges);
        _gapResults = null;
        _pairs = null;

        void Edge(int from, int to, float cost) =>
            (edges[from] ??= new List<(int, float)>(8)).Add((to, cost));
    }

    private bool HasNodeNear(int cx, int cz, float y)
    {
        if (cx < 0 || cz < 0 || cx >= _size || cz >= _size) return false;

        var cell = _cells[cz * _size + cx];
        if (cell == null) return false;

        foreach (var i in cell)
            if (Mathf.Abs(_nodes[i].Pos.y - y) <= 0.65f) return true;

        return false;
    }

    public void Dispose()
    {
        try
        {
            // Complete also runs when no job was ever scheduled or the last one already finished.
            _job.Complete();
        }
        catch
        {
            // Job state is only consumed by Tick; abandoning it is fine.
        }

        if (_rayCmds.IsCreated) _rayCmds.Dispose();
        if (_rayHits.IsCreated) _rayHits.Dispose();
        if (_capCmds.IsCreated) _capCmds.Dispose();
        if (_capHits.IsCreated) _capHits.Dispose();
    }
}
