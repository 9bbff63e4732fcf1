namespace TELVOVIO.Audio
{
    /// <summary>The UI sounds a button or control can play.</summary>
    public enum UiSound
    {
        Primary,
        Back,
        Hover,
        Toggle,
        Slider,
        Success,
        Error,
    }
}
