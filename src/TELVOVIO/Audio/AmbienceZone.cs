/*
 * Switches ambience and music when something enters this trigger. Only colliders tagged playerTag,
 * or with a CharacterFootsteps on them or a parent, count. Each name that is set is passed to
 * AudioManager with the fade time.
 */
using UnityEngine;

namespace TELVOVIO.Audio
{
    // drop on a trigger collider; player walking in swaps ambience / music in and out
    [RequireComponent(typeof(Collider))]
    public class AmbienceZone : MonoBehaviour
    {
        public string ambienceProfile;
        public string musicTrack;
        public float fade = 2f;
        public string playerTag = "Player";

        private void Reset()
        {
            // Reset runs when the component is added in the editor, so the required collider
            // starts out as a trigger.
            GetComponent<Collider>().isTrigger = true;
        }

        private void OnTriggerEnter(Collider other)
        {
            if (!other.CompareTag(playerTag) && other.GetComponentInParent<CharacterFootsteps>() == null)
            {
                return;
            }

            // An empty name sends nothing to AudioManager, so a zone can change only the ambience
            // or only the music.
            if (!string.IsNullOrEmpty(ambienceProfile))
            {
                AudioManager.Instance.PlayAmbience(ambienceProfile, fade);
            }

            if (!string.IsNullOrEmpty(musicTrack))
            {
                AudioManager.Instance.PlayMusic(musicTrack, fade);
            }
        }
    }
}
