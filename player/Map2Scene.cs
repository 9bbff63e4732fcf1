// The host's part: the match scene Map_2.
namespace Player
{
    public static partial class Scenes
    {
        private static void BuildMap2()
        {
            BuildServerParts();
        }
    }
}
