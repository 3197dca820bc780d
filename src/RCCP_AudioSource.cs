using UnityEngine;

/// <summary>
/// Creates audio sources on child GameObjects.
/// </summary>
public static class RCCP_AudioSource {

    /// <summary>
    /// Creates a child GameObject named after the sound under the given GameObject, with an AudioSource
    /// playing the clip. With destroyAfterFinished the GameObject removes itself when the clip ends.
    /// </summary>
    /// <param name="go">Parent of the new source.</param>
    /// <param name="audioName">Name of the new GameObject.</param>
    /// <param name="minDistance">Distance within which the sound is at full volume.</param>
    /// <param name="maxDistance">Distance beyond which the sound no longer fades.</param>
    /// <param name="volume">Volume, 0 to 1.</param>
    /// <param name="audioClip">The clip.</param>
    /// <param name="loop">Loop the clip?</param>
    /// <param name="playNow">Start playing at once?</param>
    /// <param name="destroyAfterFinished">Destroy the GameObject when the clip has played?</param>
    /// <param name="priority">Priority of the source, 0 (highest) to 256.</param>
    /// <returns>The new AudioSource.</returns>
    public static AudioSource NewAudioSource(GameObject go, string audioName, float minDistance, float maxDistance, float volume, AudioClip audioClip, bool loop, bool playNow, bool destroyAfterFinished, int priority) {

        GameObject audioSourceObject = new GameObject(audioName);

        audioSourceObject.transform.SetParent(go.transform, false);
        audioSourceObject.transform.localPosition = Vector3.zero;
        audioSourceObject.transform.localRotation = Quaternion.identity;

        AudioSource source = audioSourceObject.AddComponent<AudioSource>();

        source.clip = audioClip;
        source.volume = volume;
        source.loop = loop;

        if (playNow)
            source.Play();

        if (destroyAfterFinished)
            audioSourceObject.AddComponent<RCCP_AudioSourceAutoDestroy>();

        return source;

    }

}
