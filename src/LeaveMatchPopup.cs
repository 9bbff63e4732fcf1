using UnityEngine;
using UnityEngine.UIElements;

public class LeaveMatchPopup : UITKPopup
{
    private bool _leaving;
    private bool _fromPause;

    protected override void OnBind(VisualElement root)
    {
        Button stay = root.Q<Button>("Stay");
        if (stay != null) stay.clicked += Stay;

        Button leave = root.Q<Button>("Leave");
        if (leave != null) leave.clicked += Leave;
    }

    public override void OnShow(UITKPopupData data)
    {
        // Cleared on each show because the popup instance is reused.
        _leaving = false;
        _fromPause = data is LeaveMatchPopupData popupData && popupData.FromPause;
    }

    private void Stay()
    {
        // Back to the pause menu rather than to the match when the popup was opened from the pause menu.
        if (_fromPause) MatchUI.Instance?.ShowPause();
        else Router?.HideCurrent(null);
    }

    // Guarded so that a repeated click leaves only once.
    private void Leave()
    {
        // A repeated click does nothing until the popup is shown again.
        if (_leaving) return;
        _leaving = true;
        MatchExit.Leave();
    }
}

public class LeaveMatchPopupData : UITKPopupData
{
    public bool FromPause;
}
