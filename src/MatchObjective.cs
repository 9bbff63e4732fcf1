/*
 * Defines the kinds of objective a map can set, a serializable objective with its target, coin
 * reward and optional label, and a ScriptableObject asset listing a map's objectives in display
 * order. An empty label makes Label build text from the type and target.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// What a player can be asked to do on a map.
/// </summary>
public enum MatchObjectiveType
{
    ReachTheTop,
    CollectCoins,
    FinishWithin,
    NoFalls,
    ReachCheckpoint
}

/// <summary>
/// An objective and the bonus it is worth when completed.
/// </summary>
[Serializable]
public class MatchObjective
{
    public MatchObjectiveType type = MatchObjectiveType.ReachTheTop;

    [Tooltip("Coins for CollectCoins, seconds for FinishWithin, checkpoints for ReachCheckpoint. Unused by ReachTheTop and NoFalls.")]
    [Min(0)] public int target;

    [Tooltip("Coins added to the run's award when this is completed. The server clamps the run's total bonus to OBJECTIVE_BONUS_MAX.")]
    [Min(0)] public int reward;

    [Tooltip("What the objectives panel says. Empty writes it from the type and target, such as \"Collect 50 coins\".")]
    public string label;

    /// <summary>
    /// FinishWithin 120 reads "Complete in 2 min", while 90 reads "Complete in 90 s". A
    /// ReachCheckpoint target of 1 uses the singular. Unlisted types show their enum name.
    /// </summary>
    public string Label => !string.IsNullOrEmpty(label) ? label : type switch
    {
        MatchObjectiveType.ReachTheTop => "Reach the top",
        MatchObjectiveType.CollectCoins => "Collect " + target + " coins",
        MatchObjectiveType.FinishWithin => target % 60 == 0 ? "Complete in " + (target / 60) + " min" : "Complete in " + target + " s",
        MatchObjectiveType.NoFalls => "Don't fall",
        MatchObjectiveType.ReachCheckpoint => target == 1 ? "Reach a checkpoint" : "Reach " + target + " checkpoints",
        _ => type.ToString()
    };
}

/// <summary>
/// The objectives assigned to a map.
/// </summary>
[CreateAssetMenu(fileName = "Objectives", menuName = "VelvoDor/Match Objectives")]
public class MatchObjectiveSet : ScriptableObject
{
    [Tooltip("Shown top to bottom in the objectives panel, which is laid out for up to four.")]
    public List<MatchObjective> objectives = new List<MatchObjective>();
}
