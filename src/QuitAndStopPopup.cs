using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Confirms closing the game outright; its Quit button exits the application.
/// </summary>
public class QuitAndStopPopup : UITKPopup
{
    protected override void OnBind(VisualElement root)
    {
        var quit = root.Q<Button>("Quit");
        if (quit != null) quit.clicked += Quit;
    }

    /// <summary>
    /// Application.Quit has no effect in the editor player.
    /// </summary>
    private static void Quit() =>
        Application.Quit();
}
