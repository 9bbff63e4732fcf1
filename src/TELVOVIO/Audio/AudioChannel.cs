namespace TELVOVIO.Audio
{
    /// <summary>The mixing category a sound plays on; <see cref="AudioSettings.Gain"/> folds in its volume.</summary>
    public enum AudioChannel
    {
        Music,
        Ambience,
        Sfx,
        Ui,
        Footsteps,
        Voice,
    }
}
