using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// The browse half of MAPS: the player scans the district grid, flicks
/// between the RANKED and EVENT columns with the top tabs, and a selected
/// card picks its scene.
///
/// Selection stores the scene and moves on to the next screen (mode
/// selection by default).
/// </summary>
public class MapsScreen : UITKScreen
{
    private const string SelectedClass = "is-selected";
    private const string HiddenClass = "is-hidden";
    private const string RankedColumnClass = "maps-column-ranked";

    private Button _ranked;
    private Button _event;

    /// <summary>False until the EVENT tab has been chosen, so RANKED is the default face.</summary>
    private bool _showEvent;

    protected override void OnBind(VisualElement root)
    {
        _ranked = root.Q<Button>("TabRanked");
        _event = root.Q<Button>("TabEvent");

        if (_ranked != null)
        {
            _ranked.clicked += () => ShowQueue(false);
        }

        if (_event != null)
        {
            _event.clicked += () => ShowQueue(true);
        }

        // The card and its footer button go to the same place. Missing elements are skipped by
        // Wire.
        Wire(root, "ConstructionCard", () => Choose(constructionScene));
        Wire(root, "ConstructionSelect", () => Choose(constructionScene));
        Wire(root, "ShantyCard", () => Choose(shantyScene));
        Wire(root, "ShantySelect", () => Choose(shantyScene));

        // No district yet, so the button is disabled and cannot imply it picks.
        Button challenge = root.Q<Button>("ChallengeSelect");
        // Has no handler, so it stays inert.
        challenge?.SetEnabled(false);

        // Re-applies the remembered tab, so a rebind keeps EVENT if it was chosen.
        ShowQueue(_showEvent);
    }

    private static void Wire(VisualElement root, string elementName, System.Action onClick)
    {
        Button button = root.Q<Button>(elementName);
        if (button != null)
        {
            button.clicked += onClick;
        }
    }

    /// <summary>
    /// Flips the tab and the column together: the ranked columns are hidden
    /// while EVENT is selected.
    /// </summary>
    private void ShowQueue(bool showEvent)
    {
        _showEvent = showEvent;

        _ranked?.EnableInClassList(SelectedClass, !showEvent);
        _event?.EnableInClassList(SelectedClass, showEvent);

        // Root may be null before binding. The tab classes are still set then, and the columns
        // follow on the next call.
        Root?.Query<VisualElement>(null, RankedColumnClass).ForEach(column =>
            column.EnableInClassList(HiddenClass, showEvent));
    }

    /// <summary>
    /// Remembers the pick, then leaves. Clicking the card and clicking its
    /// footer button are the same act.
    /// </summary>
    private void Choose(string sceneName)
    {
        // The scene is not stored when the router refuses clicks, so a rejected click leaves the
        // previous pick intact.
        if (Router == null || !Router.CanClick)
        {
            return;
        }

        // Stored before the lookup, so it stays set even when the next screen is not found.
        GlobalScript.CurrentMapScene = sceneName;

        UITKScreen next = Router.ScreenByName(nextScreen);
        if (next == null)
        {
            Debug.LogWarning($"MapsScreen: no screen called '{nextScreen}', so choosing " +
                $"'{sceneName}' has nowhere to go.", this);
            return;
        }

        Router.ChangeScreen(next, true);
    }

    // --- UI Fields --------------------------------------------------------

    [Tooltip("Screen shown once a map is chosen.")]
    [SerializeField] private string nextScreen = "ModeSelection";
    [Tooltip("Scene behind the Construction District card. Map_2 until that environment exists.")]
    [SerializeField] private string constructionScene = "Map_2";
    [Tooltip("Scene behind the Shanty District card. Map_2 until that environment exists.")]
    [SerializeField] private string shantyScene = "Map_2";
}
