using System.Collections.Generic;
using UnityEngine;

public enum MatchObjectiveState
{
    Open,
    Done,
    Failed
}

/// <summary>
/// The live progress of the current match's objectives, measured against MatchSession's counters, so the
/// victory card and the run summary can say which were earned and how much they were worth.
/// </summary>
public static class MatchObjectives
{
    /// <summary>
    /// These lists always stay the same length, with the same index for each objective and its
    /// state.
    /// </summary>
    public static int Count => _objectives.Count;

    public static int BonusEarned { get; private set; }

    public static MatchObjective Get(int index) => _objectives[index];

    public static MatchObjectiveState StateOf(int index) => _states[index];

    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    private static void ClearOnPlay() => Begin(null);

    public static void Begin(MatchObjectiveSet set)
    {
        // Null objectives are skipped, so indexes count only the objectives that are kept.
        _objectives.Clear();
        _states.Clear();
        BonusEarned = 0;

        if (set == null) return;
        foreach (MatchObjective objective in set.objectives)
        {
            if (objective == null) continue;
            _objectives.Add(objective);
            _states.Add(MatchObjectiveState.Open);
        }
    }

    /// <summary>Re-evaluates the open objectives and reports the bonus when it changes.</summary>
    public static void Refresh()
    {
        int earned = 0;
        for (int i = 0; i < _objectives.Count; i++)
        {
            // Done and Failed are final; only Open objectives are evaluated again.
            if (_states[i] == MatchObjectiveState.Open) _states[i] = Evaluate(_objectives[i]);
            if (_states[i] == MatchObjectiveState.Done) earned += _objectives[i].reward;
        }

        // The service is told only when the bonus changes.
        if (earned == BonusEarned) return;
        BonusEarned = earned;

        // The run's award is the map's completion bonus plus exactly this; the server clamps it at
        // OBJECTIVE_BONUS_MAX.
        MatchCoinsService.SetObjectiveBonus(earned);
    }

    /// <summary>
    /// The count an objective has reached: coins or checkpoints so far, or seconds left for a time limit.
    /// </summary>
    public static int ProgressOf(int index)
    {
        MatchObjective objective = _objectives[index];
        return objective.type switch
        {
            MatchObjectiveType.CollectCoins => Mathf.Min(MatchSession.CoinsCollected, objective.target),
            MatchObjectiveType.FinishWithin => Mathf.Max(0, objective.target - Mathf.FloorToInt(MatchSession.Elapsed)),
            MatchObjectiveType.ReachCheckpoint => Mathf.Min(MatchSession.CheckpointsReached, objective.target),
            _ => 0
        };
    }

    public static string ValueOf(int index)
    {
        MatchObjective objective = _objectives[index];
        int progress = ProgressOf(index);
        return objective.type switch
        {
            MatchObjectiveType.CollectCoins or MatchObjectiveType.ReachCheckpoint => progress + "/" + objective.target,
            MatchObjectiveType.FinishWithin => (progress / 60).ToString("00") + ":" + (progress % 60).ToString("00"),
            _ => string.Empty
        };
    }

    private static MatchObjectiveState Evaluate(MatchObjective objective)
    {
        // An objective not yet met once the run is over has failed.
        MatchObjectiveState running = MatchSession.IsOver ? MatchObjectiveState.Failed : MatchObjectiveState.Open;

        switch (objective.type)
        {
            case MatchObjectiveType.ReachTheTop:
                return MatchSession.Won ? MatchObjectiveState.Done : running;
            case MatchObjectiveType.CollectCoins:
                return MatchSession.CoinsCollected >= objective.target ? MatchObjectiveState.Done : running;
            case MatchObjectiveType.FinishWithin:
                // Going over the limit fails the objective even before the run ends, and even on a
                // win.
                if (MatchSession.Elapsed > objective.target) return MatchObjectiveState.Failed;
                return MatchSession.Won ? MatchObjectiveState.Done : running;
            case MatchObjectiveType.NoFalls:
                if (MatchSession.Falls > 0) return MatchObjectiveState.Failed;
                return MatchSession.Won ? MatchObjectiveState.Done : running;
            case MatchObjectiveType.ReachCheckpoint:
                return MatchSession.CheckpointsReached >= objective.target ? MatchObjectiveState.Done : running;
            default:
                // Unknown types stay open and never fail.
                return MatchObjectiveState.Open;
        }
    }

    private static readonly List<MatchObjective> _objectives = new List<MatchObjective>();
    private static readonly List<MatchObjectiveState> _states = new List<MatchObjectiveState>();
}
