using System;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// The generic UITK popup: a title, a body, a primary button and an optional
/// secondary one. Used for messages that have no better home - a matchmaking
/// failure, say.
/// </summary>
public class MessagePopup : UITKPopup
{
    private Label      _title;
    private Label      _body;
    private Button     _primary;
    private Button     _secondary;
    private string     _style = string.Empty;

    protected override void OnBind(VisualElement root)
    {
        _title     = root.Q<Label>("Title");
        _body      = root.Q<Label>("Body");
        _primary   = root.Q<Button>("Primary");
        _secondary = root.Q<Button>("Secondary");

        // Handlers are attached once at bind. Per-show behaviour comes from CurrentData at click
        // time.
        if (_primary   != null) _primary.clicked   += () => Dismiss(true);
        if (_secondary != null) _secondary.clicked += () => Dismiss(false);
    }

    public override void OnShow(UITKPopupData data)
    {
        if (!(data is MessagePopupData message)) return;

        if (_title != null) _title.text = message.Title;
        if (_body != null) _body.text = message.Body;
        if (_primary != null) _primary.text = message.Primary;
        if (_secondary != null)
        {
            _secondary.text = message.Secondary;
            // An empty Secondary hides the button, making the popup single-choice.
            _secondary.EnableInClassList("is-hidden", string.IsNullOrEmpty(message.Secondary));
        }

        // The previous style class is removed before the new one is added, so styles never pile up
        // across reuses. A null Style counts as empty.
        if (!string.IsNullOrEmpty(_style)) Root.RemoveFromClassList("popup--" + _style);
        _style = message.Style ?? string.Empty;
        if (!string.IsNullOrEmpty(_style)) Root.AddToClassList("popup--" + _style);
    }

    /// <summary>
    /// Hide first, then run the callback. A callback can switch screens or push another
    /// popup, and that has to happen once this one is closed.
    /// </summary>
    private void Dismiss(bool primary)
    {
        // Captured before Hide, so the callback still sees this message even if the popup is
        // reused inside it.
        MessagePopupData message = CurrentData as MessagePopupData;
        Hide(() =>
        {
            if (primary) message?.OnPrimary?.Invoke();
            else message?.OnSecondary?.Invoke();
        });
    }
}

/// <summary>
/// What a <see cref="MessagePopup"/> shows and what its buttons do.
/// </summary>
public class MessagePopupData : UITKPopupData
{
    public string Title     = "Something went wrong";
    public string Body      = string.Empty;
    public Action OnPrimary;
    public Action OnSecondary;
    public string Primary   = "OK";
    public string Secondary = string.Empty;
    /// <summary>
    /// Names a USS modifier (popup--{Style}) that paints the popup. Empty keeps the
    /// neutral style.
    /// </summary>
    public string Style = "error";
}
