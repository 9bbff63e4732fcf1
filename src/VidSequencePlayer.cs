using System.Collections;
using System.IO;
using TELVOVIO.Audio;
using UnityEngine;
using UnityEngine.Video;
using AudioSettings = TELVOVIO.Audio.AudioSettings;

/// <summary>
/// Plays a list of StreamingAssets videos back to back, a fixed number of seconds apart,
/// starting one second after the scene loads.
/// </summary>
[RequireComponent(typeof(VideoPlayer))]
public class VidSequencePlayer : MonoBehaviour
{
    [SerializeField] private string[] videoFileNames;
    [SerializeField] private VideoPlayer videoPlayer;
    /// <summary>
    /// Seconds from one clip's start to the next, regardless of how long each clip is.
    /// </summary>
    public float nextPlaybackDelay = 5f;
    private int _index;

    private void Reset()
    {
        this.videoPlayer = GetComponent<VideoPlayer>();
    }

    private void Start()
    {
        Invoke(nameof(PlayVideo), 1);
    }

    // The clip's audio goes out directly (AudioOutputMode.Direct), so its volume follows the music setting.
    private void OnEnable() => AudioSettings.Changed += ApplyVolume;
    private void OnDisable() => AudioSettings.Changed -= ApplyVolume;

    private void ApplyVolume()
    {
        if (!videoPlayer || videoPlayer.audioOutputMode != VideoAudioOutputMode.Direct) return;
        var gain = AudioSettings.Gain(AudioChannel.Music);
        // At least one track is set even when none is reported as controlled.
        var tracks = Mathf.Max(1, videoPlayer.controlledAudioTrackCount);
        for (ushort track = 0; track < tracks; track++)
            videoPlayer.SetDirectAudioVolume(track, gain);
    }

    public void PlayVideo()
    {
        // Stops once past the last name, so the list plays once and does not loop.
        if (!videoPlayer || _index >= videoFileNames.Length) return;

        StartCoroutine(PlayNextVideo(videoFileNames[_index]));
    }

    private IEnumerator PlayNextVideo(string videoFileName)
    {
        var fullPath = Path.Combine(Application.streamingAssetsPath, videoFileName);
        Debug.Log(fullPath);
        videoPlayer.url = fullPath;
        videoPlayer.Play();
        // Volume is applied after Play, since each new url starts a fresh clip.
        ApplyVolume();

        yield return new WaitForSeconds(nextPlaybackDelay);
        
        // The index advances only after the wait, so a disable during the wait replays nothing
        // new.
        _index++;
        // 다음 동영상 재생
        PlayVideo();
    }

}
