using System;
using System.Collections.Generic;

/// <summary>
/// What a player needs in order to play a match that has already been set up
/// somewhere else.
///
/// <para>
/// This is the contract between the game and whatever provisions match servers.
/// The game only ever consumes this shape: a real
/// <see cref="host"/>/<see cref="port"/> for the match and a ticket to present
/// when connecting.
/// </para>
/// </summary>
[Serializable]
public class MatchAssignment
{
    public string host;
    public int port;
    public string ticket;

    /// <summary>
    /// Which team the bearer plays on, and its lineup position within it.
    /// </summary>
    public int team;
    public int slot;

    /// <summary>
    /// Team, slot, mode and matchId are not checked; only a connectable endpoint and a ticket are
    /// required.
    /// </summary>
    public bool IsValid =>
        !string.IsNullOrEmpty(host) && port > 0 && !string.IsNullOrEmpty(ticket);

    public override string ToString() =>
        $"{mode} on {host}:{port} as team {team} slot {slot} (match {matchId})";

    /// <summary>
    /// Carried opaquely for the client's benefit.
    /// </summary>
    public string mode;
    public string scene;

    /// <summary>
    /// Identifies the match this assignment belongs to.
    /// </summary>
    public string matchId;
}

/// <summary>
/// Published when a matchmaking queue is cancelled, carrying the reason.
/// </summary>
[Serializable]
public class MatchCancelled
{
    public string reason;
}

/// <summary>
/// A player's place in a match's final lineup.
///
/// <para>
/// Team 0 is one team and team 1 is the other - there is no "us".
/// </para>
/// </summary>
[Serializable]
public class RosterPlayer
{
    public string userId;
    public string username;
    public int team;
    public int slot;

    /// <summary>
    /// Whether the player in this seat actually joined the match.
    /// </summary>
    public bool joined;
}

/// <summary>
/// Who played a finished match.
/// </summary>
[Serializable]
public class MatchRoster
{
    public string mode;
    public List<RosterPlayer> players = new List<RosterPlayer>();

    /// <summary>
    /// Tolerates a null list, such as one deserialized from an explicit null, by reporting zero.
    /// </summary>
    public int Count => players?.Count ?? 0;

    /// <summary>
    /// <param name="team">0 or 1.</param>
    /// <returns>Everyone assigned to <paramref name="team"/>, ordered by lineup
    /// slot.</returns>
    /// </summary>
    public List<RosterPlayer> Team(int team)
    {
        var members = new List<RosterPlayer>();
        if (players != null)
        {
            foreach (var p in players)
                if (p.team == team) members.Add(p);
        }
        // List.Sort is unstable, so players sharing a slot may come back in any order.
        members.Sort((a, b) => a.slot.CompareTo(b.slot));
        return members;
    }
}
