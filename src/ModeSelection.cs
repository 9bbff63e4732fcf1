/*
 * Records which game mode the player picks with the mode toggles, then sends StartMatchmaking to
 * the HomeManager play method for that mode.
 */
using Mirror;
using UnityEngine;
using UnityEngine.UI;

public class ModeSelection : MonoBehaviour
{
    [SerializeField] private HomeManager homeManager;
    [SerializeField] private Toggle oneVsOne;
    [SerializeField] private Toggle twoVsTwo;
    [SerializeField] private Toggle fiveVsFive;

    [SerializeField] private Toggle ffa;

    private GameMode _mode;

    /// <summary>
    /// Every time the panel opens, the one-vs-one toggle is switched on, so the panel shows that
    /// mode as its starting choice.
    /// </summary>
    private void OnEnable()
    {
        oneVsOne.isOn = true;
    }

    public void OneVsOneToggle()
    {
        // Only the call from a toggle that is on changes _mode, so a call from a toggle turning
        // off leaves the choice as it is.
        if (oneVsOne.isOn)
            _mode = GameMode.OneVsOne;
    }

    public void TwoVsTwoToggle()
    {
        if (twoVsTwo.isOn)
            _mode = GameMode.TwoVsTwo;
    }

    public void FiveVsFiveToggle()
    {
        if (fiveVsFive.isOn)
            _mode = GameMode.FiveVsFive;
    }

    public void FreeForAllToggle()
    {
        // The ffa toggle may be left unassigned, and then this handler does nothing.
        if (ffa != null && ffa.isOn)
            _mode = GameMode.FreeForAll;
    }

    public void StartMatchmaking()
    {
        switch (_mode)
        {
            case GameMode.OneVsOne:
                homeManager.Play1v1Button();
                break;
            case GameMode.TwoVsTwo:
                homeManager.Play2v2Button();
                break;
            case GameMode.FiveVsFive:
                homeManager.Play5v5Button();
                break;
            case GameMode.FreeForAll:
                homeManager.PlayFfaButton();
                break;
            // Solo starts nothing and logs nothing, while any mode without a case here logs an
            // error.
            case GameMode.Solo:
                break;
            default:
                Debug.LogError($"ModeSelection: no matchmaking route for {_mode}.", this);
                break;
        }
    }
}
