/// <summary>An object that hosts UI Toolkit screens and popups through its routers.</summary>
public interface IUITKHost
{
    UITKScreenRouter Router { get; }
    UITKPopupRouter Popups { get; }
}
