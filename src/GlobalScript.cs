using Mirror;
using UnityEngine;

/// <summary>
/// Holds the session-wide choices: which mode to run and which map scene to load.
/// </summary>
public class GlobalScript : MonoBehaviour
{
    /// <summary>
    /// Static and shared across scenes; set by HomeManager before loading a match scene and read by
    /// GameManager there.
    /// </summary>
    public static GameMode CurrentGameMode;

    /// <summary>
    /// Which mode scene should be loaded (a name in BuildSettings).
    /// </summary>
    public static string CurrentMapScene;
}
