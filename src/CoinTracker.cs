/*
 * Keeps one static coin total and passes the new total to Changed subscribers after each add or
 * reset.
 */
using System;

/// <summary>Tiny client-side tally of collected coins.</summary>
public static class CoinTracker
{
    public static int Count { get; private set; }
    public static event Action<int> Changed;

    /// <summary>
    /// Count changes before Changed fires, so handlers see the new total; a negative n lowers it.
    /// </summary>
    public static void Add(int n) { Count += n; Changed?.Invoke(Count); }
    public static void Reset() { Count = 0; Changed?.Invoke(Count); }
}
