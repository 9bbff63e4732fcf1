/*
 * Holds the game's audio clips as an editable asset, in five lists: music, ambience, sound
 * effects, UI sounds and footsteps. Entries are found by name, by UiSound or by SurfaceType
 * through dictionaries built from those lists on the first lookup. After that the index is never
 * rebuilt on its own, so list edits made later are invisible until BuildIndex is called again.
 * Name lookups ignore case, and a footstep lookup falls back to the Default surface.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace TELVOVIO.Audio
{
    [CreateAssetMenu(menuName = "TELVOVIO/Audio Library", fileName = "JD_AudioLibrary")]
    public class AudioLibrary : ScriptableObject
    {
        [Header("Music")]
        public List<MusicTrack> music = new List<MusicTrack>();

        [Header("Ambience")]
        public List<AmbienceProfile> ambience = new List<AmbienceProfile>();

        [Header("Sound effects")]
        public List<SfxEntry> sfx = new List<SfxEntry>();

        [Header("UI")]
        public List<UiEntry> ui = new List<UiEntry>();

        [Header("Footsteps")]
        public List<FootstepSet> footsteps = new List<FootstepSet>();

        /// <summary>
        /// Stored inline in the asset's music list; name is the key GetMusic looks up.
        /// </summary>
        [Serializable]
        public class MusicTrack
        {
            public string name;
            public AudioClip clip;
            [Range(0f, 1f)] public float volume = 1f;
            public bool loop = true;
        }

        [Serializable]
        public class AmbienceLayer
        {
            public AudioClip clip;
            [Range(0f, 1f)] public float volume = 1f;
        }

        /// <summary>
        /// One named ambience made of several looping layers, each with its own volume.
        /// </summary>
        [Serializable]
        public class AmbienceProfile
        {
            public string name;
            public List<AmbienceLayer> layers = new List<AmbienceLayer>(); // e.g. wind + birds + crickets at night
        }

        [Serializable]
        public class SfxEntry
        {
            public string name;
            public AudioClip[] clips; // picks one at random
            [Range(0f, 1f)] public float volume = 1f;
            [Tooltip("Random pitch spread around 1.0, e.g. 0.08 = 0.92..1.08")]
            [Range(0f, 0.5f)] public float pitchVariance = 0.05f;
            [Tooltip("0 = 2D everywhere, 1 = fully positional")]
            [Range(0f, 1f)] public float spatialBlend = 1f;
            public float maxDistance = 40f;
        }

        /// <summary>
        /// One clip per UiSound value; only the last entry for a given value is kept by the index.
        /// </summary>
        [Serializable]
        public class UiEntry
        {
            public UiSound sound;
            public AudioClip clip;
            [Range(0f, 1f)] public float volume = 1f;
        }

        [Serializable]
        public class FootstepSet
        {
            public SurfaceType surface;
            public AudioClip[] clips;
            [Range(0f, 1f)] public float volume = 0.8f;
            [Range(0f, 0.5f)] public float pitchVariance = 0.08f;
            [Tooltip("Volume multiplier when running")]
            public float runVolume = 1.15f;
        }

        // runtime indexes, built lazily on first lookup
        private Dictionary<string, MusicTrack> _music;
        private Dictionary<string, AmbienceProfile> _amb;
        private Dictionary<string, SfxEntry> _sfx;
        private Dictionary<UiSound, UiEntry> _ui;
        private Dictionary<SurfaceType, FootstepSet> _steps;

        /// <summary>
        /// Rebuilds all five indexes from the lists. Null entries are skipped, and so are named
        /// entries with an empty name. When keys repeat, the later list entry wins. Names that
        /// differ only in case also count as repeats, because the string dictionaries compare with
        /// OrdinalIgnoreCase.
        /// </summary>
        public void BuildIndex()
        {
            _music = new Dictionary<string, MusicTrack>(StringComparer.OrdinalIgnoreCase);
            foreach (MusicTrack m in music)
            {
                if (m != null && !string.IsNullOrEmpty(m.name))
                {
                    _music[m.name] = m;
                }
            }

            _amb = new Dictionary<string, AmbienceProfile>(StringComparer.OrdinalIgnoreCase);
            foreach (AmbienceProfile a in ambience)
            {
                if (a != null && !string.IsNullOrEmpty(a.name))
                {
                    _amb[a.name] = a;
                }
            }

            _sfx = new Dictionary<string, SfxEntry>(StringComparer.OrdinalIgnoreCase);
            foreach (SfxEntry s in sfx)
            {
                if (s != null && !string.IsNullOrEmpty(s.name))
                {
                    _sfx[s.name] = s;
                }
            }

            // Enum keys can't be empty, so every non-null UI and footstep entry is indexed,
            // including one left at the enum's default value.
            _ui = new Dictionary<UiSound, UiEntry>();
            foreach (UiEntry u in ui)
            {
                if (u != null)
                {
                    _ui[u.sound] = u;
                }
            }

            _steps = new Dictionary<SurfaceType, FootstepSet>();
            foreach (FootstepSet f in footsteps)
            {
                if (f != null)
                {
                    _steps[f.surface] = f;
                }
            }
        }

        /// <summary>
        /// Each getter triggers BuildIndex only while its own dictionary is still null. A null name
        /// returns null early, because TryGetValue throws on a null key.
        /// </summary>
        public MusicTrack GetMusic(string n) { if (_music == null) BuildIndex(); return n != null && _music.TryGetValue(n, out MusicTrack m) ? m : null; }
        public AmbienceProfile GetAmbience(string n) { if (_amb == null) BuildIndex(); return n != null && _amb.TryGetValue(n, out AmbienceProfile a) ? a : null; }
        public SfxEntry GetSfx(string n) { if (_sfx == null) BuildIndex(); return n != null && _sfx.TryGetValue(n, out SfxEntry s) ? s : null; }
        /// <summary>
        /// An unlisted UiSound returns null, so callers must handle a missing entry.
        /// </summary>
        public UiEntry GetUi(UiSound s) { if (_ui == null) BuildIndex(); return _ui.TryGetValue(s, out UiEntry e) ? e : null; }

        public FootstepSet GetFootsteps(SurfaceType s)
        {
            if (_steps == null) BuildIndex();
            if (_steps.TryGetValue(s, out FootstepSet f)) return f;
            // With no set for the requested surface, the Default surface's set is used instead.
            // Null comes back only when Default is missing too. For example, an unlisted Gravel
            // surface gets the Default clips when a Default entry exists.
            return _steps.TryGetValue(SurfaceType.Default, out f) ? f : null;
        }
    }
}
