namespace TELVOVIO.Audio
{
    /// <summary>The ground materials footsteps and landings tell apart.</summary>
    public enum SurfaceType
    {
        Default,
        Grass,
        Mud,
        Asphalt,
        Metal,
        Wood,
        Candy,
        Water,
        Sand,
        Stone,
    }
}
