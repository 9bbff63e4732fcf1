// The host's part: the AvatarCustomization scene.
namespace Player
{
    public static partial class Scenes
    {
        private static void BuildAvatarCustomization()
        {
        }
    }
}
