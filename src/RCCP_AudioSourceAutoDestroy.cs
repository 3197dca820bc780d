using UnityEngine;

/// <summary>
/// Automatically destroys the AudioSource gameobject when it's done playing the audio clip.
/// </summary>
[AddComponentMenu("")]
public class RCCP_AudioSourceAutoDestroy : MonoBehaviour
{

    private AudioSource source;
    private bool hasPlayed;
    private float spawnRealtime;
    private bool quitting;
    private float fadeOutSecondsLeft = -1f;
    private float fadeStartVolume;
    private float lastFadeRealtime;
    private float fadeDuration;

    private void Awake()
    {
        source = GetComponent<AudioSource>();
        spawnRealtime = Time.realtimeSinceStartup;
    }

    public void FadeOutAndDestroy(float seconds)
    {
        if (fadeOutSecondsLeft >= 0f) {
            return;
        }

        // Floor of 0.01 keeps the volume division from dividing by zero.
        fadeOutSecondsLeft = Mathf.Max(0.01f, seconds);
        fadeDuration = fadeOutSecondsLeft;
        fadeStartVolume = source ? source.volume : 0f;
        lastFadeRealtime = Time.realtimeSinceStartup;
    }

    private void Update()
    {
        // Fading runs ahead of the pause check, so it finishes even while audio is paused.
        if (fadeOutSecondsLeft >= 0f) {

            float now = Time.realtimeSinceStartup;
            float dt = now - lastFadeRealtime;
            lastFadeRealtime = now;
            fadeOutSecondsLeft -= dt;

            if (source) {
                source.volume = fadeStartVolume * Mathf.Clamp01(fadeOutSecondsLeft / fadeDuration);
            }

            if (fadeOutSecondsLeft <= 0f) {
                Destroy(gameObject);
                return;
            }

        }

        if (!source) {
            Destroy(gameObject);
            return;
        }

        // Handling destroy process manually instead of using Destroy().
        // Destroy() kills the source while AudioListener.pause is enabled,
        // which causes results like sound not being played for the first time after Application resume.
        // More info: https://forum.unity.com/threads/getting-weird-not-playing-the-assigned-audioclip-issue.272530/

        if (AudioListener.pause)
            return;

        if (source.isPlaying) {
            hasPlayed = true;
            return;
        }

        float clipLength = source.clip ? source.clip.length : 0f;

        // Removes the object once playback was seen and has stopped, or if it never reported
        // playing after a clip's length passed; a 2 s clip that never started goes 2 s after
        // spawn, and a missing clip goes on the first unpaused frame.
        if (hasPlayed || (Time.realtimeSinceStartup - spawnRealtime) >= clipLength) {
            Destroy(gameObject);
        }
    }

    private void OnApplicationQuit()
    {
        quitting = true;
    }

    private void OnDisable()
    {
        // Skips destroying objects during application quit.
        if (!quitting) {
            Destroy(gameObject);
        }
    }

}
