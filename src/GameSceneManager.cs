/*
 * Loads homeSceneName through the loading overlay; does nothing without an overlay instance.
 */
using UnityEngine;

public class GameSceneManager : MonoBehaviour
{
    public string homeSceneName;

    public void LoadHomeScene()
    {
        LoadingOverlay.Instance?.LoadScene(homeSceneName, LoadingOverlay.Reason.ReturnHome);
    }
}
