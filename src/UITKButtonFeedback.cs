using TELVOVIO.Audio;
using UnityEngine.UIElements;

/// <summary>
/// One UI sound and haptic tick for every tappable button on a UI Toolkit
/// screen.
/// </summary>
public static class UITKButtonFeedback
{
    const string RegisteredClass = "button-feedback-registered";

    public static void Attach(VisualElement root)
    {
        // The class marks a root as done, so repeated Attach calls register one handler only.
        if (root == null || root.ClassListContains(RegisteredClass)) return;
        root.AddToClassList(RegisteredClass);
        // Trickle-down runs before the button's own handlers, so a click handler stopping the
        // event still gets the sound.
        root.RegisterCallback<PointerDownEvent>(OnPointerDown, TrickleDown.TrickleDown);
    }

    static void OnPointerDown(PointerDownEvent evt)
    {
        var element = evt.target as VisualElement;
        if (element == null) return;

        // A tap on a button's label counts as a tap on the button itself.
        Button button = element as Button ?? element.GetFirstAncestorOfType<Button>();
        // Non-Button elements take part only when they carry the "btn" class.
        if (button == null && !element.ClassListContains("btn")) return;
        // Disabled buttons stay silent.
        if (button != null && !button.enabledInHierarchy) return;

        bool isBack = (button ?? element).ClassListContains("btn--back");
        AudioManager.Instance.PlayUi(isBack ? UiSound.Back : UiSound.Primary);
        Haptics.Play(HapticImpact.Selection);
    }
}
