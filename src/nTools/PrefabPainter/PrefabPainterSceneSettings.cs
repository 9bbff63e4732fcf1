/*
 * Exposes one GameObject field, parentForPrefabs, as a per-scene component setting.
 */
using UnityEngine;

namespace nTools.PrefabPainter
{
    public class PrefabPainterSceneSettings : MonoBehaviour
    {
        public GameObject parentForPrefabs;
    }
}
