using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Marks where a player of a given team and slot starts a match.
/// </summary>
[DisallowMultipleComponent]
public class TeamSpawnPoint : MonoBehaviour
{
    /// <summary>Every enabled spawn point.</summary>
    public static readonly List<TeamSpawnPoint> All = new List<TeamSpawnPoint>();

    [Tooltip("0 = Team A, 1 = Team B. Free For All uses 0-3, one per player.")]
    [Range(0, 3)]
    public int teamId;

    [Tooltip("Position within the team, 0-based. Must be unique per team.")]
    [Min(0)]
    public int slot;

    /// <summary>
    /// The Contains check stops the same point being listed twice.
    /// </summary>
    void OnEnable()  { if (!All.Contains(this)) All.Add(this); }
    void OnDisable() => All.Remove(this);

    /// <summary>The spawn point for this team and slot, or null if the arena doesn't define one.</summary>
    public static Transform Find(int teamId, int slot)
    {
        foreach (var spawn in All)
            if (spawn != null && spawn.teamId == teamId && spawn.slot == slot) return spawn.transform;
        return null;
    }

    /// <summary>
    /// The Nth spawn point in team-then-slot order, or null when there is no such point.
    /// </summary>
    public static Transform Nth(int index)
    {
        if (index < 0 || All.Count == 0) return null;

        // Order by team then slot so index N always lands on the same arena position, in the same order on every client.
        var ordered = new List<TeamSpawnPoint>();
        foreach (var s in All) if (s != null) ordered.Add(s);
        // For example, with points (1,0), (0,1), (0,0), index 0 is (0,0), index 1 is (0,1) and
        // index 2 is (1,0).
        ordered.Sort((a, b) => a.teamId != b.teamId ? a.teamId.CompareTo(b.teamId) : a.slot.CompareTo(b.slot));

        return index < ordered.Count ? ordered[index].transform : null;
    }

    /// <summary>The spawn point on a given team with the lowest slot. Handy for a match that doesn't care which slot.</summary>
    public static Transform AnyForTeam(int teamId)
    {
        TeamSpawnPoint best = null;
        foreach (var spawn in All)
        {
            if (spawn == null || spawn.teamId != teamId) continue;
            // Ties keep the earlier-registered point.
            if (best == null || spawn.slot < best.slot) best = spawn;
        }
        return best != null ? best.transform : null;
    }
}
