using UnityEngine;
using UnityEngine.SceneManagement;

/// <summary>
/// Returns the player to the home screen from inside the match.
///
/// <para>
/// Kept deliberately small: the leaving logic lives in <see cref="MatchExit"/>.
/// </para>
/// </summary>
public class MatchQuitButton : MonoBehaviour
{
    public void Quit()
    {
        // Uses whatever scene name is set in the inspector, "Home" by default.
        MatchExit.Leave(homeSceneName);
    }

    public string homeSceneName = "Home";
}
