using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using HarmonyLib;
using UnityEngine;

namespace DvergrSorter
{
    // One Dvergr doing the sorting.
    public class SorterBrain : MonoBehaviour, Interactable
    {
        const string ZdoHome = "dsort_home";
        const string ZdoCache = "dsort_cache";
        const string ZdoCarry = "dsort_carry";
        const string ZdoCarryPrefab = "dsort_carry_prefab";
        const string ZdoCarryLabel = "dsort_carry_label";
        const string ZdoWeapons = "dsort_weapons";
        const string ZdoHomes = "dsort_homes";
        const string RpcPluck = "dsort_Pluck";
        const float MaxHeldSize = 1.2f;
        const float CarryHeight = 0.75f;
        const float CarryForward = 0.5f;
        const float ArriveDistance = 2f;
        const float WorkSeconds = 1.2f;
        const float StuckSeconds = 8f;
        const float ChestTimeout = 40f;
        const int MaxVisitsPerJob = 300;
        const float OrphanGraceSeconds = 15f;

        internal static readonly HashSet<MonsterAI> AIs = new HashSet<MonsterAI>();
        internal static readonly HashSet<Character> Characters = new HashSet<Character>();
        internal static readonly List<SorterBrain> All = new List<SorterBrain>();

        static readonly Func<BaseAI, float, Vector3, float, bool, bool> MoveTo =
            AccessTools.MethodDelegate<Func<BaseAI, float, Vector3, float, bool, bool>>(
                AccessTools.Method(typeof(BaseAI), "MoveTo"));
        static readonly Action<BaseAI, Vector3> LookAt =
            AccessTools.MethodDelegate<Action<BaseAI, Vector3>>(AccessTools.Method(typeof(BaseAI), "LookAt"));
        static readonly Action<MonsterAI> Wakeup =
            AccessTools.MethodDelegate<Action<MonsterAI>>(AccessTools.Method(typeof(MonsterAI), "Wakeup"));
        /// <summary>
        /// Read-only view of the AI's current navmesh path; the logs use its corner count, or -1
        /// when it is null.
        /// </summary>
        static readonly AccessTools.FieldRef<BaseAI, List<Vector3>> PathOf =
            AccessTools.FieldRefAccess<BaseAI, List<Vector3>>("m_path");
        static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> RightItem =
            AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_rightItem");
        static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> LeftItem =
            AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_leftItem");
        static readonly AccessTools.FieldRef<VisEquipment, GameObject> RightHandModel =
            AccessTools.FieldRefAccess<VisEquipment, GameObject>("m_rightItemInstance");
        static readonly AccessTools.FieldRef<VisEquipment, GameObject> LeftHandModel =
            AccessTools.FieldRefAccess<VisEquipment, GameObject>("m_leftItemInstance");

        static bool _loggedHidden;
        static int _blockMask;

        ZNetView _nview;
        MonsterAI _ai;
        Humanoid _humanoid;
        VisEquipment _vis;
        State _state;
        SortPlan _plan;
        ReachCache _cache;
        Container _target;
        Vector3 _targetPoint;
        bool _targetLidOpen;
        float _stateTime;
        float _diagTimer;
        float _doorScanTimer;
        float _orphanTimer;
        float _idleCarryCheck;
        float _rescanTimer;
        bool _quietJob;
        Vector3 _lastProgressPos;
        float _lastProgressTime;
        int _moved;
        int _skipped;
        int _plucked;
        Vector3? _doorAssistTarget;
        int _visits;
        GameObject _visual;
        SortingBell _homeBell;
        Vector3 _homeOnBell;
        int _owed;
        Container _retriedFromHome;
        bool _saidBroke;
        bool _weaponsHidden;
        float _lineCheckTimer;
        bool _lineClear;
        bool _loggedMode;
        Vector3 _direct;
        WalkGrid _grid;
        WalkGridBuilder _builder;
        List<Vector3> _path;
        WalkGrid _pathGrid;
        Task<List<Vector3>> _pathTask;
        int _pathIdx;
        Container _pathTarget;
        Vector3 _pathPoint;
        bool _pathPlanned;
        float _skipTimer;
        bool _replanned;
        Action<WalkGrid> _onGridReady;
        Vector3 _stepCheckPos;
        float _stepCheckTime;
        float _lastJumpTime;
        float _orphanFor;

        readonly Dictionary<Door, bool> _openedDoors = new Dictionary<Door, bool>();
        /// <summary>
        /// The carried load lives in a private inventory that is never shown to players; SaveCarry
        /// copies it into the ZDO so other peers and a later load can see it.
        /// </summary>
        readonly Inventory _carry = new Inventory("dsort_carry", null, 8, 4);
        /// <summary>
        /// Remembers the first chest each item kind was taken from, so a load nobody can accept
        /// goes back there before anywhere else.
        /// </summary>
        readonly Dictionary<ChestSorter.Key, Container> _origins = new Dictionary<ChestSorter.Key, Container>();
        readonly HashSet<Container> _unreachableThisJob = new HashSet<Container>();
        /// <summary>
        /// Entries are "group@instanceId" (see NoRoomKey), which marks one chest full for one group
        /// only; they are cleared at the start of each job.
        /// </summary>
        readonly HashSet<string> _noRoom = new HashSet<string>();
        readonly HashSet<string> _givenUp = new HashSet<string>();
        /// <summary>
        /// Chests where a whole visit did nothing; NextStop skips them for the rest of the job
        /// unless a later visit there achieves something.
        /// </summary>
        readonly HashSet<Container> _fruitless = new HashSet<Container>();
        string _visualPrefab = "";
        readonly List<Renderer> _hiddenRenderers = new List<Renderer>();

        enum State
        {
            Idle = 0,
            Walking = 1,
            Working = 2,
            Returning = 3,
            Visiting = 4,
        }

        public bool Busy => _state != State.Idle;

        void Awake()
        {
            _nview = GetComponent<ZNetView>();
            _ai = GetComponent<MonsterAI>();
            _humanoid = GetComponent<Humanoid>();
            _vis = GetComponent<VisEquipment>();
            if (_ai != null) AIs.Add(_ai);
            if (_humanoid != null) Characters.Add(_humanoid);
            All.Add(this);
            if (_nview != null && _nview.GetZDO() != null)
                _nview.Register(RpcPluck, new Action<long>(RPC_Pluck));
        }

        void OnDestroy()
        {
            AIs.Remove(_ai);
            Characters.Remove(_humanoid);
            All.Remove(this);
            _builder?.Dispose();
            _builder = null;
            CloseLid();
            if (_visual != null) Destroy(_visual);
        }

        internal void Bind(SortingBell bell, Vector3 home)
        {
            ZDO zdo = _nview.GetZDO();
            zdo.Set(Links.Key, Links.NewKey());
            zdo.Set(Links.ChestKey, bell.Key);
            zdo.Set(ZdoHome, home);
        }

        internal void Adopt(SortingBell bell)
        {
            if (OwnKey != 0 && ChestKey == bell.Key) return;
            if (!_nview.IsOwner()) _nview.ClaimOwnership();
            ZDO zdo = _nview.GetZDO();
            if (OwnKey == 0) zdo.Set(Links.Key, Links.NewKey());
            if (ChestKey != bell.Key)
            {
                zdo.Set(Links.ChestKey, bell.Key);
                DvergrSorterPlugin.Log.LogInfo(string.Format("Dvergr at {0} bound to the payment chest at {1}",
                    transform.position, bell.transform.position));
            }
        }

        /// <summary>
        /// Home is kept in the payment chest's local frame, so it moves with a chest on a moving
        /// frame. With no chest or no frame, the stored world position is used, falling back to
        /// where the dvergr stands.
        /// </summary>
        Vector3 Home
        {
            get
            {
                SortingBell bell = FindBell();
                if (bell == null || Frames.Of(bell) == null)
                    return _nview.GetZDO().GetVec3(ZdoHome, transform.position);
                // The local offset is worked out again only when the bound chest changes, so one
                // unchanged world position is not reprojected every frame.
                if (_homeBell != bell)
                {
                    _homeBell = bell;
                    _homeOnBell = bell.transform.InverseTransformPoint(bell.HomePosition());
                }
                return bell.transform.TransformPoint(_homeOnBell);
            }
        }

        Transform Frame => Frames.Of(FindBell());

        Vector3 ToLocal(Vector3 world) => Frames.ToLocal(Frame, world);

        Vector3 ToWorld(Vector3 local) => Frames.ToWorld(Frame, local);

        /// <summary>
        /// Work continues only while the chest holds more coins than are still owed; a legacy chest
        /// never pays.
        /// </summary>
        bool CanKeepWorking()
        {
            SortingBell bell = FindBell();
            return bell != null && !bell.IsLegacyBell && bell.Coins > _owed;
        }

        /// <summary>
        /// The cost builds up in _owed and is charged in one go. Whatever the chest can't cover
        /// stays owed and is charged again on the next call. Example: 3 stacks at 2 coins each with
        /// 4 in the chest charge 4 and leave 2 owed.
        /// </summary>
        void Earn(int stacksDelivered)
        {
            _owed += stacksDelivered * DvergrSorterPlugin.CoinsPerStack.Value;
            if (_owed <= 0) return;
            SortingBell bell = FindBell();
            if (bell == null) return;
            int taken = bell.Charge(_owed);
            _owed -= taken;
            if (taken > 0)
                DvergrSorterPlugin.Log.LogInfo(string.Format("Took {0} coins ({1} left)", taken, bell.Coins));
        }

        SortingBell FindBell()
        {
            long key = ChestKey;
            if (key == 0) return null;
            foreach (SortingBell bell in SortingBell.All)
                if (bell.Key == key) return bell;
            return null;
        }

        internal bool IsValid => _nview != null && _nview.IsValid();

        internal ZDOID Id => _nview.GetZDO().m_uid;

        internal long OwnKey => _nview.GetZDO().GetLong(Links.Key, 0L);

        internal long ChestKey => _nview.GetZDO().GetLong(Links.ChestKey, 0L);

        /// <summary>
        /// Takes ownership first so the carry, lid and destroy changes are made by the peer allowed
        /// to write them. Anything carried is stashed or dropped before the object goes away.
        /// </summary>
        internal void Dismiss()
        {
            if (!_nview.IsOwner()) _nview.ClaimOwnership();
            CloseLid();
            if (_carry.NrOfItems() > 0)
            {
                StashCarry(null);
            }
            else
            {
                // DropStrayCarry does nothing while a plan exists, so the plan is cleared first to
                // let a saved carry be recovered.
                _plan = null;
                DropStrayCarry();
            }
            _nview.Destroy();
        }

        /// <summary>
        /// Loaded lazily from the ZDO the first time it is used. StartJob sets _cache to null so
        /// the next use reads the synced value again.
        /// </summary>
        internal ReachCache Cache =>
            _cache ?? (_cache = ReachCache.Deserialize(_nview.GetZDO().GetString(ZdoCache, "")));

        void SaveCache()
        {
            if (_nview.IsOwner()) _nview.GetZDO().Set(ZdoCache, Cache.Serialize());
        }

        /// <summary>
        /// Stored as lines of "chestId&lt;TAB&gt;group". Lines with no tab, or a tab in first
        /// place, are skipped, so an empty string gives an empty map.
        /// </summary>
        internal Dictionary<string, string> LoadHomes()
        {
            var homes = new Dictionary<string, string>();
            foreach (string line in _nview.GetZDO().GetString(ZdoHomes, "").Split('\n'))
            {
                int tab = line.IndexOf('\t');
                if (tab > 0) homes[line.Substring(0, tab)] = line.Substring(tab + 1);
            }
            return homes;
        }

        /// <summary>
        /// Merges this plan's owners into the saved map instead of replacing it, so homes for
        /// chests outside this job are kept. "#locked" removes the entry.
        /// </summary>
        void SaveHomes()
        {
            if (_plan == null || !_nview.IsOwner()) return;
            Dictionary<string, string> homes = LoadHomes();
            foreach (KeyValuePair<Container, string> owner in _plan.Owner)
            {
                if (owner.Value == SortPlan.LockedOwner) homes.Remove(ReachCache.Id(owner.Key));
                else homes[ReachCache.Id(owner.Key)] = owner.Value;
            }
            _nview.GetZDO().Set(ZdoHomes, string.Join("\n", homes.Select(kv => kv.Key + "\t" + kv.Value)));
            _plan.HomesChanged = false;
        }

        internal void ForgetHomes()
        {
            if (!_nview.IsOwner()) _nview.ClaimOwnership();
            _nview.GetZDO().Set(ZdoHomes, "");
        }

        internal void ForgetCache()
        {
            if (!_nview.IsOwner()) _nview.ClaimOwnership();
            Cache.Clear();
            SaveCache();
        }

        /// <summary>
        /// Everything is reset here, so a finished or abandoned job leaves nothing behind. Chests
        /// the cache marks blocked are counted but not planned.
        /// </summary>
        public void StartJob(SortingBell bell, List<Container> inRange, bool quiet = false)
        {
            _quietJob = quiet;
            if (!_nview.IsOwner()) _nview.ClaimOwnership();
            if (bell != null) _nview.GetZDO().Set(ZdoHome, bell.HomePosition());
            _cache = null;
            _plan = null;
            // Runs after _plan is cleared so a carry left from an earlier session is put away
            // before new work begins.
            DropStrayCarry();

            var reachable = new List<Container>();
            int blocked = 0;
            foreach (Container c in inRange)
            {
                if (Cache.IsBlocked(c)) blocked++;
                else reachable.Add(c);
            }
            _plan = ChestSorter.Plan(reachable, LoadHomes());
            SaveHomes();
            _moved = _skipped = _plucked = _visits = 0;
            _origins.Clear();
            _unreachableThisJob.Clear();
            _noRoom.Clear();
            _givenUp.Clear();
            _fruitless.Clear();
            _replanned = false;
            // A quiet rescan with nothing to do returns without logging, saying anything or
            // building a grid.
            if (quiet && _plan.Tasks.Count == 0)
            {
                _plan = null;
                return;
            }
            // A grid is rebuilt by force only for jobs the player asked for; quiet rescans reuse a
            // fresh grid.
            if (_plan.Tasks.Count > 0) EnsureGrid(!quiet);

            DvergrSorterPlugin.Log.LogInfo(
                string.Format("Job: {0} chests in range, {1} reachable, {2} unreachable; ", inRange.Count, reachable.Count, blocked) +
                string.Format("{0} item types, {1} carries", _plan.Homes.Count, _plan.Tasks.Count));
            foreach (SortTask task in _plan.Tasks)
                DvergrSorterPlugin.Log.LogInfo(string.Format("  plan: {0} [{1}]  {2} -> {3}",
                    task.Key, task.Group, ChestSorter.Describe(task.From), ChestSorter.Describe(task.To)));

            if (_plan.Tasks.Count == 0)
            {
                _plan = null;
                Say(blocked > 0
                    ? string.Format("Everything I can reach is in order. ({0} chests I can't get to.)", blocked)
                    : "Everything is already in its place.");
                return;
            }
            if (!quiet) Say("I'll tidy up.");
            NextStop();
        }

        /// <summary>
        /// Only allowed when idle. The navmesh check is logged only, and the walk starts either
        /// way.
        /// </summary>
        public void Come(Vector3 point)
        {
            if (Busy)
            {
                Say("I'm busy.");
                return;
            }
            if (!_nview.IsOwner()) _nview.ClaimOwnership();
            _targetPoint = point;
            Pathfinding pathfinding = Pathfinding.instance;
            bool quickPath = pathfinding != null && pathfinding.HavePath(transform.position, point, _ai.m_pathAgentType);
            DvergrSorterPlugin.Log.LogInfo(string.Format("Come: from {0} to {1}, quick path check {2}",
                transform.position, point, quickPath));
            Say("Coming.");
            _doorAssistTarget = null;
            SetState(State.Visiting);
        }

        /// <summary>
        /// The instance ID is unique only during this session, which is enough because _noRoom is
        /// cleared per job.
        /// </summary>
        static string NoRoomKey(string group, Container c) => group + "@" + c.GetInstanceID();

        string GroupOf(ItemDrop.ItemData item) => ChestSorter.HomeKey(_plan, item);

        bool Usable(Container c) => c != null && !_unreachableThisJob.Contains(c);

        IEnumerable<Container> OpenHomes(string group)
        {
            if (!_plan.Homes.TryGetValue(group, out List<Container> homes))
                return Enumerable.Empty<Container>();
            return homes.Where(h => Usable(h) && !_noRoom.Contains(NoRoomKey(group, h)));
        }

        /// <summary>
        /// An item is worth picking up only if its group isn't given up and has an open home other
        /// than the chest it is in now.
        /// </summary>
        bool Actionable(ItemDrop.ItemData item, Container where)
        {
            string group = GroupOf(item);
            return !_givenUp.Contains(group) && OpenHomes(group).Any(h => h != where);
        }

        Container Nearest(IEnumerable<Container> chests)
        {
            return chests.Where(Usable)
                .OrderBy(c => (c.transform.position - transform.position).sqrMagnitude)
                .FirstOrDefault();
        }

        /// <summary>
        /// Order of preference: a home for something carried; otherwise give up those groups and go
        /// to an origin chest, then to any unlocked planned chest with room. If none is found the
        /// load is dropped. With empty hands, go to the nearest chest holding items that can be
        /// moved. Once MaxVisitsPerJob is reached the dvergr always heads home.
        /// </summary>
        void NextStop()
        {
            Container next = null;
            if (_plan != null && _visits < MaxVisitsPerJob)
            {
                if (_carry.NrOfItems() > 0)
                {
                    List<string> groups = _carry.GetAllItems().Select(i => GroupOf(i)).Distinct().ToList();
                    next = Nearest(groups.Where(g => !_givenUp.Contains(g)).SelectMany(g => OpenHomes(g)));
                    if (next == null)
                    {
                        // Marking the groups as given up before choosing where to unload makes
                        // FinishWork deposit them at the next chest rather than look for a home
                        // again.
                        foreach (string g in groups) _givenUp.Add(g);
                        next = Nearest(_carry.GetAllItems()
                                .Select(i => _origins.TryGetValue(ChestSorter.KeyOf(i), out Container origin) ? origin : null)
                                .Where(o => o != null && !ChestLock.IsLocked(o)
                                         && _carry.GetAllItems().Any(i => ChestSorter.HasRoomFor(o, i))))
                            ?? Nearest(_plan.Chests.Where(c => !_plan.Locked.Contains(c)
                                         && _carry.GetAllItems().Any(i => ChestSorter.HasRoomFor(c, i))));
                        if (next == null) DropCarryOnGround("No room anywhere for this. I'll leave it here.");
                    }
                }
                if (next == null && _carry.NrOfItems() == 0)
                {
                    next = Nearest(_plan.Chests.Where(c => !_fruitless.Contains(c)
                        && ChestSorter.Foreign(_plan, c).Any(i => Actionable(i, c))));
                }
            }
            _target = next;
            _doorAssistTarget = null;
            if (_target == null)
            {
                SetState(State.Returning);
                return;
            }
            _targetPoint = _target.transform.position;
            SetState(State.Walking);
        }

        /// <summary>
        /// Returns false only when the dvergr dismissed itself this tick, so the caller should stop
        /// using it.
        /// </summary>
        internal bool Tick(float dt)
        {
            // A sleeping MonsterAI ignores movement, so it is woken every tick.
            if (_ai.IsSleeping())
            {
                Wakeup(_ai);
                DvergrSorterPlugin.Log.LogInfo("Woke the dvergr up");
            }
            TickGridBuilder();
            _stateTime += dt;
            if (CheckOrphan(dt)) return false;
            if (_state != State.Idle) HandleDoors(dt);

            switch (_state)
            {
                case State.Idle:
                {
                    // 4 is the squared distance, so anything within 2 m of home counts as home.
                    if ((transform.position - Home).sqrMagnitude > 4f)
                    {
                        Walk(dt, Home, 1f, null);
                        if (IsStuck()) TeleportHome("stuck while idle");
                    }
                    else
                    {
                        _ai.StopMoving();
                        // Progress is reset while idle so walking off later doesn't count as stuck
                        // straight away.
                        _lastProgressPos = ToLocal(transform.position);
                        _lastProgressTime = Time.time;
                    }
                    // Every 2 s a load saved before the last unload is recovered, but only while
                    // there is no plan.
                    _idleCarryCheck += dt;
                    if (_idleCarryCheck > 2f)
                    {
                        _idleCarryCheck = 0f;
                        DropStrayCarry();
                    }
                    _rescanTimer += dt;
                    if (_rescanTimer >= DvergrSorterPlugin.RescanSeconds.Value)
                    {
                        _rescanTimer = 0f;
                        SortingBell bell = FindBell();
                        if (bell != null && CanKeepWorking())
                        {
                            _saidBroke = false;
                            StartJob(bell, ChestSorter.FindContainers(bell.transform.position,
                                DvergrSorterPlugin.SortRadius.Value), true);
                        }
                        else if (bell != null && !_saidBroke)
                        {
                            _saidBroke = true;
                            Say("No coins, no work. I'll be resting.");
                        }
                    }
                    break;
                }
                case State.Walking:
                {
                    if (_target == null)
                    {
                        NextStop();
                        break;
                    }
                    bool arrived = Walk(dt, _targetPoint, ArriveDistance, _target) || CloseEnough(_target);
                    LogProgress(dt);
                    if (arrived)
                        BeginWork();
                    else if (IsStuck() || _stateTime > ChestTimeout)
                    {
                        // Recovery order: first re-plan the grid path once, then open doors along
                        // the line, and only then give up on the chest.
                        if (!TryReplan() && !TryDoorAssist(_target.transform.position))
                            GiveUpOnTarget();
                    }
                    break;
                }
                case State.Visiting:
                {
                    bool arrived = Walk(dt, _targetPoint, 1.5f, null);
                    LogProgress(dt);
                    if (arrived)
                    {
                        _ai.StopMoving();
                        CloseAllDoors();
                        Say("Here I am.");
                        DvergrSorterPlugin.Log.LogInfo(string.Format("Arrived at {0}", transform.position));
                        SetState(State.Idle);
                    }
                    else if (IsStuck() || _stateTime > ChestTimeout)
                    {
                        if (!TryDoorAssist(_targetPoint))
                        {
                            DvergrSorterPlugin.Log.LogInfo(string.Format(
                                "Couldn't come to {0}: stopped at {1}, path corners {2}",
                                _targetPoint, transform.position, PathOf(_ai)?.Count ?? -1));
                            Say("I can't find a way there.");
                            CloseAllDoors();
                            SetState(State.Idle);
                        }
                    }
                    break;
                }
                case State.Working:
                {
                    _ai.StopMoving();
                    if (_target != null) LookAt(_ai, _target.transform.position);
                    if (_stateTime >= WorkSeconds) FinishWork();
                    break;
                }
                case State.Returning:
                {
                    bool home = Walk(dt, Home, 1f, null);
                    if (home || IsStuck() || _stateTime > ChestTimeout)
                    {
                        // A teleport home when stuck still counts as arriving, so the leftover
                        // load is stashed and the job ends.
                        if (!home) TeleportHome("stuck on the way back");
                        _ai.StopMoving();
                        CloseAllDoors();
                        if (_carry.NrOfItems() > 0) StashCarry("I'll put these back for now.");
                        string summary = string.Format("Done! Moved {0} stacks.", _moved);
                        if (_skipped > 0)
                            summary += string.Format(" Couldn't get to {0} chest{1}; I'll try again later.",
                                _skipped, _skipped == 1 ? "" : "s");
                        if (_plucked > 0) summary += " Someone kept taking my loads!";
                        // Quiet rescans stay silent unless something was moved or a load was
                        // taken.
                        if (!_quietJob || _moved > 0 || _plucked > 0) Say(summary);
                        DvergrSorterPlugin.Log.LogInfo(summary);
                        _plan = null;
                        // The idle rescan countdown starts over after every job.
                        _rescanTimer = 0f;
                        SetState(State.Idle);
                    }
                    break;
                }
            }
            return true;
        }

        void TeleportHome(string why)
        {
            Vector3 spot = Home + Vector3.up * 0.1f;
            DvergrSorterPlugin.Log.LogInfo(string.Format("Rescue ({0}): {1} -> {2}", why, transform.position, spot));
            _ai.StopMoving();
            transform.position = spot;
            // The rigidbody is moved and stopped too; otherwise physics would carry the body back
            // and keep its old momentum.
            Rigidbody body = GetComponent<Rigidbody>();
            if (body != null)
            {
                body.position = spot;
                body.linearVelocity = Vector3.zero;
            }
            // Progress uses the chest frame's local coordinates, so a moving frame isn't mistaken
            // for walking.
            _lastProgressPos = ToLocal(spot);
            _lastProgressTime = Time.time;
            _pathPlanned = false;
            _path = null;
            _pathTask = null;
            Say("Got myself lost. Back to the chest.");
        }

        void BeginWork()
        {
            _ai.StopMoving();
            Cache.MarkReachable(_target);
            SaveCache();
            // The lid is opened and later closed only when this dvergr claimed an unused chest, so
            // a chest a player has open is left alone.
            _targetLidOpen = !_target.IsInUse() && ChestSorter.Claim(_target);
            if (_targetLidOpen) _target.SetInUse(true);
            SetState(State.Working);
        }

        /// <summary>
        /// Steps: drop off what belongs here; if some still don't fit, take out foreign stacks to
        /// make room and try again; mark what still won't fit as no room and ask for an overflow
        /// home; charge coins; unload given-up groups; then pick up what can be moved if there is
        /// money.
        /// </summary>
        void FinishWork()
        {
            CloseLid();
            Container here = _target;
            _visits++;
            string where = ChestSorter.Describe(here);
            Func<ItemDrop.ItemData, bool> belongsHere = i => ChestSorter.IsHomeOf(_plan, GroupOf(i), here);

            int delivered = ChestSorter.Deposit(here, _carry, belongsHere);
            if (_carry.GetAllItems().Any(belongsHere))
            {
                // Foreign stacks whose homes have the most room are taken out first. The loop
                // stops at the first take that fails, since the carry is then full.
                int cleared = 0;
                foreach (ItemDrop.ItemData item in ChestSorter.Foreign(_plan, here)
                    .OrderByDescending(i => ChestSorter.RoomAtHomes(_plan, i, _carry, h => OpenHomes(GroupOf(i)).Contains(h))))
                {
                    if (ChestSorter.Take(here, _carry, item, item.m_stack) <= 0) break;
                    NoteOrigin(item, here);
                    cleared++;
                }
                if (cleared > 0)
                {
                    DvergrSorterPlugin.Log.LogInfo(string.Format("Made room in {0}: took out {1} out-of-place stacks", where, cleared));
                    delivered += ChestSorter.Deposit(here, _carry, belongsHere);
                }
                // ToList copies the groups first because AddOverflowHome changes the plan while
                // the loop runs.
                foreach (string group in _carry.GetAllItems().Where(belongsHere).Select(i => GroupOf(i)).Distinct().ToList())
                {
                    _noRoom.Add(NoRoomKey(group, here));
                    Container overflow = ChestSorter.AddOverflowHome(_plan, group, here);
                    DvergrSorterPlugin.Log.LogInfo(where + " is full for " + group +
                        (overflow != null ? "; overflow -> " + ChestSorter.Describe(overflow) : ""));
                }
            }
            // Only stacks delivered to their real home are charged; putting given-up stacks back
            // is free.
            Earn(delivered);
            _moved += delivered;

            int putBack = ChestSorter.Deposit(here, _carry, i => _givenUp.Contains(GroupOf(i)));
            if (putBack > 0)
                DvergrSorterPlugin.Log.LogInfo(string.Format("Put back {0} stacks in {1} (nowhere to take them)", putBack, where));

            int picked = 0;
            bool paid = CanKeepWorking();
            if (!paid && !_saidBroke)
            {
                _saidBroke = true;
                Say("Out of coins. I'll finish what I'm carrying.");
            }
            // When unpaid the filter lets nothing through, so only carrying work continues.
            foreach (ItemDrop.ItemData item in ChestSorter.Foreign(_plan, here).Where(i => paid && Actionable(i, here)).ToList())
            {
                int room = RoomOrMakeable(item, here);
                if (room > 0)
                {
                    if (ChestSorter.Take(here, _carry, item, Math.Min(room, item.m_stack)) <= 0) break;
                    NoteOrigin(item, here);
                    picked++;
                }
            }

            // A visit counts as fruitless only if nothing moved and the hands are empty; a chest
            // the dvergr leaves while carrying is not written off.
            if (delivered == 0 && putBack == 0 && picked == 0 && _carry.NrOfItems() == 0)
            {
                _fruitless.Add(here);
                DvergrSorterPlugin.Log.LogInfo("At " + where + ": nothing I can do here this round");
            }
            else
            {
                _fruitless.Remove(here);
            }
            if (_plan.HomesChanged) SaveHomes();
            if (delivered > 0 || picked > 0)
                DvergrSorterPlugin.Log.LogInfo(string.Format("At {0}: dropped off {1} stacks, picked up {2}; carrying {3} stacks",
                    where, delivered, picked, _carry.NrOfItems()));
            UpdateHands();
            NextStop();
        }

        /// <summary>
        /// Returns how much of the item can be carried toward its homes. It is 0 when the homes
        /// have room only because of the current load, so the load goes first. A home holding
        /// foreign stacks allows a whole stack because room can be made there. Otherwise an
        /// overflow home is tried.
        /// </summary>
        int RoomOrMakeable(ItemDrop.ItemData item, Container from)
        {
            string key = GroupOf(item);
            int room = ChestSorter.RoomAtHomes(_plan, item, _carry, h => OpenHomes(key).Contains(h));
            if (room > 0) return room;
            // Passing no carry checks the homes' own free space. If that is positive, the only
            // blocker is what is already carried, so nothing more is taken.
            if (ChestSorter.RoomAtHomes(_plan, item, null, h => OpenHomes(key).Contains(h)) > 0) return 0;

            foreach (Container home in OpenHomes(key).Where(h => h != from).ToList())
            {
                if (ChestSorter.Foreign(_plan, home).Count > 0) return item.m_stack;
                _noRoom.Add(NoRoomKey(key, home));
                DvergrSorterPlugin.Log.LogInfo(ChestSorter.Describe(home) + " is full of " + key + " only");
            }
            Container overflow = ChestSorter.AddOverflowHome(_plan, key, from);
            if (overflow == null) return 0;
            DvergrSorterPlugin.Log.LogInfo("Overflow for " + key + " -> " + ChestSorter.Describe(overflow));
            return ChestSorter.RoomAtHomes(_plan, item, _carry, h => OpenHomes(key).Contains(h));
        }

        void NoteOrigin(ItemDrop.ItemData item, Container from)
        {
            ChestSorter.Key key = ChestSorter.KeyOf(item);
            // Only the first source is kept, so later chests don't overwrite where an item kind
            // came from.
            if (!_origins.ContainsKey(key)) _origins[key] = from;
        }

        void UpdateHands()
        {
            if (_carry.NrOfItems() > 0) StowWeapons();
            else RestoreWeapons();
            SaveCarry();
        }

        void GiveUpOnTarget()
        {
            Container chest = _target;
            DvergrSorterPlugin.Log.LogInfo(
                string.Format("Couldn't reach {0} (aimed at {1}, dvergr at {2}, ", ChestSorter.Describe(chest), _targetPoint, transform.position) +
                string.Format("path corners {0}, after {1:F1}s)", PathOf(_ai)?.Count ?? -1, _stateTime));
            // A chest gets one retry from home when the dvergr is more than 4 m from home; after
            // that it is marked unreachable in the cache and for this job.
            if (_retriedFromHome != chest && (transform.position - Home).magnitude > 4f)
            {
                _retriedFromHome = chest;
                TeleportHome("lost on the way to a chest");
                _targetPoint = chest.transform.position;
                SetState(State.Walking);
                return;
            }
            _retriedFromHome = null;
            Cache.MarkUnreachable(chest, DvergrSorterPlugin.UnreachableRetryMinutes.Value);
            SaveCache();
            _skipped++;
            _unreachableThisJob.Add(chest);
            NextStop();
        }

        /// <summary>
        /// Only the owner writes. An empty load is stored as a zero-length array, which
        /// DropStrayCarry treats the same as missing. The prefab and label describe only the first
        /// item, while the label's count is the total of all stacks.
        /// </summary>
        void SaveCarry()
        {
            if (!_nview.IsOwner()) return;
            ZDO zdo = _nview.GetZDO();
            var pkg = new ZPackage();
            _carry.Save(pkg);
            zdo.Set(ZdoCarry, _carry.NrOfItems() > 0 ? pkg.GetArray() : new byte[0]);
            ItemDrop.ItemData first = _carry.GetAllItems().FirstOrDefault();
            zdo.Set(ZdoCarryPrefab, first != null && first.m_dropPrefab != null ? first.m_dropPrefab.name : "");
            zdo.Set(ZdoCarryLabel, first != null
                ? string.Format("{0} x{1}", first.m_shared.m_name, _carry.GetAllItems().Sum(i => i.m_stack))
                : "");
        }

        void DropStrayCarry()
        {
            if (_plan != null) return;
            byte[] saved = _nview.GetZDO().GetByteArray(ZdoCarry, null);
            if (saved == null || saved.Length == 0) return;
            // The carry is emptied before loading so the saved items aren't added to any left
            // over.
            _carry.RemoveAll();
            _carry.Load(new ZPackage(saved));
            if (_carry.NrOfItems() > 0)
            {
                DvergrSorterPlugin.Log.LogInfo("Found an unfinished load; putting it away");
                StashCarry("I lost track of what I was doing. I've put it away.");
                return;
            }
            SaveCarry();
        }

        /// <summary>
        /// Fills the nearest unlocked chests around the payment chest, or around the dvergr if
        /// there is none; whatever is left is dropped on the ground.
        /// </summary>
        void StashCarry(string line)
        {
            SortingBell bell = FindBell();
            Vector3 center = bell != null ? bell.transform.position : transform.position;
            foreach (Container chest in ChestSorter.FindContainers(center, DvergrSorterPlugin.SortRadius.Value)
                .Where(c => !ChestLock.IsLocked(c))
                .OrderBy(c => (c.transform.position - transform.position).sqrMagnitude))
            {
                if (_carry.NrOfItems() == 0) break;
                ChestSorter.Deposit(chest, _carry, _ => true);
            }
            if (_carry.NrOfItems() > 0)
            {
                DropCarryOnGround(line);
                return;
            }
            UpdateHands();
            if (line != null) Say(line);
        }

        void DropCarryOnGround(string line)
        {
            Vector3 spot = (_vis != null && _vis.m_rightHand != null
                    ? _vis.m_rightHand.position
                    : transform.position + Vector3.up)
                + transform.forward * 0.6f;
            // A copy of the list is iterated because items are removed as they drop. An item that
            // fails to drop is kept and logged so it isn't lost.
            foreach (ItemDrop.ItemData item in _carry.GetAllItems().ToList())
            {
                try
                {
                    // Items loaded from a package may have no drop prefab, and without one
                    // DropItem can't create the world object.
                    if (item.m_dropPrefab == null && ObjectDB.instance != null)
                        item.m_dropPrefab = ObjectDB.instance.GetItemPrefab(item.m_shared);
                    ItemDrop.DropItem(item, item.m_stack, spot, Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f));
                    _carry.RemoveItem(item);
                }
                catch (Exception e)
                {
                    DvergrSorterPlugin.Log.LogError("Couldn't drop " + item.m_shared.m_name + "; keeping it: " + e.Message);
                }
            }
            UpdateHands();
            if (line != null) Say(line);
        }

        /// <summary>
        /// Holding does nothing. Any peer can ask; the owner checks and does the drop in RPC_Pluck.
        /// </summary>
        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            if (hold || !IsCarryingVisibly) return false;
            _nview.InvokeRPC(RpcPluck);
            return true;
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

        internal bool IsCarryingVisibly =>
            _nview != null && _nview.IsValid() && _nview.GetZDO().GetString(ZdoCarryPrefab, "") != "";

        internal string CarryLabel => _nview.GetZDO().GetString(ZdoCarryLabel, "");

        void RPC_Pluck(long sender)
        {
            // Only the owner has the real carry, so other peers ignore the call.
            if (!_nview.IsOwner() || _carry.NrOfItems() == 0) return;
            DvergrSorterPlugin.Log.LogInfo(string.Format("Load plucked by peer {0}", sender));
            _plucked++;
            DropCarryOnGround("Hey! Fine, keep it.");
            // The load is gone, so the current target is abandoned and the next stop is chosen
            // again.
            if (_state == State.Walking || _state == State.Working)
            {
                CloseLid();
                NextStop();
            }
        }

        /// <summary>
        /// Names are saved in the ZDO so RestoreWeapons can re-equip them even on another peer
        /// after a change of owner.
        /// </summary>
        void StowWeapons()
        {
            if (_humanoid == null) return;
            var stowed = new List<string>();
            foreach (ItemDrop.ItemData item in new[] { RightItem(_humanoid), LeftItem(_humanoid) })
            {
                if (item != null)
                {
                    stowed.Add(item.m_shared.m_name);
                    _humanoid.UnequipItem(item, false);
                }
            }
            if (stowed.Count > 0)
            {
                _nview.GetZDO().Set(ZdoWeapons, string.Join("|", stowed));
                DvergrSorterPlugin.Log.LogInfo("Put away " + string.Join(", ", stowed));
            }
        }

        void RestoreWeapons()
        {
            if (_humanoid == null) return;
            string saved = _nview.GetZDO().GetString(ZdoWeapons, "");
            if (saved == "") return;
            foreach (string name in saved.Split('|'))
            {
                ItemDrop.ItemData item = _humanoid.GetInventory().GetAllItems().FirstOrDefault(i => i.m_shared.m_name == name);
                if (item != null) _humanoid.EquipItem(item, false);
            }
            _nview.GetZDO().Set(ZdoWeapons, "");
        }

        /// <summary>
        /// Runs every frame on every peer. The renderers are collected once per carry: those under
        /// the hands or hand models, plus any named like a bow, not counting the carried item's own
        /// model.
        /// </summary>
        void HideHandWeapons(bool hide)
        {
            if (!hide)
            {
                if (!_weaponsHidden) return;
                foreach (Renderer r in _hiddenRenderers)
                    if (r != null) r.enabled = true;
                _hiddenRenderers.Clear();
                _weaponsHidden = false;
                return;
            }
            if (!_weaponsHidden)
            {
                _hiddenRenderers.Clear();
                var hands = new List<Transform>();
                if (_vis != null)
                {
                    if (_vis.m_rightHand != null) hands.Add(_vis.m_rightHand);
                    if (_vis.m_leftHand != null) hands.Add(_vis.m_leftHand);
                    foreach (GameObject model in new[] { RightHandModel(_vis), LeftHandModel(_vis) })
                        if (model != null) hands.Add(model.transform);
                }
                foreach (Renderer r in GetComponentsInChildren<Renderer>(true))
                {
                    if (_visual != null && r.transform.IsChildOf(_visual.transform)) continue;
                    bool inHand = hands.Any(t => r.transform.IsChildOf(t));
                    string label = r.name.ToLowerInvariant() + "|" +
                        (r.transform.parent != null ? r.transform.parent.name.ToLowerInvariant() : "");
                    bool bow = label.Contains("bow") || label.Contains("arbalest");
                    if ((inHand || bow) && r.enabled) _hiddenRenderers.Add(r);
                }
                if (!_loggedHidden)
                {
                    _loggedHidden = true;
                    DvergrSorterPlugin.Log.LogInfo(_hiddenRenderers.Count > 0
                        ? "Hiding while carrying: " + string.Join(", ", _hiddenRenderers.Select(r => r.name))
                        : "Found nothing to hide. Model parts: " + string.Join(", ",
                            GetComponentsInChildren<Renderer>(true).Select(r => r.name).Distinct()));
                }
                _weaponsHidden = true;
            }
            // Applied every frame because equipment updates can turn renderers back on.
            foreach (Renderer r in _hiddenRenderers)
                if (r != null && r.enabled) r.enabled = false;
        }

        /// <summary>
        /// The visual follows the synced prefab name, so every peer shows the carried item, not
        /// just the owner.
        /// </summary>
        void Update()
        {
            if (_nview == null || !_nview.IsValid()) return;
            string prefab = _nview.GetZDO().GetString(ZdoCarryPrefab, "");
            HideHandWeapons(prefab != "");
            if (prefab == _visualPrefab) return;
            _visualPrefab = prefab;
            if (_visual != null)
            {
                Destroy(_visual);
                _visual = null;
            }
            if (prefab != "") _visual = CreateHandVisual(prefab);
        }

        GameObject CreateHandVisual(string prefabName)
        {
            GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefabName) : null;
            if (prefab == null) return null;

            // Stops the copy from registering as a networked object; the flag is reset in finally
            // so one failure doesn't leave it stuck on.
            ZNetView.m_forceDisableInit = true;
            GameObject shown;
            try
            {
                shown = Instantiate(prefab, transform, false);
            }
            finally
            {
                ZNetView.m_forceDisableInit = false;
            }
            // Physics, scripts and colliders are removed so the copy is only for show and doesn't
            // push or interact with anything.
            foreach (Collider c in shown.GetComponentsInChildren<Collider>(true)) Destroy(c);
            foreach (MonoBehaviour b in shown.GetComponentsInChildren<MonoBehaviour>(true)) Destroy(b);
            foreach (Rigidbody r in shown.GetComponentsInChildren<Rigidbody>(true)) Destroy(r);

            Vector3 parentScale = transform.lossyScale;
            Vector3 ownScale = prefab.transform.localScale;
            // Undoes the parent's scale so the item keeps its own size; the 0.0001 floor avoids
            // dividing by zero.
            shown.transform.localScale = new Vector3(
                ownScale.x / Mathf.Max(parentScale.x, 0.0001f),
                ownScale.y / Mathf.Max(parentScale.y, 0.0001f),
                ownScale.z / Mathf.Max(parentScale.z, 0.0001f));
            shown.transform.rotation = Quaternion.identity;

            Bounds? bounds = VisibleBounds(shown);
            if (!bounds.HasValue)
            {
                shown.transform.localPosition = new Vector3(0f, CarryHeight, CarryForward);
                return shown;
            }
            Vector3 size = bounds.Value.size;
            // Lays the longest side along the local x axis.
            shown.transform.localRotation = size.x >= size.y && size.x >= size.z ? Quaternion.identity
                : size.y >= size.z ? Quaternion.Euler(0f, 0f, 90f)
                : Quaternion.Euler(0f, 90f, 0f);
            float longest = Mathf.Max(size.x, size.y, size.z);
            // Shrinks the item so its longest side is at most MaxHeldSize. Example: a 3 m model
            // with a setting of 1 is scaled by 0.4 and shown 1.2 m long.
            float scale = Mathf.Min(DvergrSorterPlugin.HeldItemScale.Value, MaxHeldSize / Mathf.Max(longest, 0.01f));
            shown.transform.localScale *= scale;
            Vector3 holdPoint = transform.TransformPoint(new Vector3(0f, CarryHeight, CarryForward));
            Bounds? scaled = VisibleBounds(shown);
            // Moves the visible centre onto the hold point, because model origins are often not
            // centred.
            if (scaled.HasValue) shown.transform.position += holdPoint - scaled.Value.center;
            DvergrSorterPlugin.Log.LogInfo(string.Format("Carrying {0}: model {1:F2} m shown at {2:F2} m",
                prefabName, longest, longest * scale));
            shown.name = "dsort_carried_" + prefabName;
            return shown;
        }

        static Bounds? VisibleBounds(GameObject go)
        {
            List<Renderer> renderers = go.GetComponentsInChildren<Renderer>(false)
                .Where(r => r.enabled && (r is MeshRenderer || r is SkinnedMeshRenderer) && r.bounds.size.sqrMagnitude > 0f)
                .ToList();
            if (renderers.Count == 0) return null;
            Bounds bounds = renderers[0].bounds;
            foreach (Renderer r in renderers) bounds.Encapsulate(r.bounds);
            return bounds;
        }

        static int BlockMask
        {
            get
            {
                // Zero means not yet read; layer masks are set up after load, so they are read on
                // first use.
                if (_blockMask == 0)
                    _blockMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");
                return _blockMask;
            }
        }

        /// <summary>
        /// Returns true only on arrival. The grid path is preferred; otherwise a line check every
        /// 0.4 s chooses between walking straight and navmesh MoveTo.
        /// </summary>
        bool Walk(float dt, Vector3 point, float stopDistance, Container target)
        {
            bool arrived = target != null
                ? CloseEnough(target)
                : new Vector2(point.x - transform.position.x, point.z - transform.position.z).magnitude <= stopDistance
                  && Mathf.Abs(point.y - transform.position.y) < 1.8f;
            if (arrived)
            {
                _ai.StopMoving();
                return true;
            }
            if (WalkGridPath(target, point)) return false;

            _lineCheckTimer -= dt;
            if (_lineCheckTimer <= 0f)
            {
                _lineCheckTimer = 0.4f;
                Vector3? direct = target != null
                    ? BestApproach(target)
                    : LineClear(point, null, 0.8f) ? point : (Vector3?)null;
                bool clear = direct.HasValue;
                if (clear) _direct = ToLocal(direct.Value);
                if (clear != _lineClear || !_loggedMode)
                    DvergrSorterPlugin.Log.LogInfo("  " + (clear
                        ? string.Format("straight line clear: walking directly to {0}", ToWorld(_direct))
                        : "no clear line: using pathfinding"));
                _lineClear = clear;
                _loggedMode = true;
            }
            Vector3 aim = ToWorld(_direct);
            // Walks straight only when the aim is within 1.5 m in height; larger steps are left to
            // the navmesh.
            if (_lineClear && Mathf.Abs(aim.y - transform.position.y) < 1.5f)
            {
                Vector3 dir = aim - transform.position;
                dir.y = 0f;
                if (dir.sqrMagnitude > 0.01f) _ai.MoveTowards(dir.normalized, false);
                return false;
            }
            return MoveTo(_ai, dt, point, stopDistance, false);
        }

        /// <summary>
        /// Paths from a grid are in that grid's coordinates and are turned back into world
        /// positions with the same grid.
        /// </summary>
        Vector3 Waypoint(int i) => _pathGrid == null ? _path[i] : _pathGrid.ToWorld(_path[i]);

        WalkGrid EnsureGrid(bool force)
        {
            // While a build is running the old grid is still used and no second builder starts.
            if (_builder != null) return _grid;
            SortingBell bell = FindBell();
            Vector3 center = bell != null ? bell.transform.position : Home;
            // A grid is stale after 120 s or once the chest has moved more than 1 grid unit from
            // its centre.
            bool stale = _grid == null || Time.time - _grid.BuiltAt > 120f
                || (_grid.Center - _grid.ToGrid(center)).sqrMagnitude > 1f;
            if (force || stale)
            {
                try
                {
                    _builder = new WalkGridBuilder(center, DvergrSorterPlugin.SortRadius.Value + 6f, BlockMask, Frames.Of(bell));
                }
                catch (Exception e)
                {
                    DvergrSorterPlugin.Log.LogError(string.Format("Walk grid failed to start: {0}", e));
                }
            }
            return _grid;
        }

        void TickGridBuilder()
        {
            if (_builder == null) return;
            _builder.Tick();
            if (!_builder.Done) return;
            if (_builder.Result != null)
            {
                _grid = _builder.Result;
                _pathPlanned = false;
            }
            _builder.Dispose();
            _builder = null;
            // The callback is cleared before it runs, so it runs once for one finished grid.
            if (_onGridReady != null && _grid != null)
            {
                Action<WalkGrid> ready = _onGridReady;
                _onGridReady = null;
                ready(_grid);
            }
        }

        bool SamePathGoal(Container target, Vector3 point)
        {
            if (!_pathPlanned || _pathTarget != target) return false;
            return target != null || (_pathPoint - point).sqrMagnitude < 0.25f;
        }

        static Func<Vector3, bool> GoalTest(Container target, Vector3 goal)
        {
            // A plain point must be reached within 1 m; for a chest, anywhere within 2.4 m around
            // it counts.
            if (target == null)
                return q => new Vector2(q.x - goal.x, q.z - goal.z).magnitude <= 1f && Mathf.Abs(q.y - goal.y) <= 1.2f;
            return q => new Vector2(q.x - goal.x, q.z - goal.z).magnitude <= 2.4f && Mathf.Abs(q.y - goal.y) <= 1f;
        }

        void PlanPath(WalkGrid grid, Container target, Vector3 point)
        {
            _pathPlanned = true;
            _pathTarget = target;
            _pathPoint = point;
            _path = null;
            _pathGrid = grid;
            Vector3 from = grid.ToGrid(transform.position);
            Vector3 goal = grid.ToGrid(target != null ? target.transform.position : point);
            Func<Vector3, bool> isGoal = GoalTest(target, goal);
            // The search runs on a worker thread with a 60000 limit. It captures grid, start and
            // goal, so later changes here don't affect it.
            _pathTask = Task.Run(() => grid.FindPath(from, isGoal, goal, 60000));
        }

        /// <summary>
        /// Returns true whenever the grid is driving, including while the search runs. Falls back
        /// when the start or goal is off the grid or no path was found.
        /// </summary>
        bool WalkGridPath(Container target, Vector3 point)
        {
            Vector3 goal = target != null ? target.transform.position : point;
            WalkGrid grid = EnsureGrid(false);
            if (grid == null || !grid.Contains(grid.ToGrid(goal)) || !grid.Contains(grid.ToGrid(transform.position)))
                return false;
            if (!SamePathGoal(target, point)) PlanPath(grid, target, point);

            if (_pathTask != null)
            {
                if (!_pathTask.IsCompleted)
                {
                    // Waits in place while the search runs instead of going off another way.
                    _ai.StopMoving();
                    return true;
                }
                _path = _pathTask.Status == TaskStatus.RanToCompletion ? _pathTask.Result : null;
                if (_pathTask.IsFaulted)
                    DvergrSorterPlugin.Log.LogError(string.Format("Path search failed: {0}", _pathTask.Exception?.GetBaseException()));
                _pathTask = null;
                // Starts at 1 because point 0 is where the dvergr already stands.
                _pathIdx = 1;
                string label = target != null ? ChestSorter.Describe(target) : goal.ToString();
                DvergrSorterPlugin.Log.LogInfo(_path != null
                    ? string.Format("  grid path to {0}: {1} steps, {2:F1} m", label, _path.Count, PathLength(_path))
                    : "  no grid path to " + label + "; falling back to direct/navmesh walking");
            }
            if (_path == null) return false;
            FollowPath(goal);
            return true;
        }

        static float PathLength(List<Vector3> path)
        {
            float length = 0f;
            for (int i = 1; i < path.Count; i++) length += Vector3.Distance(path[i - 1], path[i]);
            return length;
        }

        void FollowPath(Vector3 goal)
        {
            _skipTimer -= Time.deltaTime;
            if (_skipTimer <= 0f)
            {
                _skipTimer = 0.3f;
                // Skips up to 6 waypoints ahead, on nearly level ground with a clear line, so the
                // walk cuts corners.
                for (int skipped = 0;
                     _pathIdx + 1 < _path.Count && skipped < 6
                     && Mathf.Abs(Waypoint(_pathIdx + 1).y - transform.position.y) < 0.3f
                     && LineClear(Waypoint(_pathIdx + 1), null, 0.2f);
                     skipped++)
                    _pathIdx++;
            }
            Vector3 next = _pathIdx < _path.Count ? Waypoint(_pathIdx) : goal;
            Vector3 dir = next - transform.position;
            dir.y = 0f;
            if (_pathIdx < _path.Count && dir.magnitude < 0.4f && Mathf.Abs(next.y - transform.position.y) < 1.2f)
            {
                _pathIdx++;
                next = _pathIdx < _path.Count ? Waypoint(_pathIdx) : goal;
                dir = next - transform.position;
                dir.y = 0f;
            }
            if (dir.sqrMagnitude > 0.0025f) _ai.MoveTowards(dir.normalized, false);
            JumpIfBlockedByStep(next);
        }

        void JumpIfBlockedByStep(Vector3 waypoint)
        {
            // 0.0625 is 0.25 m squared. Moving that far resets the check; a jump happens only
            // after 0.8 s without moving, with the next waypoint at least 0.15 m higher, on the
            // ground, and no jump in the last 1.2 s.
            if ((ToLocal(transform.position) - _stepCheckPos).sqrMagnitude > 0.0625f)
            {
                _stepCheckPos = ToLocal(transform.position);
                _stepCheckTime = Time.time;
                return;
            }
            if (Time.time - _stepCheckTime < 0.8f || Time.time - _lastJumpTime < 1.2f) return;
            if (waypoint.y - transform.position.y < 0.15f || !_humanoid.IsOnGround()) return;
            _lastJumpTime = Time.time;
            _stepCheckTime = Time.time;
            _humanoid.Jump(true);
            DvergrSorterPlugin.Log.LogInfo(string.Format("  hopped up a step at {0}", transform.position));
        }

        /// <summary>
        /// Allowed only once per job: one path search on the existing grid plus a forced rebuild.
        /// The timers are reset so the dvergr gets a full chance to recover.
        /// </summary>
        bool TryReplan()
        {
            if (_replanned || !_pathPlanned || _grid == null) return false;
            _replanned = true;
            EnsureGrid(true);
            PlanPath(_grid, _pathTarget, _pathPoint);
            DvergrSorterPlugin.Log.LogInfo("  stuck on the grid path; re-planning (and rebuilding the grid in the background)");
            _lastProgressPos = ToLocal(transform.position);
            _lastProgressTime = Time.time;
            _stateTime = 0f;
            return true;
        }

        /// <summary>
        /// Runs searches for every chest on the calling thread once the next grid is done, then
        /// writes a picture.
        /// </summary>
        internal void DebugGrid(string file, Action<string> report)
        {
            if (!_nview.IsOwner()) _nview.ClaimOwnership();
            _onGridReady = grid =>
            {
                SortingBell bell = FindBell();
                Vector3 center = bell != null ? bell.transform.position : Home;
                List<Container> chests = ChestSorter.FindContainers(center, DvergrSorterPlugin.SortRadius.Value);
                var paths = new List<List<Vector3>>();
                var unreachable = new List<string>();
                foreach (Container chest in chests)
                {
                    Vector3 goal = grid.ToGrid(chest.transform.position);
                    List<Vector3> path = grid.FindPath(grid.ToGrid(transform.position), GoalTest(chest, goal), goal, 60000);
                    if (path != null) paths.Add(path);
                    else unreachable.Add(ChestSorter.Describe(chest));
                }
                grid.SavePicture(file, chests.Select(c => grid.ToGrid(c.transform.position)), paths, grid.ToGrid(center));
                foreach (string name in unreachable)
                    DvergrSorterPlugin.Log.LogInfo("  grid: no path to " + name);
                report(string.Format("Walk grid: {0} spots, built in {1:F0} ms in the background. ", grid.NodeCount, grid.BuildMs) +
                       string.Format("Paths to {0}/{1} chests. Picture: {2}", paths.Count, chests.Count, file));
            };
            if (_builder == null) EnsureGrid(true);
            report("Building the walk grid in the background...");
        }

        /// <summary>
        /// Checks the four sides 1.2 m out; a spot counts only with ground within 0.8 m of the
        /// chest's height, room to stand, and a clear line to it.
        /// </summary>
        Vector3? BestApproach(Container chest)
        {
            Vector3 center = chest.transform.position;
            Vector3 forward = chest.transform.forward;
            forward.y = 0f;
            forward.Normalize();
            Vector3 right = chest.transform.right;
            right.y = 0f;
            right.Normalize();

            Vector3? best = null;
            float bestDist = float.MaxValue;
            foreach (Vector3 side in new[] { forward, -forward, right, -right })
            {
                Vector3 spot = center + side * 1.2f;
                if (!Physics.Raycast(spot + Vector3.up * 1f, Vector3.down, out RaycastHit hit, 2.2f, BlockMask)) continue;
                if (Mathf.Abs(hit.point.y - center.y) > 0.8f) continue;
                spot = hit.point;
                if (Occupied(spot + Vector3.up * 0.9f, chest) || !LineClear(spot, chest, 0.2f)) continue;
                float dist = (spot - transform.position).sqrMagnitude;
                if (dist < bestDist)
                {
                    bestDist = dist;
                    best = spot;
                }
            }
            return best;
        }

        bool Occupied(Vector3 at, Container ignore)
        {
            foreach (Collider c in Physics.OverlapSphere(at, 0.3f, BlockMask))
            {
                if (c.transform.IsChildOf(transform)) continue;
                if (ignore != null && c.GetComponentInParent<Container>() == ignore) continue;
                return true;
            }
            return false;
        }

        /// <summary>
        /// A sphere at waist height, with the target chest ignored. It then needs ground 1 m ahead
        /// so a ledge doesn't count as clear.
        /// </summary>
        bool LineClear(Vector3 point, Container target, float stopShort)
        {
            Vector3 from = transform.position + Vector3.up * 0.9f;
            Vector3 dir = new Vector3(point.x, transform.position.y + 0.9f, point.z) - from;
            float distance = dir.magnitude - stopShort;
            if (distance <= 0.1f) return true;
            foreach (RaycastHit hit in Physics.SphereCastAll(from, 0.35f, dir.normalized, distance, BlockMask))
            {
                if (hit.collider.transform.IsChildOf(transform)) continue;
                if (target != null && hit.collider.GetComponentInParent<Container>() == target) continue;
                return false;
            }
            return Physics.Raycast(transform.position + dir.normalized * 1f + Vector3.up * 0.5f, Vector3.down, 1.6f, BlockMask);
        }

        /// <summary>
        /// Errors are ignored here because the chest may already be gone while this runs.
        /// </summary>
        void CloseLid()
        {
            if (_targetLidOpen && _target != null)
            {
                try
                {
                    _target.SetInUse(false);
                }
                catch
                {
                }
            }
            _targetLidOpen = false;
        }

        bool CloseEnough(Container chest)
        {
            Vector3 offset = chest.transform.position - transform.position;
            return Mathf.Abs(offset.y) < 1.8f && new Vector2(offset.x, offset.z).magnitude < 2.6f;
        }

        void LogProgress(float dt)
        {
            _diagTimer += dt;
            if (_diagTimer < 2f) return;
            _diagTimer = 0f;
            string goal = _state == State.Visiting || _target == null ? _targetPoint.ToString() : ChestSorter.Describe(_target);
            DvergrSorterPlugin.Log.LogInfo(string.Format("  walking to {0}: at {1}, path corners {2}, {3:F1}s",
                goal, transform.position, PathOf(_ai)?.Count ?? -1, _stateTime));
        }

        void SetState(State s)
        {
            _loggedMode = false;
            _lineCheckTimer = 0f;
            _state = s;
            _stateTime = 0f;
            _diagTimer = 0f;
            _lastProgressPos = ToLocal(transform.position);
            _lastProgressTime = Time.time;
        }

        /// <summary>
        /// Any move of more than 0.4 m resets the clock; StuckSeconds without that counts as stuck.
        /// </summary>
        bool IsStuck()
        {
            if ((ToLocal(transform.position) - _lastProgressPos).sqrMagnitude > 0.4f * 0.4f)
            {
                _lastProgressPos = ToLocal(transform.position);
                _lastProgressTime = Time.time;
                return false;
            }
            return Time.time - _lastProgressTime > StuckSeconds;
        }

        /// <summary>
        /// Runs every 0.25 s. Keyless closed doors just ahead are opened. Doors opened here or by
        /// door assist are closed once the dvergr has come within 2.5 m and is then more than 3.5 m
        /// away.
        /// </summary>
        void HandleDoors(float dt)
        {
            _doorScanTimer -= dt;
            if (_doorScanTimer > 0f) return;
            _doorScanTimer = 0.25f;

            foreach (Collider c in Physics.OverlapSphere(transform.position + Vector3.up + transform.forward * 1.2f, 1.2f))
            {
                Door door = c.GetComponentInParent<Door>();
                if (door == null || door.m_keyItem != null || _openedDoors.ContainsKey(door) || DoorState(door) != 0) continue;
                door.Interact(_humanoid, false, false);
                if (DoorState(door) != 0) _openedDoors[door] = true;
            }
            foreach (Door door in _openedDoors.Keys.ToList())
            {
                if (door == null)
                {
                    _openedDoors.Remove(door);
                    continue;
                }
                float dist = (door.transform.position - transform.position).magnitude;
                if (dist < 2.5f) _openedDoors[door] = true;
                if (_openedDoors[door] && dist > 3.5f && DvergrSorterPlugin.CloseDoorsBehind.Value)
                {
                    if (DoorState(door) != 0) door.Interact(_humanoid, false, false);
                    _openedDoors.Remove(door);
                }
            }
        }

        /// <summary>
        /// Runs only once per target. Opens every keyless closed door within 4 m of the straight
        /// line there; doors are marked false so they close only after the dvergr has passed
        /// through.
        /// </summary>
        bool TryDoorAssist(Vector3 target)
        {
            if (_doorAssistTarget.HasValue && (_doorAssistTarget.Value - target).sqrMagnitude < 0.01f) return false;
            _doorAssistTarget = target;
            Vector3 from = transform.position;
            int opened = 0;
            foreach (Door door in FindObjectsByType<Door>(FindObjectsSortMode.None))
            {
                if (door.m_keyItem != null || DoorState(door) != 0 || _openedDoors.ContainsKey(door)) continue;
                if (DistanceToSegment(door.transform.position, from, target) > 4f) continue;
                door.Interact(_humanoid, false, false);
                if (DoorState(door) != 0)
                {
                    _openedDoors[door] = false;
                    opened++;
                }
            }
            DvergrSorterPlugin.Log.LogInfo(string.Format("Door assist toward {0}: opened {1} door(s)", target, opened));
            if (opened == 0) return false;
            _stateTime = 0f;
            _lastProgressPos = ToLocal(transform.position);
            _lastProgressTime = Time.time;
            return true;
        }

        static float DistanceToSegment(Vector3 p, Vector3 a, Vector3 b)
        {
            Vector3 ab = b - a;
            float t = ab.sqrMagnitude < 0.001f ? 0f : Mathf.Clamp01(Vector3.Dot(p - a, ab) / ab.sqrMagnitude);
            return (a + ab * t - p).magnitude;
        }

        void CloseAllDoors()
        {
            if (DvergrSorterPlugin.CloseDoorsBehind.Value)
            {
                foreach (Door door in _openedDoors.Keys)
                    if (door != null && DoorState(door) != 0) door.Interact(_humanoid, false, false);
            }
            _openedDoors.Clear();
        }

        /// <summary>
        /// Zero means closed; a door without a valid view counts as closed.
        /// </summary>
        static int DoorState(Door d)
        {
            ZNetView view = d.GetComponent<ZNetView>();
            if (view == null || !view.IsValid()) return 0;
            return view.GetZDO().GetInt("state", 0);
        }

        /// <summary>
        /// Checked every 5 s; the dvergr leaves only after OrphanGraceSeconds of failed checks in a
        /// row, so a chest that is briefly missing doesn't dismiss it.
        /// </summary>
        bool CheckOrphan(float dt)
        {
            _orphanTimer += dt;
            if (_orphanTimer < 5f) return false;
            _orphanTimer = 0f;
            string reason = LeftoverReason();
            if (reason == null)
            {
                _orphanFor = 0f;
                return false;
            }
            _orphanFor += 5f;
            if (_orphanFor < OrphanGraceSeconds) return false;
            DvergrSorterPlugin.Log.LogInfo(string.Format("Dvergr at {0} leaves: {1}", transform.position, reason));
            Dismiss();
            return true;
        }

        internal string LeftoverReason()
        {
            long key = ChestKey;
            float radius = DvergrSorterPlugin.SortRadius.Value;
            // An unbound dvergr stays only while some payment chest, loaded or just stored, is
            // within the sort radius.
            if (key == 0)
            {
                if (!SortingBell.AnyPaymentChestNear(transform.position)
                    && !Links.AnyZdoNear(Prefabs.ChestPrefab, transform.position, radius))
                    return "not bound to any payment chest";
                return null;
            }
            SortingBell bell = FindBell();
            // If the chest isn't loaded, its stored data is looked up instead, so a chest out of
            // range doesn't count as gone.
            ZDO zdo = bell != null ? bell.Zdo : Links.FindZdo(Prefabs.ChestPrefab, key);
            if (zdo == null) return "its payment chest is gone";
            long dvergrKey = zdo.GetLong(Links.DvergrKey, 0L);
            if (dvergrKey != 0 && dvergrKey != OwnKey) return "its payment chest has a newer dvergr";
            return null;
        }

        void Say(string text)
        {
            if (Chat.instance != null)
                Chat.instance.SetNpcText(gameObject, Vector3.up * 2.2f, 20f, 5f, "", text, false);
        }
    }
}
