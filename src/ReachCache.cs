/*
 * Remembers for each container whether it could be reached, keyed by a rounded position string. A
 * refusal blocks only until its retry time, which is measured in game time while a world runs. A
 * reachable mark never expires. An expired refusal stays stored but counts as neither reachable
 * nor blocked. The whole table round-trips through one delimited string.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using BepInEx.Configuration;
using UnityEngine;

namespace DvergrSorter;

/* "Cannot reach" caching. Each container's reachability is recorded once; a refusal holds until its
 * retry time has passed. */

internal class ReachCache
{
    /* The container's id is its position - relative to its attachment if it has one, otherwise in
     * world space - to one decimal place. */
    public static string Id(Container c)
    {
        var position   = c.transform.position;
        var attachment = Frames.Of(c);
        if (attachment != null) position = Frames.ToLocal(attachment, position);

        // Invariant culture keeps the decimal point stable across locales. Containers within the
        // same 0.1 rounding cell share an id, so one entry covers them all.
        return (attachment != null ? "on:" : "") + string.Format(CultureInfo.InvariantCulture,
            "{0:F1},{1:F1},{2:F1}", position.x, position.y, position.z);
    }

    /* Game time while a world is running, real time otherwise. */
    private static long Now =>
        ZNet.instance != null ? ZNet.instance.GetTime().Ticks : DateTime.UtcNow.Ticks;

    private struct Entry
    {
        public bool Reachable;
        public long RetryAtTicks;
    }

    private readonly Dictionary<string, Entry> _entries = new Dictionary<string, Entry>();

    public bool IsReachable(Container c) =>
        _entries.TryGetValue(Id(c), out var e) && e.Reachable;

    public bool IsBlocked(Container c) =>
        _entries.TryGetValue(Id(c), out var e) && !e.Reachable && Now < e.RetryAtTicks;

    public void MarkReachable(Container c) => _entries[Id(c)] = new Entry { Reachable = true };

    /// <summary>
    /// For example, retryMinutes 5 sets the retry time to Now plus 3,000,000,000 ticks.
    /// </summary>
    public void MarkUnreachable(Container c, float retryMinutes) =>
        _entries[Id(c)] = new Entry
        {
            Reachable     = false,
            RetryAtTicks = Now + TimeSpan.FromMinutes(retryMinutes).Ticks,
        };

    public void Clear() => _entries.Clear();

    public IEnumerable<string> Describe()
    {
        var now = Now;
        foreach (var kv in _entries.OrderBy(k => k.Key))
            yield return kv.Value.Reachable
                ? $"  reachable    {kv.Key}"
                : $"  unreachable  {kv.Key}  (retry in {Math.Max(0L, (kv.Value.RetryAtTicks - now) / TimeSpan.TicksPerSecond)}s)";
    }

    /* "id|R|ticks;" per entry. */
    public string Serialize()
    {
        var sb = new StringBuilder();
        // Reachable entries are written with a retry tick of 0.
        foreach (var kv in _entries)
            sb.Append(kv.Key).Append('|').Append(kv.Value.Reachable ? 'R' : 'U').Append('|').Append(kv.Value.RetryAtTicks).Append(';');
        return sb.ToString();
    }

    public static ReachCache Deserialize(string s)
    {
        var result = new ReachCache();
        if (string.IsNullOrEmpty(s)) return result;
        foreach (var entry in s.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
        {
            var part = entry.Split('|');
            // Malformed entries are dropped, and any flag other than "R" reads as unreachable.
            if (part.Length == 3 && long.TryParse(part[2], out var ticks))
                result._entries[part[0]] = new Entry { Reachable = part[1] == "R", RetryAtTicks = ticks };
        }
        return result;
    }
}
