// The host's part: the Home scene (the menu and its network objects), the Loading scene and the LoadingOverlay prefab.
using UnityEngine;

namespace Player
{
    public static partial class Scenes
    {
        private static void BuildHome()
        {
            BuildNetworkManager();
        }

        private static void BuildLoading()
        {
        }

        private static void BuildLoadingOverlay(GameObject root)
        {
        }
    }
}
