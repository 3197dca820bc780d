/*
 * Checks the bounds helpers on a two-mesh hierarchy built with Meshes, and the one-shot audio
 * auto-destroy on a one-second clip, played once and then looped with a fade.
 */
using UnityEngine;
using Xunit;

/// <summary>V11: bounds helpers and the one-shot audio auto-destroy.</summary>
public class HelperTests : EngineTest
{
    [Fact]
    public void GetBoundsMeasuresTheRenderedHierarchy()
    {
        var root = new GameObject("Car");
        GameObject body = Meshes.Object("Body", Meshes.Grid(3, 4f), root.transform);
        GameObject wheel = Meshes.Object("Wheel", Meshes.Grid(3, 1f), root.transform);
        wheel.transform.localPosition = new Vector3(3f, 0f, 0f);
        root.transform.position = new Vector3(10f, 0f, 0f);
        root.transform.rotation = Quaternion.Euler(0f, 45f, 0f);

        // Body spans x -2..2 and the wheel x 2.5..3.5 (local); unrotated, the centre is at x 0.75.
        Assert.Equal(2.75f, RCCP_GetBounds.MaxBoundsExtent(root.transform), 3);
        // The yaw is still 45°, so the 2.75 above was measured with the root turned.
        Assert.Equal(45f, root.transform.eulerAngles.y, 3);
        // The 4 m body is the biggest mesh, beating the 1 m wheel.
        Assert.Same(body.GetComponent<MeshFilter>(), RCCP_GetBounds.GetBiggestMesh(root.transform));

        // With the rotation cleared, the centre is the root's x of 10 plus the local 0.75: 10.75.
        // A transform with no renderers gives zero.
        root.transform.rotation = Quaternion.identity;
        Vector3 centre = RCCP_GetBounds.GetBoundsCenter(root.transform);
        Assert.Equal(10.75f, centre.x, 3);
        Assert.Equal(Vector3.zero, RCCP_GetBounds.GetBoundsCenter(new GameObject("Empty").transform));
    }

    [Fact]
    public void OneShotAudioIsDestroyedWhenItsClipHasPlayed()
    {
        var go = new GameObject("OneShot");
        AudioSource source = go.AddComponent<AudioSource>();
        // 44100 samples at 44100 Hz make a one-second clip: the object is still alive at 0.5 s and
        // destroyed by 1.1 s.
        source.clip = AudioClip.Create("Hit", 44100, 1, 44100, false);
        source.Play();
        go.AddComponent<RCCP_AudioSourceAutoDestroy>();

        EngineHost.Run(0.5f);
        Assert.True(go);
        EngineHost.Run(0.6f);
        Assert.False(go);
    }

    [Fact]
    public void FadeOutLowersTheVolumeThenDestroys()
    {
        var go = new GameObject("Loop");
        AudioSource source = go.AddComponent<AudioSource>();
        source.clip = AudioClip.Create("Siren", 44100, 1, 44100, false);
        // A looping clip never ends by itself, so only FadeOutAndDestroy removes it. With 1 s, the
        // volume is about half at 0.5 s and the object is gone by 1.1 s.
        source.loop = true;
        source.Play();
        var autoDestroy = go.AddComponent<RCCP_AudioSourceAutoDestroy>();

        EngineHost.Step();
        autoDestroy.FadeOutAndDestroy(1f);
        EngineHost.Run(0.5f);
        Assert.InRange(source.volume, 0.4f, 0.6f);
        EngineHost.Run(0.6f);
        Assert.False(go);
    }
}
