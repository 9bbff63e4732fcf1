using System.IO;
using UnityEngine;
using UnityEngine.Video;

/// <summary>
/// Plays one video out of StreamingAssets once, a second after the scene loads.
/// </summary>
[RequireComponent(typeof(VideoPlayer))]
public class VidPlayer : MonoBehaviour
{
    [SerializeField] private string videoFileName;
    [SerializeField] private VideoPlayer videoPlayer;

    private void Reset()
    {
        videoPlayer = GetComponent<VideoPlayer>();
    }

    private void Start()
    {
        // Delayed by one second after Start, not after the video prepares.
        Invoke(nameof(PlayVideo), 1);
    }

    public void PlayVideo()
    {
        // No-op when the VideoPlayer reference was never set.
        if (!videoPlayer) return;

        // Relative to StreamingAssets, so the file must ship in that folder.
        var fullPath = Path.Combine(Application.streamingAssetsPath, videoFileName);
        Debug.Log(fullPath);
        videoPlayer.url = fullPath;
        videoPlayer.Play();
    }
}
