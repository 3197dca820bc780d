using UnityEngine;

/// <summary>
/// Per-frame shared cone visibility budget. Cone sources report their camera distance
/// each frame; only the N nearest stay within the budget, the rest fall past the cutoff.
/// </summary>
public static class RCCP_LightConeBudget {

    private const int Capacity = 64;

    public const int DefaultMaxVehicles = 8;

    private static readonly float[] _distances = new float[Capacity];

    /// <summary>
    /// Time.frameCount never returns -1, so -1 forces the next Report to start a new frame.
    /// </summary>
    private static int _frame = -1;
    private static int _count;
    private static int _maxVehicles = DefaultMaxVehicles;
    private static float _cutoff = float.PositiveInfinity;

    /// <summary>Maximum number of cone sources kept per frame; 0 disables cones. Negative values are clamped to 0.</summary>
    public static int MaxVehicles {
        get { return _maxVehicles; }
        // A value of 0 makes CutoffDistance return negative infinity, which puts every reported
        // distance over budget.
        set { _maxVehicles = Mathf.Max(0, value); }
    }

    /// <summary>
    /// Computed once per frame from the distances reported during the previous frame.
    /// Infinity means no cap, negative means every instance is over budget.
    /// </summary>
    public static float CutoffDistance { get { return _cutoff; } }

    /// <summary>Number of contributions pending for the current frame (diagnostics).</summary>
    public static int CandidateCount { get { return _count; } }

    /// <summary>
    /// Report a visible cone instance's camera distance; the first report of a frame closes
    /// the previous frame and computes the new cutoff.
    /// </summary>
    public static void Report(float distance) {
        // The cutoff always lags one frame: it is built from the distances reported last frame, so
        // this frame's own reports only affect the next frame. A frame with no reports leaves the
        // old cutoff in place.
        int frame = Time.frameCount;
        if (frame != _frame) {
            // CutoffDistance reorders the buffer in place, which is harmless only because _count
            // is reset right after. With _frame at -1 and _count at 0, the first report yields
            // Infinity, so every cone is kept on that frame.
            _cutoff = RCCP_LightConeMath.CutoffDistance(_distances, _count, _maxVehicles);
            _frame = frame;
            _count = 0;
        }

        // Reports past Capacity are dropped, so when more than 64 cones report, the cutoff is
        // picked from the first 64 only.
        if (_count < Capacity)
            _distances[_count++] = distance;
    }

    /// <summary>Clears pending distances, the frame counter and the cutoff.</summary>
    public static void Reset() {
        _count = 0;
        _frame = -1;
        _cutoff = float.PositiveInfinity;
    }

    /// <summary>Enter-Play-Mode-with-domain-reload-disabled hygiene: restore static field initializers.</summary>
    [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.SubsystemRegistration)]
    private static void ResetStatics() {
        MaxVehicles = DefaultMaxVehicles;   // property: also resets the backing store
        _maxVehicles = DefaultMaxVehicles;
        _count = 0;
        _frame = -1;
        _cutoff = float.PositiveInfinity;
    }

}

/// <summary>
/// Pure procedural light-cone math (mesh construction, radial fades), kept free of
/// MonoBehaviour/GameObject coupling.
/// </summary>
public static class RCCP_LightConeMath {

    public const int MinRadialSegments = 3;

    /// <summary>
    /// Volumetric cone "beam" mesh along local +Z, tapering from startRadius at the
    /// emitter (z = 0) to endRadius at z = length.
    /// </summary>
    public static void BuildCone(float length, float startRadius, float endRadius, int radialSegments, int lengthSegments, float falloffPower, out Vector3[] vertices, out Vector3[] normals, out Color[] colors, out int[] triangles) {
        length = Mathf.Max(0f, length);
        startRadius = Mathf.Max(0f, startRadius);
        endRadius = Mathf.Max(0f, endRadius);
        radialSegments = Mathf.Max(MinRadialSegments, radialSegments);
        lengthSegments = Mathf.Max(1, lengthSegments);
        // The 0.01 floor keeps the last ring at alpha 0, because Pow(0, 0) would give 1 and light
        // the far end fully.
        falloffPower = Mathf.Max(0.01f, falloffPower);

        int ringCount = lengthSegments + 1; // Calculate ring count
        vertices = new Vector3[ringCount * radialSegments]; // Init arrays
        normals = new Vector3[vertices.Length];
        colors = new Color[vertices.Length];
        triangles = new int[lengthSegments * radialSegments * 6];

        // The outward cone normal is proportional to (L·cos, L·sin, −(end − start)). For example,
        // length 2 with radii 0.1→1.1 gives (2cos, 2sin, −1) normalized. Equal radii give purely
        // radial normals.
        float slopeZ = -(endRadius - startRadius);
        float normalDivisor = Mathf.Approximately(length, 0f) ? 1f : length; // Guard against a zero-length cone

        for (int ring = 0; ring < ringCount; ring++) {
            float ringProgress = (float)ring / lengthSegments;
            float distance = ringProgress * length;
            float radius = Mathf.Lerp(startRadius, endRadius, ringProgress);
            float intensity = Mathf.Pow(1f - ringProgress, falloffPower);

            for (int radial = 0; radial < radialSegments; radial++) {
                // There is no duplicated seam vertex; the last radial wraps to radial 0 through
                // the modulo below.
                float angle = ((float)radial / radialSegments) * Mathf.PI * 2f; // Radial 0 lands on +X
                float cosAngle = Mathf.Cos(angle);
                float sinAngle = Mathf.Sin(angle);

                int vertexIndex = ring * radialSegments + radial;
                vertices[vertexIndex] = new Vector3(cosAngle * radius, sinAngle * radius, distance);
                normals[vertexIndex] = new Vector3(cosAngle * normalDivisor, sinAngle * normalDivisor, slopeZ).normalized;
                colors[vertexIndex] = new Color(1f, 1f, 1f, intensity);
            }
        }

        int triangleIndex = 0;
        for (int ring = 0; ring < lengthSegments; ring++) {
            for (int radial = 0; radial < radialSegments; radial++) {
                int nextRadial = (radial + 1) % radialSegments;
                int currentRing = ring * radialSegments + radial;
                int currentRingNext = ring * radialSegments + nextRadial;
                int nextRingCurrent = (ring + 1) * radialSegments + radial;
                int nextRingNext = (ring + 1) * radialSegments + nextRadial;

                // For the first quad, (b−a)×(c−a) points along +X, matching the outward normals.
                // Keep both triangles in the same order, or half the faces flip.
                triangles[triangleIndex++] = currentRing;
                triangles[triangleIndex++] = currentRingNext;
                triangles[triangleIndex++] = nextRingCurrent;

                triangles[triangleIndex++] = currentRingNext;
                triangles[triangleIndex++] = nextRingNext;
                triangles[triangleIndex++] = nextRingCurrent;
            }
        }
    }

    /// <summary>
    /// Flat ground-glow pool quad centered at emitter-local origin on XZ, radial fade to
    /// the rim.
    /// </summary>
    public static void BuildPool(float width, float length, int gridSegments, float falloffPower, out Vector3[] vertices, out Vector3[] normals, out Color[] colors, out int[] triangles) {
        width = Mathf.Max(0f, width);
        length = Mathf.Max(0f, length);
        // The floor of 2 means an even count puts a vertex at the exact centre with intensity 1.
        gridSegments = Mathf.Max(2, gridSegments);
        falloffPower = Mathf.Max(0.01f, falloffPower);

        int gridCount = gridSegments + 1; // Calculate grid count
        vertices = new Vector3[gridCount * gridCount]; // Init arrays
        normals = new Vector3[vertices.Length];
        colors = new Color[vertices.Length];
        triangles = new int[gridSegments * gridSegments * 6];

        for (int row = 0; row < gridCount; row++) {
            float rowProgress = (float)row / gridSegments;

            for (int column = 0; column < gridCount; column++) {
                float columnProgress = (float)column / gridSegments;
                int vertexIndex = row * gridCount + column;

                float x = (columnProgress - 0.5f) * width;
                float z = (rowProgress - 0.5f) * length;
                // Both axes are normalized to −1..1, so the fade is elliptical when width ≠
                // length. Edge midpoints reach 0, and corners (√2) clamp to 0. For example, column
                // 0.75 on the middle row gives radius 0.5 and intensity 0.5^power.
                float plane01x = (columnProgress - 0.5f) * 2f;
                float plane01z = (rowProgress - 0.5f) * 2f;
                float radialDistance = Mathf.Sqrt(plane01x * plane01x + plane01z * plane01z);
                float intensity = Mathf.Pow(Mathf.Clamp01(1f - radialDistance), falloffPower);

                vertices[vertexIndex] = new Vector3(x, 0f, z);
                normals[vertexIndex] = Vector3.up;
                colors[vertexIndex] = new Color(1f, 1f, 1f, intensity);
            }
        }

        int triIndex = 0;
        for (int row = 0; row < gridSegments; row++) {
            for (int column = 0; column < gridSegments; column++) {
                int v0 = row * gridCount + column;
                int v1 = v0 + 1;
                int v2 = v0 + gridCount;
                int v3 = v2 + 1;

                // (v2−v0)×(v1−v0) points along +Y, matching the Vector3.up normals.
                triangles[triIndex++] = v0;
                triangles[triIndex++] = v2;
                triangles[triIndex++] = v1;

                triangles[triIndex++] = v1;
                triangles[triIndex++] = v2;
                triangles[triIndex++] = v3;
            }
        }
    }

    /// <summary>0 at/past cullDistance; otherwise 1 up to fadeStart (or when cullDistance does not exceed fadeStart), then a linear fade to 0 at cullDistance.</summary>
    public static float DistanceFade01(float distance, float fadeStart, float cullDistance) {
        // The cull test runs first, so a config with cullDistance ≤ fadeStart still cuts off hard.
        // For example, fadeStart 20 and cull 40 at distance 30 gives 0.5.
        if (distance >= cullDistance) {
            return 0f;
        }
        if (cullDistance <= fadeStart) {
            return 1f;
        }
        if (distance <= fadeStart) {
            return 1f;
        }
        return Mathf.Clamp01(1f - (distance - fadeStart) / (cullDistance - fadeStart));
    }

    /// <summary>Angular front fade: 1 when facing away, frontFade when facing the camera head-on.</summary>
    public static float FrontFade01(float forwardDotToCamera, float frontFade) {
        // A negative dot clamps to 0, which gives 1. For example, frontFade 0.2 with a dot of 0.5
        // gives 0.6.
        return Mathf.Lerp(1f, Mathf.Clamp01(frontFade), Mathf.Clamp01(forwardDotToCamera));
    }

    /// <summary>
    /// Cutoff camera-distance over the first <c>count</c> reported values: Infinity keeps every
    /// instance, negative removes every instance, otherwise the ties-inclusive cap-th nearest
    /// distance. The nearest values are moved to the front of the array in place.
    /// </summary>
    public static float CutoffDistance(float[] distances, int count, int cap) {
        if (distances == null || count <= 0) {
            return float.PositiveInfinity;
        }
        if (cap <= 0) {
            return float.NegativeInfinity;
        }
        if (count > distances.Length) {
            count = distances.Length;
        }
        // Ties are kept: for distances {5, 2, 9, 2} and cap 2, the cutoff is 2, and both 2s stay
        // in the budget.
        if (count <= cap) {
            return float.PositiveInfinity;
        }
        // A partial selection sort costs cap × count comparisons, which stays small at Capacity 64
        // and a small cap.
        for (int i = 0; i < cap; i++) { // minimal selection: move the i-th nearest to the prefix front
            int minimum = i;
            for (int j = i + 1; j < count; j++) {
                if (distances[j] < distances[minimum]) {
                    minimum = j;
                }
            }
            if (minimum != i) {
                float swap = distances[i];
                distances[i] = distances[minimum];
                distances[minimum] = swap;
            }
        }
        return distances[cap - 1];
    }

}
