using System.Collections.Generic;
using UnityEngine;

namespace TELVOVIO.Audio
{
    /// <summary>
    /// Height-driven audio behaviour for the world. One per map.
    ///
    /// Zones are bands by altitude rather than overlapping volumes: the climb is a
    /// single vertical axis, bands tile it without ambiguity at the boundary, and
    /// a float compare is all the per-frame work it needs.
    /// </summary>
    public class MapAudioZones : MonoBehaviour
    {
        [System.Serializable]
        public class Zone
        {
            public string name;
            /// <summary>Band starts at this height. Ascending.</summary>
            [Tooltip("Band starts at this height")]
            public float minY;
            public SurfaceType defaultSurface;
            public string ambience;
        }

        [Tooltip("Ascending by minY")]
        public List<Zone> zones = new List<Zone>();
        public string musicOnStart = "";
        public float ambienceFade = 3f;

        [Tooltip("Whose height drives ambience; found automatically (tag Player + CharacterFootsteps) when empty")]
        public Transform listener;

        public float pollInterval = 0.5f;

        public Zone Current => _current;

        private Zone _current;
        private float _nextPoll;

        private void OnEnable()
        {
            // Zones are sorted here, so ZoneAt's early break holds even if the inspector order is
            // wrong; sorting happens only on enable.
            zones.Sort((a, b) => a.minY.CompareTo(b.minY));
            SurfaceResolver.ZoneOverride = SurfaceAt;
        }

        private void OnDisable()
        {
            // Only this instance's override is cleared, so disabling a second map does not remove
            // the first map's override.
            if (SurfaceResolver.ZoneOverride == (System.Func<Vector3, SurfaceType>)SurfaceAt)
                SurfaceResolver.ZoneOverride = null;
        }

        private void Start()
        {
            if (!string.IsNullOrEmpty(musicOnStart))
                AudioManager.Instance.PlayMusic(musicOnStart);
        }

        /// <summary>The zone whose band contains a height (top of its band wins).</summary>
        public Zone ZoneAt(float y)
        {
            Zone found = null;
            for (int i = 0; i < zones.Count; i++)
            {
                // Below the lowest band the result is null, so the surface falls back to Default
                // and the ambience is left unchanged.
                if (y < zones[i].minY) break;
                found = zones[i];
            }
            return found;
        }

        /// <summary>Surface override used by the footstep resolver.</summary>
        public SurfaceType SurfaceAt(Vector3 p)
        {
            Zone z = ZoneAt(p.y);
            return z != null ? z.defaultSurface : SurfaceType.Default;
        }

        private void Update()
        {
            // Scaled time paces polling, so polling stops while time scale is 0.
            if (Time.time < _nextPoll) return;
            _nextPoll = Time.time + pollInterval;

            if (listener == null)
            {
                Transform t = FindLocalListener();
                if (t == null) return;
                listener = t;
            }

            Zone z = ZoneAt(listener.position.y);
            // A null zone after a real zone is stored but plays nothing, so leaving all bands
            // keeps the old ambience.
            if (z == _current) return;
            _current = z;
            if (z != null && !string.IsNullOrEmpty(z.ambience))
                AudioManager.Instance.PlayAmbience(z.ambience, ambienceFade);
        }

        /// <summary>The AudioListener when it sits on a character with footsteps, else the main camera.</summary>
        private static Transform FindLocalListener()
        {
            AudioListener al = FindAnyObjectByType<AudioListener>();
            // The listener is used only when it sits on a footstep character; otherwise the main
            // camera's height drives the zones.
            if (al != null && al.GetComponentInParent<CharacterFootsteps>() != null)
                return al.transform;
            Camera cam = Camera.main;
            return cam != null ? cam.transform : null;
        }
    }
}
