/*
 * Builds additive mesh beams for each headlight found under the vehicle, plus a lit pool on the
 * road ahead that is drawn either as a flat quad or as a URP decal projector. LateUpdate lazily
 * builds the beams through EnsureBuilt, then resolves a camera from a cache that every instance
 * shares. It culls or fades everything by camera distance and finally hands a distance fade to
 * DriveCones and DrivePool. Beam and pool brightness come from each Light's live intensity divided
 * by the intensity captured at build time. Generated objects live under one shared unparented
 * root, so hiding and destruction are done here explicitly rather than through the vehicle
 * hierarchy.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Code-built volumetric light beams for a vehicle's headlights.
/// </summary>
[AddComponentMenu("ValvoLor Games/Realistic Car Controller Pro/Misc/RCCP Light Cones")]
public class RCCP_LightCones : MonoBehaviour {

    #region Configuration — shape

    /// <summary>
    /// All shape values in this group are read only when EnsureBuilt bakes the beam mesh, so
    /// runtime edits appear only after Rebuild.
    /// </summary>
    [Header("Beam shape")]

    [Tooltip("How far the beam reaches, in metres, from the lamp.")]
    [Min(0f)] public float coneLength = 14f;

    [Tooltip("Beam radius at the lamp. A headlight is a lens, not a point - a true apex aliases badly and makes the beam root shimmer.")]
    [Min(0f)] public float coneStartRadius = 0.12f;

    [Tooltip("Beam radius at the far end. Wider = a softer floodlight, narrower = a tighter spot.")]
    [Min(0f)] public float coneEndRadius = 2.2f;

    [Tooltip("Segments around the beam axis. More = a rounder silhouette at more vertices.")]
    [Range(3, 48)] public int radialSegments = 16;

    [Tooltip("Rings along the beam. More than 1 lets the brightness curve along the beam instead of ramping linearly.")]
    [Range(1, 12)] public int lengthSegments = 3;

    [Tooltip("Shapes the brightness ramp from lamp to beam end. 1 = linear; higher concentrates the brightness near the lamp.")]
    [Range(0.1f, 6f)] public float falloffPower = 1.6f;

    #endregion

    #region Configuration — look

    [Header("Look")]

    [Tooltip("Beam colour. Slightly warm reads as a halogen headlight; pure white reads as HID/LED.")]
    public Color coneTint = new Color(1f, 0.96f, 0.85f, 1f);

    /// <summary>
    /// The final beam value sent to the shader is coneIntensity × lamp fraction × distance fade ×
    /// front fade. For example, 0.15 × 1 × 1 × 1 gives 0.15 for a full lamp that is close and seen
    /// from the side.
    /// </summary>
    [Tooltip("Overall beam brightness multiplier, on top of the real lamp own intensity. The default is deliberately low: these beams are ADDITIVE, and a scene without heavy post-exposure usually wants 0.5 - 1.")]
    [Range(0f, 4f)] public float coneIntensity = 0.15f;

    [Tooltip("How quickly the beam fades at its silhouette. This is what makes a hollow cone read as a volume - 0 gives a hard-edged shell.")]
    [Range(0f, 8f)] public float edgeSoftness = 5f;

    /// <summary>
    /// Passed to RCCP_LightConeMath.FrontFade01 together with the dot product of the beam axis and
    /// the direction to the camera.
    /// </summary>
    [Tooltip("Brightness multiplier when the camera looks straight into the lamp from in front. Damps the additive blow-out without killing oncoming headlights entirely. 1 = no damping.")]
    [Range(0f, 1f)] public float frontFade = 0.5f;

    /// <summary>
    /// Sent as _InvFade to both beams and the quad pool; whether the shader uses it depends on the
    /// global keyword set by ApplySoftFadeKeyword.
    /// </summary>
    [Tooltip("How sharply the beam fades where it meets solid geometry. Only applies where the camera renders a depth texture.")]
    [Range(0.01f, 3f)] public float softFadeFactor = 1f;

    #endregion

    #region Configuration — ground pool

    /// <summary>
    /// Setting the field directly only takes effect when the next build runs
    /// ApplyRealHeadlightTrim; SetRealHeadlightsDisabled applies or restores immediately.
    /// </summary>
    [Header("Real headlights")]

    [Tooltip("OPT-IN. Disables the vehicle real headlight Light components so only these fake beams illuminate. RCCP_Light keeps writing intensity to a disabled Light, so the lamp lens emissive still glows and only the (mostly invisible) realtime illumination goes away - which frees a realtime light slot per lamp. OFF by default: removing a customer own lighting without being asked is never correct. Restored when this component is disabled or removed.")]
    public bool disableRealHeadlights = false;

    /// <summary>
    /// poolFalloffPower and poolGridSegments are baked once, into the quad mesh and into the decal
    /// texture, so changing them later has no effect on meshes or textures that already exist.
    /// </summary>
    [Header("Ground pool")]

    [Tooltip("Draw the lit pool of light on the road ahead of the vehicle. This is what actually sells 'headlights on' - the beam alone reads as fog.")]
    public bool groundPoolEnabled = true;

    /// <summary>
    /// poolWidth and poolLength are baked into the quad mesh at creation, but they resize the decal
    /// projector every frame.
    /// </summary>
    [Tooltip("Pool width across the road, in metres.")]
    [Min(0f)] public float poolWidth = 8f;

    [Tooltip("Pool length along the road, in metres.")]
    [Min(0f)] public float poolLength = 17f;

    /// <summary>
    /// The pool anchor is the vehicle position plus its forward axis times this offset; 7 puts the
    /// centre 7 m ahead before it is projected onto the ground.
    /// </summary>
    [Tooltip("How far ahead of the vehicle the pool is centred, in metres.")]
    public float poolForwardOffset = 7f;

    [Tooltip("Pool brightness multiplier, on top of the brightest headlight own intensity. Like the beam, deliberately low by default. Linear over the whole range in both pool modes - the decal projector's own 0..1 fade carries the first unit and the splash shader's colour multiplier carries the rest.")]
    [Range(0f, 4f)] public float poolIntensity = 0.5f;

    [Tooltip("Shapes the pool fade from centre to rim. 1 = linear; higher keeps a tighter hot centre.")]
    [Range(0.1f, 6f)] public float poolFalloffPower = 1.5f;

    [Tooltip("Grid resolution of the pool mesh. The fade lives in vertex colours, so this controls how smooth it looks.")]
    [Range(2, 32)] public int poolGridSegments = 24;

    /// <summary>
    /// Trigger colliders are ignored by the ground raycast regardless of this mask.
    /// </summary>
    [Tooltip("Which layers count as road when the pool raycasts down to find the ground.")]
    public LayerMask groundMask = ~0;

    /// <summary>
    /// The timer runs on unscaled time, so the raycast keeps its cadence under time scaling. With
    /// 0, the next-ray time is always the current time, so every call raycasts.
    /// </summary>
    [Tooltip("How often (seconds) the pool re-raycasts for the road surface. This refreshes the ground HEIGHT and TILT only - the pool still follows the car every frame - so raising it is cheap and safe on flat streets. Lower it if pools visibly climb kerbs or ramps late. 0 = raycast every frame.")]
    [Range(0f, 0.5f)] public float groundRaycastIntervalSeconds = 0.1f;

    /// <summary>
    /// ResolveDecalMode only special-cases Quad, so Decal and Auto behave the same: both fall back
    /// to the quad when there is no template, no URP asset, a deferred renderer, or no active decal
    /// feature.
    /// </summary>
    [Tooltip("How the ground pool renders. Auto (recommended) uses URP decal projectors when the active renderer carries a DecalRendererFeature and is not deferred - they conform to kerbs and camber and splash onto cars ahead - and flat quads otherwise.")]
    public GroundMode groundMode = GroundMode.Auto;

    /// <summary>Ground pool presentation.</summary>
    public enum GroundMode {
        Quad = 0,
        Decal = 1,
        Auto = 2
    }

    #endregion

    #region Configuration — culling

    /// <summary>
    /// Distance is measured from this component's transform, not from each lamp, so all beams and
    /// the pool of one vehicle share a single fade value.
    /// </summary>
    [Header("Culling")]

    [Tooltip("Beams start fading out at this camera distance, in metres.")]
    [Min(0f)] public float fadeStartMeters = 45f;

    [Tooltip("Beams are not drawn at all beyond this camera distance. Should be greater than the fade start.")]
    [Min(1f)] public float cullDistanceMeters = 70f;

    /// <summary>
    /// The comparison is &lt;=, so a lamp sitting exactly at the threshold is hidden. For example,
    /// a Light at 0.4 with a reference of 10 gives 0.04 and is skipped.
    /// </summary>
    [Tooltip("Lamp brightness, as a fraction of its own configured maximum, below which the beam is skipped entirely.")]
    [Range(0f, 1f)] public float minLampIntensity = 0.05f;

    #endregion

    #region Configuration — materials

    /// <summary>
    /// Each material slot resolves in the same order: this component's field, then the
    /// RCCP_Settings slot, then a runtime material created from the shader.
    /// </summary>
    [Header("Materials")]

    [Tooltip("Material for the beams. Leave empty and one is created at runtime from the 'ValvoLor Games/RCCP/Light Cone' shader.")]
    public Material coneMaterial;

    [Tooltip("Material for the ground pool quad. Leave empty and one is created at runtime from the 'ValvoLor Games/RCCP/Light Cone' shader with the edge fade disabled.")]
    public Material poolMaterial;

    /// <summary>
    /// The template is copied in EnsureDecal, so the tint texture and intensity are written to the
    /// copy and never to the template asset.
    /// </summary>
    [Tooltip("Template material for the decal pool (the additive 'Light Splash Decal' shader). Only used in Decal/Auto mode on URP; a runtime copy is tinted from the beam colour. Without it, Auto falls back to the quad pool.")]
    public Material decalMaterialTemplate;

    /// <summary>
    /// An override bypasses the shared camera cache, and it also skips the soft-fade keyword
    /// refresh that the cached path performs.
    /// </summary>
    [Header("Camera")]

    [Tooltip("Optional. The camera beams are culled and faded against. Leave empty to use the RCCP scene manager active camera, falling back to Camera.main.")]
    public Camera cameraOverride;

    #endregion

    #region Constants and state

    /// <summary>
    /// Both the beam and quad-pool fallbacks look this shader up with Shader.Find.
    /// </summary>
    public const string ShaderName = "ValvoLor Games/RCCP/Light Cone";
    public const string DecalShaderName = "ValvoLor Games/RCCP/Light Splash Decal";
    /// <summary>
    /// One camera lookup per second serves every instance, because the cache and its timer are
    /// static.
    /// </summary>
    const float CameraRefreshSeconds = 1f;
    /// <summary>
    /// The quad pool sits 0.05 m above the projected ground point, measured along the ground
    /// normal.
    /// </summary>
    const float GroundHoverMeters = 0.05f;
    /// <summary>
    /// The ray starts 2 m above the anchor and runs 12 m, so it finds ground between 2 m above and
    /// 10 m below the anchor.
    /// </summary>
    const float GroundRayUpMeters = 2f;
    const float GroundRayLengthMeters = 12f;
    /// <summary>
    /// Per-renderer values go through a MaterialPropertyBlock under these IDs, so every beam keeps
    /// sharing one material.
    /// </summary>
    protected static readonly int TintColorId = Shader.PropertyToID("_TintColor");
    protected static readonly int IntensityId = Shader.PropertyToID("_Intensity");
    protected static readonly int EdgeSoftnessId = Shader.PropertyToID("_EdgeSoftness");
    protected static readonly int InvFadeId = Shader.PropertyToID("_InvFade");
    /// <summary>
    /// This is toggled as a global keyword, so it affects every material using the shader, not just
    /// this vehicle's.
    /// </summary>
    protected const string SoftFadeKeyword = "_SOFTFADE_ON";

    /// <summary>
    /// Found lazily in EnsureBuilt by searching this object and its parents; when absent, lights
    /// are searched under this transform instead.
    /// </summary>
    protected RCCP_CarController _car;
    /// <summary>
    /// One block is reused for all renderers; GetPropertyBlock refills it from each renderer before
    /// values are set.
    /// </summary>
    protected MaterialPropertyBlock _mpb;
    /// <summary>
    /// Created only when no material is assigned anywhere; it is owned and destroyed here.
    /// </summary>
    protected Material _runtimeConeMaterial;
    /// <summary>
    /// Set once a build finds any RCCP_Light and a material, even if none of them is a headlight,
    /// which leaves _cones empty.
    /// </summary>
    protected bool _built = false;
    /// <summary>
    /// Guards trim and restore so each runs only once per transition.
    /// </summary>
    bool _realLightsTrimmed;

    protected readonly List<Cone> _cones = new List<Cone>();

    /// <summary>
    /// One entry per headlight, pairing the lamp wrapper and its Light with the generated beam
    /// object and mesh that this component owns.
    /// </summary>
    protected class Cone {
        public RCCP_Light rccpLight;
        public Light unityLight;
        public Transform tf;
        public MeshRenderer renderer;
        public Mesh mesh;
        /// <summary>
        /// The lamp's configured RCCP_Light.intensity at build time, floored at 0.001. It is the
        /// denominator that turns live Light intensity into a 0..1 fraction.
        /// </summary>
        public float referenceIntensity = 1f;
        /// <summary>
        /// Captured at build, so restore re-enables only lights that were on before any trim.
        /// </summary>
        public bool realLightWasEnabled = true;
    }

    #endregion

    #region Public surface

    /// <summary>True once the cones have been built. False until EnsureBuilt has run and found lamps.</summary>
    public bool IsBuilt { get { return _built; } }

    /// <summary>How many beams this component owns. Zero before the first successful build.</summary>
    public int ConeCount { get { return _cones.Count; } }

    /// <summary>How many beams are currently drawn (lamp on, inside cull range).</summary>
    public int ActiveConeCount {
        get {
            // Counts enabled renderers, which DriveCones turns on only for lamps above threshold,
            // and which are off whenever the vehicle is culled.
            int n = 0;
            for (int i = 0; i < _cones.Count; i++)
                if (_cones[i].renderer != null && _cones[i].renderer.enabled) n++;
            return n;
        }
    }

    /// <summary>Brightest lamp, 0..1 of its own configured maximum.</summary>
    public float BrightestLamp { get { return BrightestLamp01(); } }

    /// <summary>True while the ground pool is presented by the decal pool.</summary>
    public bool UsingDecalPool { get { return _decalMode; } }

    /// <summary>True while the ground pool is visibly presented.</summary>
    public bool GroundPoolVisible {
        get {
            // In decal mode, visibility is the projector object's active flag; in quad mode, it is
            // the renderer's enabled flag.
            if (_decalMode)
                return _decal != null && _decal.gameObject.activeSelf;
            return _poolRenderer != null && _poolRenderer.enabled;
        }
    }

    /// <summary>True while the original Light components are switched off, so the baked beams are the only illumination.</summary>
    public bool RealHeadlightsTrimmed { get { return _realLightsTrimmed; } }

    /// <summary>Drops stale bindings and rebuilds next frame. Use after adding or removing a headlight at runtime.</summary>
    public virtual void Rebuild() {
        // Restore runs first because it walks _cones to find the Light components; after the list
        // is cleared they could no longer be re-enabled.
        RestoreRealHeadlights();
        for (int i = 0; i < _cones.Count; i++) {
            if (_cones[i].mesh != null) Destroy(_cones[i].mesh);
            if (_cones[i].tf != null) Destroy(_cones[i].tf.gameObject);
        }
        _cones.Clear();
        // The pool mesh and object are dropped so EnsurePool rebuilds them with current settings,
        // while runtime materials and the decal projector are kept.
        if (_poolMesh != null) {
            Destroy(_poolMesh);
            _poolMesh = null;
        }
        if (_poolTf != null) {
            Destroy(_poolTf.gameObject);
            _poolTf = null;
        }
        _poolRenderer = null;
        // Clearing this forces a fresh ground raycast on the next pose update.
        _poolPosValid = false;
        // The next LateUpdate sees false and runs a full EnsureBuilt.
        _built = false;
    }

    #endregion

    #region Unity lifecycle

    protected virtual void Awake() {
        // Created here so the block exists before the first LateUpdate drives any renderer.
        _mpb = new MaterialPropertyBlock();
    }

    protected virtual void OnDisable() {
        // Beams and pool live under the shared root, not under the vehicle, so disabling this
        // component would otherwise leave them drawn.
        HideAll();
        RestoreRealHeadlights();
    }

    protected virtual void OnDestroy() {
        // Every object, mesh, material and texture made here is destroyed explicitly, since none
        // of it is parented to this object; the shared root stays.
        RestoreRealHeadlights();
        for (int i = 0; i < _cones.Count; i++) {
            if (_cones[i].mesh != null) Destroy(_cones[i].mesh);
            if (_cones[i].tf != null) Destroy(_cones[i].tf.gameObject);
        }
        _cones.Clear();
        if (_runtimeConeMaterial != null) Destroy(_runtimeConeMaterial);
        if (_poolMesh != null) Destroy(_poolMesh);
        if (_poolTf != null) Destroy(_poolTf.gameObject);
        if (_runtimePoolMaterial != null) Destroy(_runtimePoolMaterial);
        if (_decal != null) Destroy(_decal.gameObject);
        if (_decalMaterial != null) Destroy(_decalMaterial);
        if (_decalTexture != null) Destroy(_decalTexture);
    }

    protected virtual void LateUpdate() {
        // When no lights or no material are found, this returns false and the build is retried
        // every frame.
        if (!EnsureBuilt()) return;

        // A null camera hides everything, because distance culling and the front fade both need a
        // camera position.
        Camera cam = ResolveCamera();
        if (cam == null) {
            HideAll();
            return;
        }

        Vector3 camPos = cam.transform.position;
        float camDistance = Vector3.Distance(camPos, transform.position);

        // Beyond the cull distance nothing is drawn, so the fade computation and ground raycast
        // are skipped entirely.
        if (camDistance > cullDistanceMeters) {
            HideAll();
            return;
        }

        // Early-out before building any mesh or MaterialPropertyBlock - with every
        // lamp off this is the common steady state and costs a handful of float reads.
        if (!AnyLampOn()) {
            HideAll();
            return;
        }

        // Each vehicle reports its camera distance to RCCP_LightConeBudget, then hides itself if
        // it lies beyond the budget's current CutoffDistance.
        RCCP_LightConeBudget.Report(camDistance);
        if (camDistance > RCCP_LightConeBudget.CutoffDistance) {
            HideAll();
            return;
        }

        // Computed once per frame and shared by every beam and the pool.
        float distanceFade = RCCP_LightConeMath.DistanceFade01(camDistance, fadeStartMeters, cullDistanceMeters);

        // Beams are driven before the pool; the pool reads lamp fractions directly and does not
        // depend on beam renderer state.
        DriveCones(camPos, distanceFade);
        DrivePool(camPos, distanceFade);
    }

    /// <summary>Drives the ground pool from the brightest headlight.</summary>
    protected virtual void DrivePool(Vector3 camPos, float distanceFade) {
        // Hides both presenters, because either one could still be showing from an earlier frame.
        if (!groundPoolEnabled) {
            HidePoolPresenters();
            return;
        }

        // The pool follows the single brightest lamp, so one headlight on lights the whole pool.
        float brightest = BrightestLamp01();

        // On a mode change, both presenters are hidden so the previous one does not linger beside
        // the new one.
        bool wantDecal = ResolveDecalMode();
        if (wantDecal != _decalMode) {
            _decalMode = wantDecal;
            HidePoolPresenters();
        }

        if (_decalMode) {
            // The decal path raycasts before checking lamp brightness, and it never calls
            // EnsurePool, so no quad mesh is built in decal mode.
            UpdateGroundPose();
            DriveDecal(brightest, distanceFade);
            return;
        }

        // Leaves _poolRenderer null when no pool material can be resolved, which hides the pool
        // below.
        EnsurePool();
        if (_poolRenderer == null) {
            HidePoolPresenters();
            return;
        }

        // Checked before UpdateGroundPose, so a dim quad pool costs no raycast.
        if (brightest <= minLampIntensity) {
            HidePoolPresenters();
            return;
        }

        UpdateGroundPose();
        // False until at least one raycast has hit the ground mask.
        if (!_poolPosValid) {
            HidePoolPresenters();
            return;
        }

        _poolTf.SetPositionAndRotation(_poolPos, _poolRot);
        if (!_poolRenderer.enabled) _poolRenderer.enabled = true;

        _poolRenderer.GetPropertyBlock(_mpb);
        _mpb.SetColor(TintColorId, coneTint);
        // Edge softness is forced to 0 because the quad's fade is in its vertex colours. For
        // example, 0.5 × 1 × 1 gives 0.5 for a full lamp up close.
        _mpb.SetFloat(IntensityId, poolIntensity * brightest * distanceFade);
        _mpb.SetFloat(EdgeSoftnessId, 0f);
        _mpb.SetFloat(InvFadeId, softFadeFactor);
        _poolRenderer.SetPropertyBlock(_mpb);
    }

    /// <summary>0..1 of the brightest vehicle lamp, as a fraction of each lamp own configured maximum.</summary>
    protected float BrightestLamp01() {
        float brightest = 0f;
        for (int i = 0; i < _cones.Count; i++) {
            float b = LampIntensity01(_cones[i]);
            if (b > brightest) brightest = b;
        }
        return brightest;
    }

    /// <summary>
    /// Refreshes the road pose. The pool is re-anchored to the CAR every frame; the surface HEIGHT and TILT are cached between ground raycasts, so only the raycast is rate-limited by groundRaycastIntervalSeconds, not the whole pose.
    /// </summary>
    protected void UpdateGroundPose() {
        // The anchor is recomputed every call from the current vehicle pose; only the ground
        // sample below it is cached.
        Vector3 anchor = transform.position + transform.forward * poolForwardOffset;

        // A raycast runs when the interval has elapsed or when no pose exists yet. A miss leaves
        // the previous ground point and normal in place.
        if (Time.unscaledTime >= _nextGroundRayAt || !_poolPosValid) {
            _nextGroundRayAt = Time.unscaledTime + Mathf.Max(0f, groundRaycastIntervalSeconds);

            RaycastHit hit;
            if (Physics.Raycast(anchor + Vector3.up * GroundRayUpMeters, Vector3.down, out hit, GroundRayLengthMeters, groundMask, QueryTriggerInteraction.Ignore)) {
                _groundPoint = hit.point;
                _groundNormal = hit.normal;
                _poolPosValid = true;
            }
        }

        // Until the first hit, _poolPos and _poolRot keep stale or default values, and callers
        // check _poolPosValid before using them.
        if (!_poolPosValid) return;

        // Project the car anchor onto the cached ground plane and hover above it.
        float signedDistance = Vector3.Dot(anchor - _groundPoint, _groundNormal);
        // The anchor is moved along the normal onto the cached plane, then lifted. For example,
        // with the normal up, the ground at y 0 and the anchor at y 0.6, the signed distance is
        // 0.6 and the pool lands at y 0.05.
        _poolPos = (anchor - _groundNormal * signedDistance) + _groundNormal * GroundHoverMeters;

        // Flattening the car's forward onto the ground plane keeps the pool aligned with the road;
        // if the car points along the normal, the raw forward is used instead.
        Vector3 forward = Vector3.ProjectOnPlane(transform.forward, _groundNormal);
        if (forward.sqrMagnitude < 1e-6f) forward = transform.forward;
        // The pool's up axis follows the ground normal, so it tilts with cambered or sloped road.
        _poolRot = Quaternion.LookRotation(forward.normalized, _groundNormal);
    }

    /// <summary>Hides both pool presenters. Safe when either does not exist yet.</summary>
    protected virtual void HidePoolPresenters() {
        if (_poolRenderer != null && _poolRenderer.enabled) _poolRenderer.enabled = false;
        if (_decal != null && _decal.gameObject.activeSelf) _decal.gameObject.SetActive(false);
    }

    /// <summary>Resolves the effective pool presentation. Auto prefers the decal pool on an eligible URP renderer.</summary>
    bool ResolveDecalMode() {
        // Quad mode skips the template, pipeline and reflection checks entirely.
        if (groundMode == GroundMode.Quad) return false;

        Material template = ResolveDecalTemplate();
        if (template == null) return false;

        // Any pipeline other than URP, including the built-in one, keeps the quad pool.
        UnityEngine.Rendering.RenderPipelineAsset rp = UnityEngine.Rendering.GraphicsSettings.currentRenderPipeline;
        UnityEngine.Rendering.Universal.UniversalRenderPipelineAsset urp = rp as UnityEngine.Rendering.Universal.UniversalRenderPipelineAsset;
        if (urp == null) return false;

        // The answer is cached per pipeline asset in static fields, so toggling a renderer feature
        // on the same asset is not seen until the asset changes or the statics reset.
        if (ReferenceEquals(urp, _checkedPipeline)) return _pipelineHasDecals;

        _checkedPipeline = urp;
        _pipelineHasDecals = false;
        // These checks read private renderer fields through reflection, and any exception counts
        // as no decal support.
        try {
            UnityEngine.Rendering.Universal.ScriptableRenderer renderer = urp.scriptableRenderer;
            // Deferred renders decal projectors through the G-buffer only after the opaque
            // pass, so a pool decal would never splash onto a car ahead: keep the quad pool.
            if (IsDeferred(renderer)) return _pipelineHasDecals;

            // If the private feature list is not found, features stays null and the result remains
            // false.
            System.Reflection.FieldInfo field = typeof(UnityEngine.Rendering.Universal.ScriptableRenderer)
                .GetField("m_RendererFeatures", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
            List<UnityEngine.Rendering.Universal.ScriptableRendererFeature> features =
                field != null ? field.GetValue(renderer) as List<UnityEngine.Rendering.Universal.ScriptableRendererFeature> : null;
            if (features != null) {
                for (int i = 0; i < features.Count; i++) {
                    // Only a non-null, active DecalRendererFeature counts; the first match ends
                    // the scan.
                    if (features[i] != null && features[i].isActive && features[i] is UnityEngine.Rendering.Universal.DecalRendererFeature) {
                        _pipelineHasDecals = true;
                        break;
                    }
                }
            }
        } catch {
            _pipelineHasDecals = false;
        }
        return _pipelineHasDecals;
    }

    /// <summary>True when the renderer asset renders decal projectors through the deferred path.</summary>
    static bool IsDeferred(UnityEngine.Rendering.Universal.ScriptableRenderer renderer) {
        // A null renderer or a missing private field is treated as not deferred.
        if (renderer == null) return false;
        try {
            System.Reflection.FieldInfo field = renderer.GetType().GetField("m_RenderingMode",
                System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
            if (field == null) return false;
            object mode = field.GetValue(renderer);
            // Matches by the enum value's name, case-insensitively, rather than by a typed
            // comparison.
            return mode != null && mode.ToString().IndexOf("Deferred", System.StringComparison.OrdinalIgnoreCase) >= 0;
        } catch {
            return false;
        }
    }

    /// <summary>Creates the decal projector and its tinted projector material.</summary>
    void EnsureDecal() {
        // The projector is made once; later mode switches only activate or deactivate it.
        if (_decal != null) return;

        // The texture bakes coneTint and poolFalloffPower at first creation, and later edits to
        // either do not reach it.
        if (_decalTexture == null)
            _decalTexture = MakeEllipticalTintTexture(coneTint, poolFalloffPower);

        if (_decalMaterial == null) {
            Material template = ResolveDecalTemplate();
            if (template == null) return;
            // Copying the template leaves the shared asset unchanged while the runtime texture and
            // intensity are written to the copy.
            _decalMaterial = new Material(template);
            _decalMaterial.name = "RCCP_LightPoolDecal (runtime)";
            _decalMaterial.SetTexture(DecalBaseMapId, _decalTexture);
        }

        GameObject go = new GameObject("LightPoolDecal");
        go.transform.SetParent(VisualsContainer, false);
        _decal = go.AddComponent<UnityEngine.Rendering.Universal.DecalProjector>();
        _decal.material = _decalMaterial;
        _decal.size = new Vector3(poolWidth, poolLength, DecalDepthMeters);
        // Starts invisible and inactive until DriveDecal has a valid pose and a bright enough
        // lamp.
        _decal.fadeFactor = 0f;
        go.SetActive(false);
    }

    /// <summary>Places, sizes and fades the decal pool from the brightest headlight.</summary>
    void DriveDecal(float lamp01, float distanceFade) {
        EnsureDecal();
        if (_decal == null) return;

        // Either a dim lamp or no ground hit deactivates the projector, but keeps it for reuse.
        if (lamp01 <= minLampIntensity || !_poolPosValid) {
            if (_decal.gameObject.activeSelf) _decal.gameObject.SetActive(false);
            return;
        }

        if (!_decal.gameObject.activeSelf) _decal.gameObject.SetActive(true);

        // LookRotation(down, forward) points the projector's local z straight down with its y axis
        // along the car, so size x spans the road width and size y the length. The projector uses
        // world down, not the ground normal.
        _decal.transform.SetPositionAndRotation(_poolPos + Vector3.up * DecalHoverMeters, Quaternion.LookRotation(Vector3.down, transform.forward));
        // Size is rewritten every frame, so inspector edits to poolWidth and poolLength apply live
        // in decal mode.
        _decal.size = new Vector3(poolWidth, poolLength, DecalDepthMeters);

        // The projector fade factor carries the first 0..1 of the pool and the splash shader intensity the part above it - linear across the whole range.
        float pool = poolIntensity * lamp01 * distanceFade;
        // For example, pool 0.3 gives a fade of 0.3 and a shader intensity of 1, while pool 2.4
        // gives a fade of 1 and a shader intensity of 2.4.
        _decal.fadeFactor = Mathf.Clamp01(pool);
        if (_decalMaterial != null)
            _decalMaterial.SetFloat(DecalIntensityId, Mathf.Max(1f, pool));
    }

    /// <summary>
    /// Builds a tinted square texture whose alpha falls off radially from the centre, used as the decal pool's base map.
    /// </summary>
    static Texture2D MakeEllipticalTintTexture(Color tint, float falloffPower) {
        const int size = DecalTintTextureSize;
        Texture2D tex = new Texture2D(size, size, TextureFormat.RGBA32, false);
        tex.wrapMode = TextureWrapMode.Clamp;
        Color32[] px = new Color32[size * size];
        // The centre of a 128-pixel texture is 63.5 in both axes.
        float c = (size - 1) * 0.5f;
        for (int y = 0; y < size; y++)
            for (int x = 0; x < size; x++) {
                // Square bounds but a circular falloff to match the quad pool.
                float r = Mathf.Sqrt((x - c) * (x - c) + (y - c) * (y - c)) / (size * 0.5f);
                // r is the pixel's distance from the centre divided by half the size (64). Edge
                // midpoints reach about 0.99, and corners exceed 1 and clamp to alpha 0. The
                // exponent floor keeps Pow(0, 0) = 1 from making the corners opaque.
                float a = Mathf.Pow(Mathf.Clamp01(1f - r), Mathf.Max(0.01f, falloffPower));
                // RGB carries the tint and alpha carries the radial falloff, with each channel
                // scaled from 0..1 to a byte.
                px[y * size + x] = new Color32((byte)(tint.r * 255f), (byte)(tint.g * 255f), (byte)(tint.b * 255f), (byte)(a * 255f));
            }
        tex.SetPixels32(px);
        // No mipmaps are built, and the CPU copy is released, since the texture is never
        // rewritten.
        tex.Apply(false, true);
        return tex;
    }

    /// <summary>Updates every beam pose and presentation.</summary>
    protected void DriveCones(Vector3 camPos, float distanceFade) {
        for (int i = 0; i < _cones.Count; i++) {
            Cone c = _cones[i];
            // Cones whose objects or lights have been destroyed are skipped until Rebuild clears
            // them.
            if (c.renderer == null || c.unityLight == null || c.rccpLight == null) continue;

            Transform lampTf = c.rccpLight.transform;
            // The beam is re-posed before the brightness check, so it is already in place when the
            // lamp switches on.
            c.tf.SetPositionAndRotation(lampTf.position, lampTf.rotation);

            float lampIntensity = LampIntensity01(c);
            if (lampIntensity <= minLampIntensity) {
                if (c.renderer.enabled) c.renderer.enabled = false;
                continue;
            }

            // View-alignment fade: damp the beam when the camera looks straight into
            // it from the front, where additive layers stack hardest.
            Vector3 tfPos = c.tf.position;
            Vector3 toCam = camPos - tfPos;
            // The dot product is 1 when the camera sits straight ahead on the beam axis and −1
            // directly behind. A camera at the lamp itself yields 0.
            float viewAlign = toCam.sqrMagnitude > 1e-6f ? Vector3.Dot(c.tf.forward, toCam.normalized) : 0f;
            float frontFadeFactor = RCCP_LightConeMath.FrontFade01(viewAlign, frontFade);

            if (!c.renderer.enabled) c.renderer.enabled = true;
            c.renderer.GetPropertyBlock(_mpb);
            _mpb.SetColor(TintColorId, coneTint);
            // For example, 0.15 × 0.8 × 0.5 × 1 gives 0.06 for a lamp at 80% halfway through the
            // distance fade.
            _mpb.SetFloat(IntensityId, coneIntensity * lampIntensity * distanceFade * frontFadeFactor);
            _mpb.SetFloat(EdgeSoftnessId, edgeSoftness);
            _mpb.SetFloat(InvFadeId, softFadeFactor);
            c.renderer.SetPropertyBlock(_mpb);
        }
    }

    /// <summary>A cone light intensity as 0..1 of its own configured maximum. Reads the Light live, so it tracks whatever drives the lamp.</summary>
    protected static float LampIntensity01(Cone c) {
        if (c.unityLight == null) return 0f;
        // For example, a Light at 1.5 with a reference of 3 gives 0.5; a Light driven above its
        // reference clamps to 1, and a zero reference is guarded by the 0.001 floor.
        return Mathf.Clamp01(c.unityLight.intensity / Mathf.Max(0.001f, c.referenceIntensity));
    }

    /// <summary>True when at least one headlight is currently above the minimum intensity.</summary>
    protected bool AnyLampOn() {
        for (int i = 0; i < _cones.Count; i++)
            if (LampIntensity01(_cones[i]) > minLampIntensity) return true;
        return false;
    }

    /// <summary>Shows or hides every beam without touching the pool.</summary>
    protected void SetConesVisible(bool visible) {
        for (int i = 0; i < _cones.Count; i++) {
            if (_cones[i].renderer != null && _cones[i].renderer.enabled != visible)
                _cones[i].renderer.enabled = visible;
        }
    }

    /// <summary>Hides the beams and the ground pool together.</summary>
    protected virtual void HideAll() {
        SetConesVisible(false);
        HidePoolPresenters();
    }

    /// <summary>
    /// Resolves the camera the beams are culled and faded against: the explicit override, then the scene manager active camera, then Camera.main. The answer is shared static state refreshed every second.
    /// </summary>
    Camera ResolveCamera() {
        if (cameraOverride != null) return cameraOverride;
        // Only a non-null cached camera is reused, so a failed lookup is retried on the next call
        // rather than after a full second.
        if (_sharedCamera != null && Time.unscaledTime < _nextCameraRefreshAt) return _sharedCamera;

        // The timer resets before the lookup, so one instance's lookup serves every vehicle for
        // the next second.
        _nextCameraRefreshAt = Time.unscaledTime + CameraRefreshSeconds;

        RCCP_SceneManager sm = _sceneManager;
        if (sm == null) {
            // The scene manager is searched once and cached statically, so later refreshes only
            // read its active camera.
            sm = FindAnyObjectByType<RCCP_SceneManager>();
            _sceneManager = sm;
        }

        Camera cam = null;
        if (sm != null && sm.activeMainCamera != null) cam = sm.activeMainCamera;
        if (cam == null) cam = Camera.main;

        _sharedCamera = cam;
        // The global soft-fade keyword is refreshed at the same one-second cadence as the camera.
        ApplySoftFadeKeyword();
        return _sharedCamera;
    }

    // Resets the shared static state on load, so nothing stale carries over when domain reload is disabled.
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    static void ResetStatics() {
        // Runs before scene load, so a new play session starts without cached camera, root object
        // or pipeline results.
        _sharedCamera = null;
        _sceneManager = null;
        _nextCameraRefreshAt = 0f;
        _visualsContainer = null;
        _checkedPipeline = null;
        _pipelineHasDecals = false;
    }

    #endregion

    #region Building

    /// <summary>
    /// Discovers the headlights and builds one mesh per light, reusing the RCCP_Light wrappers the vehicle already wires so the gameplay light lifecycle stays untouched.
    /// </summary>
    protected virtual bool EnsureBuilt() {
        if (_built) return true;

        // GetComponentInParent also checks this GameObject itself.
        if (_car == null) _car = GetComponentInParent<RCCP_CarController>();

        // Inactive children are included, so lamps that are currently switched off as objects
        // still get beams.
        RCCP_Light[] vehicleLights = (_car != null ? _car.transform : transform).GetComponentsInChildren<RCCP_Light>(true);
        if (vehicleLights == null || vehicleLights.Length == 0) return false;

        Material mat = ResolveConeMaterial();
        if (mat == null) return false;

        // One set of geometry arrays is built and assigned to a separate Mesh for each headlight.
        RCCP_LightConeMath.BuildCone(coneLength, coneStartRadius, coneEndRadius, radialSegments, lengthSegments,
            falloffPower, out Vector3[] verts, out Vector3[] norms, out Color[] cols, out int[] tris);

        for (int i = 0; i < vehicleLights.Length; i++) {
            RCCP_Light vl = vehicleLights[i];
            if (vl == null) continue;

            // Headlights only (low and high beam).
            if (vl.lightType != RCCP_Light.LightType.Headlight && vl.lightType != RCCP_Light.LightType.Headlight_HighBeam) continue;

            // The Light must sit on the same GameObject as the RCCP_Light, because its intensity
            // is read every frame.
            Light ul = vl.GetComponent<Light>();
            if (ul == null) continue;

            Mesh mesh = new Mesh();
            mesh.name = "RCCP_LightCone";
            mesh.vertices = verts;
            mesh.normals = norms;
            mesh.colors = cols;
            mesh.triangles = tris;
            mesh.RecalculateBounds();

            GameObject go = new GameObject("LightCone");
            go.transform.SetParent(VisualsContainer, false);
            go.transform.SetPositionAndRotation(vl.transform.position, vl.transform.rotation);
            go.transform.localScale = Vector3.one;

            MeshFilter mf = go.AddComponent<MeshFilter>();
            mf.sharedMesh = mesh;

            MeshRenderer mr = go.AddComponent<MeshRenderer>();
            mr.sharedMaterial = mat;
            // The beam is an unlit additive overlay, so shadows, probes, motion vectors and
            // dynamic occlusion are all switched off.
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            mr.receiveShadows = false;
            mr.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;
            mr.reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.Off;
            mr.motionVectorGenerationMode = MotionVectorGenerationMode.ForceNoMotion;
            mr.allowOcclusionWhenDynamic = false;
            // Starts hidden; DriveCones enables it only for a lamp above threshold.
            mr.enabled = false;

            Cone cone = new Cone();
            cone.rccpLight = vl;
            cone.unityLight = ul;
            cone.tf = go.transform;
            cone.renderer = mr;
            cone.mesh = mesh;
            // Uses the wrapper's configured intensity rather than the Light's current value, so a
            // lamp that is off at build time still gets a full-scale reference.
            cone.referenceIntensity = Mathf.Max(0.001f, vl.intensity);
            cone.realLightWasEnabled = ul.enabled;
            _cones.Add(cone);
        }

        // Built is set only after the loop, so trim and keyword see the final cone list.
        _built = true;
        ApplyRealHeadlightTrim();
        ApplySoftFadeKeyword();
        return true;
    }

    #endregion

    #region Real headlight trim

    /// <summary>Toggleable from a checkbox or a script. Off restores the original Light components.</summary>
    public void SetRealHeadlightsDisabled(bool disable) {
        disableRealHeadlights = disable;
        if (disable) ApplyRealHeadlightTrim();
        else RestoreRealHeadlights();
    }

    protected void ApplyRealHeadlightTrim() {
        if (!disableRealHeadlights || _realLightsTrimmed) return;
        for (int i = 0; i < _cones.Count; i++) {
            Light L = _cones[i].unityLight;
            // Only lights that are currently enabled are switched off; whether each one was on was
            // already recorded at build.
            if (L != null && L.enabled) L.enabled = false;
        }
        _realLightsTrimmed = true;
    }

    protected void RestoreRealHeadlights() {
        if (!_realLightsTrimmed) return;
        for (int i = 0; i < _cones.Count; i++) {
            Light L = _cones[i].unityLight;
            // Lights that were off at build stay off on restore.
            if (L != null && _cones[i].realLightWasEnabled) L.enabled = true;
        }
        _realLightsTrimmed = false;
    }

    #endregion

    #region Shared containers and materials

    static Transform _visualsContainer;

    /// <summary>
    /// One unparented root is created lazily and shared by every instance; if it is destroyed,
    /// Unity's null check makes the next access create a new one.
    /// </summary>
    static Transform VisualsContainer {
        get {
            if (_visualsContainer == null) {
                GameObject go = new GameObject("RCCP_LightConeVisuals");
                _visualsContainer = go.transform;
            }
            return _visualsContainer;
        }
    }

    protected virtual void EnsurePool() {
        // Creates the quad once; Rebuild clears _poolTf so a later call bakes it again.
        if (!groundPoolEnabled || _poolTf != null) return;

        Material mat = ResolvePoolMaterial();
        if (mat == null) return;

        // The grid and its vertex-colour fade are built from the pool settings at this moment.
        RCCP_LightConeMath.BuildPool(poolWidth, poolLength, poolGridSegments, poolFalloffPower,
            out Vector3[] verts, out Vector3[] norms, out Color[] cols, out int[] tris);

        _poolMesh = new Mesh();
        _poolMesh.name = "RCCP_LightPool";
        _poolMesh.vertices = verts;
        _poolMesh.normals = norms;
        _poolMesh.colors = cols;
        _poolMesh.triangles = tris;
        _poolMesh.RecalculateBounds();

        GameObject go = new GameObject("LightPool");
        go.transform.SetParent(VisualsContainer, false);

        MeshFilter mf = go.AddComponent<MeshFilter>();
        mf.sharedMesh = _poolMesh;

        MeshRenderer mr = go.AddComponent<MeshRenderer>();
        mr.sharedMaterial = mat;
        mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        mr.receiveShadows = false;
        mr.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;
        mr.reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.Off;
        mr.motionVectorGenerationMode = MotionVectorGenerationMode.ForceNoMotion;
        mr.allowOcclusionWhenDynamic = false;
        mr.enabled = false;

        _poolTf = go.transform;
        _poolRenderer = mr;
    }

    protected static RCCP_Settings SettingsOrNull {
        get {
            // Any exception from the settings singleton counts as no settings, so each resolver
            // falls through to the runtime shader.
            try { return RCCP_Settings.Instance; } catch { return null; }
        }
    }

    protected Material ResolvePoolMaterial() {
        // The explicit slot wins over settings, then the cached runtime copy, then a new material
        // from the shader.
        if (poolMaterial != null) return poolMaterial;
        RCCP_Settings settings = SettingsOrNull;
        if (settings != null && settings.lightPoolMaterial != null) return settings.lightPoolMaterial;
        if (_runtimePoolMaterial != null) return _runtimePoolMaterial;
        Shader sh = Shader.Find(ShaderName);
        if (sh == null) return null;
        _runtimePoolMaterial = new Material(sh);
        _runtimePoolMaterial.name = "RCCP_LightPool (runtime)";
        // The pool fades via vertex COLOURS; the quad has no geometric edge to feather.
        _runtimePoolMaterial.SetFloat(EdgeSoftnessId, 0f);
        return _runtimePoolMaterial;
    }

    protected Material ResolveConeMaterial() {
        if (coneMaterial != null) return coneMaterial;
        RCCP_Settings settings = SettingsOrNull;
        if (settings != null && settings.lightConeMaterial != null) return settings.lightConeMaterial;
        if (_runtimeConeMaterial != null) return _runtimeConeMaterial;
        Shader sh = Shader.Find(ShaderName);
        if (sh == null) {
            // A missing shader returns null, so EnsureBuilt fails and is retried every frame,
            // logging this warning each time.
            Debug.LogWarning("[RCCP_LightCones] Shader '" + ShaderName + "' not found - beams disabled. In a build, Shader.Find only resolves shaders that a referenced material or the Always Included Shaders list keeps alive: assign the Cone Material slot on this component, or the Light Cone Material slot on RCCP_Settings.", this);
            return null;
        }
        _runtimeConeMaterial = new Material(sh);
        _runtimeConeMaterial.name = "RCCP_LightCone (runtime)";
        return _runtimeConeMaterial;
    }

    /// <summary>Resolves the decal pool template material, if any is configured.</summary>
    protected Material ResolveDecalTemplate() {
        if (decalMaterialTemplate != null) return decalMaterialTemplate;
        RCCP_Settings settings = SettingsOrNull;
        // No runtime fallback exists for the decal template, so ResolveDecalMode returns false and
        // the quad pool is used.
        return settings != null ? settings.lightPoolDecalMaterial : null;
    }

    /// <summary>Enables or disables the soft-fade keyword to match whether the active pipeline or camera renders a depth texture.</summary>
    protected static void ApplySoftFadeKeyword() {
        // A global keyword applies to every material using the shader at once.
        if (DepthTextureAvailable()) Shader.EnableKeyword(SoftFadeKeyword);
        else Shader.DisableKeyword(SoftFadeKeyword);
    }

    /// <summary>True when the current pipeline presents a camera depth texture to shaders.</summary>
    protected static bool DepthTextureAvailable() {
        UnityEngine.Rendering.RenderPipelineAsset rp = UnityEngine.Rendering.GraphicsSettings.currentRenderPipeline;
        UnityEngine.Rendering.Universal.UniversalRenderPipelineAsset urp = rp as UnityEngine.Rendering.Universal.UniversalRenderPipelineAsset;
        // On URP, the pipeline asset's depth-texture flag decides the result.
        if (urp != null) return urp.supportsCameraDepthTexture;
        Camera cam = _sharedCamera != null ? _sharedCamera : Camera.main;
        // Outside URP, the cached or main camera must have depth in its depthTextureMode.
        return cam != null && (cam.depthTextureMode & DepthTextureMode.Depth) != 0;
    }

    #endregion

    #region Decal pool state

    /// <summary>
    /// Side length of the square tint texture in pixels.
    /// </summary>
    const int DecalTintTextureSize = 128;

    /// <summary>Height the decal projector hovers above the ground pose, in metres.</summary>
    const float DecalHoverMeters = 3f;

    /// <summary>Projector thickness. Ground detail extending beyond it loses the pool.</summary>
    const float DecalDepthMeters = 6f;

    /// <summary>
    /// The decal template's base-map property name, looked up once.
    /// </summary>
    private static readonly int DecalBaseMapId = Shader.PropertyToID("Base_Map");
    private static readonly int DecalIntensityId = Shader.PropertyToID("_Intensity");

    private UnityEngine.Rendering.Universal.DecalProjector _decal;
    private Material _decalMaterial;
    private Texture2D _decalTexture;
    /// <summary>
    /// Which presenter DrivePool currently drives; it is flipped only when ResolveDecalMode's
    /// answer changes.
    /// </summary>
    private bool _decalMode;

    /// <summary>
    /// The pipeline asset last inspected and its cached decal-support answer, shared by every
    /// instance.
    /// </summary>
    private static UnityEngine.Rendering.RenderPipelineAsset _checkedPipeline;
    private static bool _pipelineHasDecals;

    #endregion

    #region Shared lookup cache

    /// <summary>
    /// Shared across every RCCP_LightCones in the scene (a fleet carries one per vehicle, AI and player), so the camera lookup is refreshed every CameraRefreshSeconds rather than resolved per vehicle per frame.
    /// </summary>
    static Camera _sharedCamera;

    static RCCP_SceneManager _sceneManager;

    /// <summary>
    /// Unscaled time at which the shared camera lookup is next refreshed.
    /// </summary>
    static float _nextCameraRefreshAt;
    #endregion

    #region Pool fields

    protected Transform _poolTf;
    protected MeshRenderer _poolRenderer;
    protected Mesh _poolMesh;
    protected Material _runtimePoolMaterial;
    protected Vector3 _poolPos;
    /// <summary>
    /// False until a ground hit; Rebuild clears it to force a new raycast.
    /// </summary>
    protected bool _poolPosValid;
    protected Quaternion _poolRot = Quaternion.identity;

    // Cached road pose, so the ground raycast can run at a fraction of the frame rate (see groundRaycastIntervalSeconds) while the pool still tracks the car every frame.
    float _nextGroundRayAt;
    Vector3 _groundPoint;
    /// <summary>
    /// Starts as world up so projection and rotation stay defined before the first hit.
    /// </summary>
    Vector3 _groundNormal = Vector3.up;

    #endregion
}
