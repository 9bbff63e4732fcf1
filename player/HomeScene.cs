// The host's part: the Home scene (the menu and its network objects), the Loading scene and the LoadingOverlay prefab.
using UnityEngine;
using UnityEngine.UIElements;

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
            root.AddComponent<PanelRenderer>().visualTreeAsset = VisualTreeAsset.Load("LoadingOverlay");
            root.AddComponent<LoadingOverlay>();
        }
    }
}
