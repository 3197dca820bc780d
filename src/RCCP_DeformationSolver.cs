using System;
using System.Diagnostics;
using Unity.Jobs;
using Unity.Profiling;
using UnityEngine;

/// <summary>
/// Soft-body (XPBD) mesh deformation addon for Realistic Car Controller Pro.
/// 
/// Drop it on a controller alongside the stock <see cref="RCCP_Damage"/> component:
/// it converts each damageable body mesh into a deformation island and relaxes it with
/// position-based distance/anchor/bend constraints (XPBD), writing the
/// solved geometry back through the exact same per-mesh buffers the classic damage path
/// uses.
/// </summary>
[AddComponentMenu("ValvoLor Games/Realistic Car Controller Pro/Addons/RCCP Deformation Solver")]
[DefaultExecutionOrder(10)]
[DisallowMultipleComponent]
public class RCCP_DeformationSolver : RCCP_Component {

    private static readonly ProfilerMarker SolveMarker = new ProfilerMarker("RCCP_DeformationSolver.Solve");

    /// <summary>Shared wall clock for the budget's solve timing. Restarted only while at least
    /// one island of the solving vehicle is awake.</summary>
    private static readonly Stopwatch SolveStopwatch = new Stopwatch();

    /// <summary>Upper bound of concurrently running background topology workers.</summary>
    private static readonly int AsyncWorkerLimit = Math.Max(1, Math.Min(4, Environment.ProcessorCount / 2));

    /// <summary>
    /// Caps concurrent background topology builds across every solver instance. With
    /// AsyncWorkerLimit = max(1, min(4, cores / 2)), an 8-core machine runs 4 workers at once and a
    /// 2-core machine runs 1.
    /// </summary>
    private static readonly System.Threading.SemaphoreSlim AsyncWorkerGate = new System.Threading.SemaphoreSlim(AsyncWorkerLimit, AsyncWorkerLimit);

    private const float SleepVelocity = 0.001f;

    private const float RepairAnchorComplianceScale = 0.1f;

    public enum EnableRoute {
        FirstBuild,
        Rebound,
        RigUnavailable,
        RebuiltRigReshaped,
        RebuiltBuildParamsChanged,
        RebuiltFrozenIslands,
        RebuiltBindingInvalid
    }

    /// <summary>
    /// Named compliance presets for <see cref="stiffnessPreset"/>. <see cref="Custom"/> leaves
    /// the five material fields below untouched.
    /// </summary>
    public enum BodyStiffnessPreset {
        Soft,
        Standard,
        Stiff,
        Custom
    }

    /// <summary>One background topology stage for a single mesh filter.</summary>
    private sealed class AsyncBlueprintWork {
        public int meshDataIndex;
        public MeshFilter meshFilter;
        public Mesh sourceMesh;
        public int generation;
        public System.Threading.Tasks.Task<AsyncBlueprintResult> task;
    }

    /// <summary>Outcome of one background topology stage.</summary>
    private sealed class AsyncBlueprintResult {
        public int generation;
        public RCCP_DeformationIsland.IslandBlueprint blueprint;
        public Exception exception;
        public bool canceled;
    }

    #region Public Inspector Variables

    [Header("Simulation")]
    [Tooltip("XPBD constraint-solver iterations per substep. Higher settles constraints more accurately at a higher CPU cost.")]
    [Range(2, 12)]
    public int solverIterations = 6;

    [Tooltip("Physics substeps per fixed update. Higher improves stability for fast impacts at a higher CPU cost.")]
    [Range(1, 3)]
    public int substeps = 1;

    [Tooltip("Per-substep velocity multiplier applied to deformation particles (damping). Lower settles faster but looks less springy.")]
    [Range(0.85f, 0.999f)]
    public float velocityDamping = 0.94f;

    [Tooltip("Seconds of low particle velocity required before an island is considered settled and eligible to sleep.")]
    public float settleTime = 0.5f;

    [Tooltip("Maximum seconds an island is allowed to stay awake after an impact before it is force-settled, regardless of velocity.")]
    public float maxAwakeTime = 3.0f;

    [Tooltip("Recalculate an awake island's mesh normals every Nth solve step instead of every step. " +
             "1 = every step. Staggered per island so the per-step cost spreads instead of landing on " +
             "one step, and an exact recalculation always runs when an island settles, bakes or freezes. " +
             "Ignored entirely while 'Recalculate Normals' is off on RCCP_Damage.")]
    [Min(1)]
    public int normalRecalcInterval = 3;

    [Header("Material Feel")]
    [Tooltip("Named compliance/plasticity preset. Soft/Standard/Stiff overwrite the five fields below on change; " +
             "Custom leaves hand-authored values untouched.")]
    public BodyStiffnessPreset stiffnessPreset = BodyStiffnessPreset.Standard;

    [Tooltip("XPBD compliance (inverse stiffness) of anchor constraints — how loosely deformation particles are held " +
             "to their undeformed rest pose. Lower is stiffer.")]
    public float anchorCompliance = 0.002f;

    [Tooltip("XPBD compliance (inverse stiffness) of stretch (distance) constraints between neighboring particles. Lower is stiffer.")]
    public float stretchCompliance = 0.000001f;

    [Tooltip("XPBD compliance (inverse stiffness) of bend constraints across particle triples. Lower is stiffer, resisting folding/creasing more.")]
    public float bendCompliance = 0.0001f;

    [Tooltip("Displacement (meters) beyond which a constraint's rest length permanently yields instead of springing back — this is what makes a dent stick.")]
    public float plasticYield = 0.002f;

    [Tooltip("Fraction (0-1) of over-yield displacement baked into the rest length per solve. Higher plastically deforms faster.")]
    [Range(0f, 1f)]
    public float plasticRate = 0.9f;

    [SerializeField, HideInInspector]
    private BodyStiffnessPreset lastAppliedPreset = BodyStiffnessPreset.Standard;

    [Header("Impact")]
    [Tooltip("Impact influence radius in meters. -1 = auto: uses RCCP_Damage.deformationRadius, resolved at first build " +
             "and never written back to this field.")]
    public float impactRadius = -1f;

    [Tooltip("Multiplier applied to collision energy before it is injected into the solver. Calibrated so a soft-body dent is as deep as " +
             "the classic vertex dent at Deformation Multiplier 1 — retune only to change how hard crashes hit.")]
    public float impactEnergyScale = 1.75f;

    [Header("Repair")]
    [Tooltip("Skip the settle-out animation and restore the rest pose immediately on repair.")]
    public bool instantRepair = false;

    [Header("Build")]
    [Tooltip("Vertices closer together than this distance (meters) are welded into a single deformation particle during mesh build.")]
    public float weldEpsilon = 0.0001f;

    [Tooltip("Hard cap on deformation particles generated per mesh. Meshes that would exceed this are downsampled.")]
    public int maxParticlesPerMesh = 6000;

    [Tooltip("Build deformation topology on bounded background workers while the vehicle uses classic deformation. Mesh snapshots " +
             "and final NativeArray allocation remain on Unity's main thread. Automatically falls back to synchronous building on " +
             "unsupported or single-core platforms.")]
    public bool asyncIslandBuild = true;

    [Tooltip("Maximum ready islands finalized per fixed step while a vehicle spawns. With Async Island Build off, this instead limits " +
             "complete synchronous mesh builds. Lower is smoother but takes more frames before " +
             "soft-body deformation becomes active. This is a request: RCCP Settings > Deformation Budget > Island Build Budget " +
             "caps the scene total. 0 drains all ready work, but async mode never waits for an unfinished worker.")]
    [Range(0, 32)]
    public int islandsPerBuildStep = 2;

    [Tooltip("Wall-clock safety net (unscaled seconds) before a repair forces itself to complete. A healthy spring-back settles long before this — raise it only if heavy vehicles are being cut short.")]
    public float repairSettleTimeout = 6.0f;

    #endregion

    #region Private Variables

    BodyStiffnessPreset checkedStalePresetValue = BodyStiffnessPreset.Standard;

    bool warnedNoDamage = false;

    bool warnedMeshDeformationDisabled = false;

    bool checkedStalePreset = false;

    bool repairMode = false;

    bool inactiveMeshDeformationDisabled = false;

    bool buildRepaired = true;

    RCCP_DeformationTier previousTier = RCCP_DeformationTier.Full;

    RCCP_DeformationIsland[] islands;

    JobHandle[] pendingHandles;

    RCCP_DeformationIsland[] pendingIslands;

    int[] pendingIslandIndices;

    bool built = false;

    /// <summary>
    /// Work queue of <see cref="RCCP_Damage.meshFilters"/> indices whose islands have not
    /// been built yet — null outside of an in-progress incremental build.
    /// </summary>
    System.Collections.Generic.List<int> buildQueue;

    /// <summary>
    /// Islands built so far in the current incremental build, parallel to
    /// <see cref="buildQueue"/> from index 0 up to buildCursor.
    /// </summary>
    System.Collections.Generic.List<RCCP_DeformationIsland> buildResults;

    int buildCursor = 0;

    /// <summary>
    /// 1-based id of the active background topology batch. A reused solver never completes
    /// work from an older batch or an old mesh filter.
    /// </summary>
    int asyncBuildGeneration = 0;

    /// <summary>
    /// One deterministic island stage per live mesh filter. Entries are in mesh order, not
    /// worker completion order, so adaptive time budgets and fallback behavior are repeatable.
    /// </summary>
    System.Collections.Generic.List<AsyncBlueprintWork> asyncBlueprintWork;

    System.Threading.CancellationTokenSource asyncBuildCancellation;

    /// <summary>
    /// True from successful background dispatch until every ready or unfinished stage has been
    /// consumed or canceled. No gameplay mesh is swapped while this is true.
    /// </summary>
    bool activeBuildAsync = false;

    bool warnedAsyncBuildFallback = false;

    /// <summary>Mesh array references captured with the classic pristine/damaged snapshots.</summary>
    RCCP_Damage.OriginalMeshVerts[] buildOriginalMeshDataReference;

    RCCP_Damage.OriginalMeshVerts[] buildDamagedMeshDataReference;

    int buildDamageStamp;

    bool buildDeformed;

    bool buildRepairPending;

    /// <summary>Gameplay context frozen on the main thread when a batch starts.</summary>
    RCCP_DeformationIsland.BuildParams activeBuildParams;

    EnableRoute lastEnableRoute = EnableRoute.FirstBuild;

    float lastImpactEnergy = 0f;

    float resolvedImpactRadius = -1f;

    int solveStepCount = 0;

    float builtWeldEpsilon = float.NaN;

    int builtMaxParticlesPerMesh = -1;

    #endregion

    #region Unity Functions

    public override void Awake() {

        base.Awake();

    }

    public override void Start() {

        base.Start();

    }

    public override void OnEnable() {

        base.OnEnable();

        repairMode = false;

        // Keep solver memory and island identity across a deactivate/reactivate cycle when
        // the mesh rig, fragments and build parameters are unchanged. A failed validation is
        // unexpected, so the safe fallback is an explicit dispose plus the classic builder.
        RCCP_Damage toggleDamage = CarController != null ? CarController.Damage : null;
        // Rebinding keeps the native buffers and island identity. Every failing check records its
        // EnableRoute and leads to a dispose, so the next FixedUpdate runs a full build.
        if (CanRebindIslands(toggleDamage)) {

            ResolveImpactRadius(toggleDamage);

            // The radius is resolved before the rebind, because RebindToLoadedState writes meshes
            // and the log below reports the radius.
            if (RebindToLoadedState()) {
                lastEnableRoute = EnableRoute.Rebound;

                if (RCCP_Settings.Instance != null && RCCP_Settings.Instance.verboseLog)
                    UnityEngine.Debug.Log("RCCP_DeformationSolver on '" + CarController.transform.name + "' rebound " + islands.Length + " island(s) in place on enable, impact radius " + resolvedImpactRadius.ToString("F3") + " m.");
            } else {
                lastEnableRoute = EnableRoute.RebuiltBindingInvalid;
                DisposeIslands();
                built = false;
            }

        } else {
            DisposeIslands();

            built = false;
        }

        // Subscribing on every enable pairs with the unsubscribe in OnDisable, so the handler is
        // never registered twice.
        RCCP_Events.OnRCCPPartDetached += OnPartDetached;

        RCCP_DeformationBudget.Register(this);

        // A fresh register starts at Full, so any islands on the controller start awake.
        previousTier = RCCP_DeformationTier.Full;

    }

    /// <summary>
    /// Whether the islands that are already on the controller can simply be re-pointed at
    /// freshly-read mesh data, instead of being thrown away and rebuilt from scratch — see
    /// <see cref="RCCP_DeformationIsland.RebindToLoadedState"/>. Every check is a real
    /// dependency of the build, not an optimization guard: rebinding is the fast path only.
    /// </summary>
    bool CanRebindIslands(RCCP_Damage damage) {

        if (!IslandsBuilt) { lastEnableRoute = EnableRoute.FirstBuild; return false; }

        if (damage == null) { lastEnableRoute = EnableRoute.RigUnavailable; return false; }

        if (damage.meshFilters == null || damage.meshFilters.Length < 1 ||
            damage.originalMeshData == null || damage.originalMeshData.Length != damage.meshFilters.Length ||
            damage.damagedMeshData == null || damage.damagedMeshData.Length != damage.meshFilters.Length) {

            lastEnableRoute = EnableRoute.RebuiltRigReshaped;
            return false;
        }

        // Island topology depends on a build's weld distance and particle cap, not just on
        // whether a build happened at all — rebinding under different values would leave the
        // solve running with the wrong topology for anything built after this point.
        if (weldEpsilon != builtWeldEpsilon ||
            maxParticlesPerMesh != builtMaxParticlesPerMesh) {

            lastEnableRoute = EnableRoute.RebuiltBuildParamsChanged;
            return false;

        }

        // Frozen islands belong to detached parts and cannot be rebound, so the rig is rebuilt.
        if (FrozenIslandCount > 0) {

            lastEnableRoute = EnableRoute.RebuiltFrozenIslands;
            return false;
        }

        for (int i = 0; i < islands.Length; i++) {

            RCCP_DeformationIsland island = islands[i];

            if (island == null || !island.IsCreated) { lastEnableRoute = EnableRoute.RebuiltBindingInvalid; return false; }

            int meshDataIndex = island.MeshDataIndex;

            // The unsigned cast folds the negative-index and upper-bound checks into one
            // comparison.
            if ((uint)meshDataIndex >= (uint)damage.meshFilters.Length) { lastEnableRoute = EnableRoute.RebuiltBindingInvalid; return false; }

            MeshFilter meshFilter = island.BoundMeshFilter;

            if (meshFilter == null) { lastEnableRoute = EnableRoute.RebuiltBindingInvalid; return false; }

            Mesh mesh = meshFilter.sharedMesh;

            if (mesh == null || mesh.vertexCount != island.VertexCount) { lastEnableRoute = EnableRoute.RebuiltBindingInvalid; return false; }

            Vector3[] originalMeshVerts = damage.originalMeshData[meshDataIndex].meshVerts;
            Vector3[] damagedMeshVerts = damage.damagedMeshData[meshDataIndex].meshVerts;

            if (originalMeshVerts == null || damagedMeshVerts == null ||
                originalMeshVerts.Length != island.VertexCount || damagedMeshVerts.Length != island.VertexCount) {

                lastEnableRoute = EnableRoute.RebuiltBindingInvalid;
                return false;
            }

        }

        return true;
    }

    /// <summary>
    /// Resolves the impact influence radius from the controller's <see cref="RCCP_Damage"/> —
    /// the same fields the rebind and first-build paths both rely on, so neither has to
    /// duplicate this lookup.
    /// </summary>
    void ResolveImpactRadius(RCCP_Damage damage) {

        if (damage == null)
            return;

        resolvedImpactRadius = impactRadius < 0f ? damage.deformationRadius : impactRadius;

    }

    public override void OnDisable() {

        // Deregistering comes first so the budget stops assigning tiers to this solver before
        // teardown.
        RCCP_DeformationBudget.Deregister(this);

        base.OnDisable();

        RCCP_Events.OnRCCPPartDetached -= OnPartDetached;

        // An unfinished build cannot be resumed after re-enable. It is aborted, and built is
        // cleared so the next activation starts over.
        if (buildQueue != null) {

            AbortIncrementalBuild();
            built = false;
        }

        // BakeAndSleepAll pushes the last solved shape onto the meshes, so a disabled vehicle
        // keeps its dents.
        BakeAndSleepAll();
    }

    private void OnPartDetached(RCCP_CarController carController, RCCP_DetachablePart part) {

        // The detach event is global, so a part belonging to another vehicle is ignored.
        if (part == null || carController == null || carController != CarController)
            return;

        if (islands == null || islands.Length < 1)
            return;

        // Inactive children are included, so a mesh hidden on the part still freezes with it.
        MeshFilter[] partMeshFilters = part.GetComponentsInChildren<MeshFilter>(true);

        if (partMeshFilters == null || partMeshFilters.Length < 1)
            return;

        RCCP_Damage damage = CarController != null ? CarController.Damage : null;

        for (int i = 0; i < islands.Length; i++) {

            RCCP_DeformationIsland island = islands[i];

            if (island == null || island.IsFrozen)
                continue;

            MeshFilter islandMeshFilter = island.BoundMeshFilter;

            if (islandMeshFilter == null)
                continue;

            bool owned = false;

            for (int j = 0; j < partMeshFilters.Length; j++) {

                if (partMeshFilters[j] == islandMeshFilter) { owned = true; break; }

            }

            if (!owned)
                continue;

            // Push the island's final shape onto the mesh buffers BEFORE freezing it —
            // otherwise the sleeping/destroyed part's bodywork carries whatever the last
            // solve left behind, not the latest gameplay deformation.
            if (damage != null)
                ApplyIslandToMesh(damage, island);

            island.Freeze();

        }

    }

    void FixedUpdate() {

        // This guards against script assignments that bypass OnValidate. Zero would otherwise
        // cause a modulo by zero in IsNormalRecalcDue.
        if (normalRecalcInterval < 1)
            normalRecalcInterval = 1;

        if (CarController == null)
            return;

        CheckStalePresetValues();

        RCCP_Damage damage = CarController.Damage;

        if (damage == null) {

            if (!warnedNoDamage) {

                warnedNoDamage = true;

                UnityEngine.Debug.LogWarning("RCCP_DeformationSolver on '" + CarController.transform.name + "' needs an RCCP_Damage component — idling.");
            }

            return;

        }

        // Cleared so that a later loss of the damage component warns again.
        warnedNoDamage = false;

        // Keeps retrying each fixed step while the spawn budget defers this vehicle — see
        // TryBuildIslands. A dormant vehicle never builds.
        if (!built && CurrentTier != RCCP_DeformationTier.Dormant)
            TryBuildIslands(damage);

        CheckMeshDeformationGate(damage);

        RCCP_DeformationBudget.TickIfNeeded();

        RCCP_DeformationTier tier = CurrentTier;

        // A tier change is handled before the solve, so a demotion bakes and stops the islands in
        // the same step rather than solving them once more.
        if (tier != previousTier) {

            HandleTierTransition(previousTier, tier);
            previousTier = tier;

        }

        // Tiers are ordered, and values up to Softened count as full simulation. This same
        // boundary is used by HandleTierTransition and OwnsMeshes.
        if (tier <= RCCP_DeformationTier.Softened)
            SolveAwakeIslands(damage);

        // A repair ends once no island is left awake.
        if (repairMode && !HasLiveIslands)
            repairMode = false;

    }

    /// <summary>
    /// Moves a controller between live simulation and a dormant, fully-baked rest form when
    /// its tier crosses the full-simulation boundary. Promotion re-reads the gameplay-owned
    /// mesh state directly rather than replaying a snapshot taken at demotion — that state
    /// may have changed for unrelated reasons in between.
    /// </summary>
    void HandleTierTransition(RCCP_DeformationTier from, RCCP_DeformationTier to) {

        bool wasFullSim = from <= RCCP_DeformationTier.Softened;
        bool isFullSim = to <= RCCP_DeformationTier.Softened;

        if (isFullSim == wasFullSim)
            return;

        if (!isFullSim) {

            BakeAndSleepAll();

        } else {

            // Promotion re-reads the current classic buffers, which may have gained dents from the
            // classic path while the islands were dormant.
            if (IslandsBuilt)
                RebindToLoadedState();

        }

    }

    /// <summary>
    /// The solver writes to the same per-mesh buffers the classic damage pipeline owns, but
    /// impacts only reach it while RCCP_Damage.meshDeformation is on. Flags and warns once
    /// when islands exist while mesh deformation is off.
    /// </summary>
    void CheckMeshDeformationGate(RCCP_Damage damage) {

        if (!IslandsBuilt || damage.meshDeformation) {

            inactiveMeshDeformationDisabled = false;
            warnedMeshDeformationDisabled = false;

            return;
        }

        inactiveMeshDeformationDisabled = true;

        if (warnedMeshDeformationDisabled)
            return;

        warnedMeshDeformationDisabled = true;

        UnityEngine.Debug.LogWarning("RCCP_DeformationSolver on '" + CarController.transform.name + "' built its islands, but RCCP_Damage.meshDeformation is disabled — impacts never reach the solver. Enable 'Mesh Deformation' on RCCP_Damage, or remove this component.");

    }

    void SolveAwakeIslands(RCCP_Damage damage) {

        if (islands == null || islands.Length < 1)
            return;

        float deltaTime = Time.fixedDeltaTime;

        // The negated comparison also rejects NaN, not just zero or negative values.
        if (!(deltaTime > 0f))
            return;

        RCCP_DeformationIsland.SolveParams solveParams = default(RCCP_DeformationIsland.SolveParams);

        solveParams.deltaTime = deltaTime;
        solveParams.substeps = substeps;
        solveParams.iterations = solverIterations;
        solveParams.velocityDamping = velocityDamping;
        solveParams.anchorCompliance = anchorCompliance;
        solveParams.stretchCompliance = stretchCompliance;
        solveParams.bendCompliance = bendCompliance;
        solveParams.plasticYield = plasticYield;
        solveParams.plasticRate = plasticRate;
        solveParams.maximumDamage = damage.maximumDamage;
        solveParams.sleepVelocity = SleepVelocity;
        solveParams.settleTime = settleTime;
        solveParams.maxAwakeTime = maxAwakeTime;
        solveParams.suspendPlasticity = repairMode;
        solveParams.suspendAwakeTimeout = repairMode;
        // During repair, anchors are 10x stiffer (compliance times 0.1), so the body springs back
        // to its rest pose faster. Plasticity is suspended so the repair itself bakes no new
        // dents.
        solveParams.anchorComplianceScale = repairMode ? RepairAnchorComplianceScale : 1f;

        // The scratch arrays only grow. They are reallocated only when the island count exceeds
        // their current length.
        if (pendingHandles == null || pendingHandles.Length < islands.Length ||
            pendingIslands == null || pendingIslands.Length < islands.Length ||
            pendingIslandIndices == null || pendingIslandIndices.Length < islands.Length) {

            pendingHandles = new JobHandle[islands.Length];
            pendingIslands = new RCCP_DeformationIsland[islands.Length];
            pendingIslandIndices = new int[islands.Length];
        }

        // Timed only when at least one island is actually awake — a fully settled vehicle
        // still calls FixedUpdate every fixed step, but has nothing to measure.
        bool anyAwake = false;
        int stepParticles = 0;
        int scheduled = 0;

        for (int i = 0; i < islands.Length; i++) {

            RCCP_DeformationIsland island = islands[i];

            if (island == null || !island.IsAwake)
                continue;

            if (!anyAwake) {

                anyAwake = true;
                // The stopwatch starts at the first awake island, so the time to schedule and
                // complete steps is measured. Vehicles with every island asleep submit no sample
                // at all.
                SolveStopwatch.Restart();
            }

            JobHandle stepHandle;
            // An awake island that declines to schedule is skipped. It adds nothing to the
            // particle count sent to the budget.
            if (!island.ScheduleStep(solveParams, out stepHandle))
                continue;

            stepParticles += island.ParticleCount;

            pendingHandles[scheduled] = island.ScheduleWriteBack(stepHandle);
            pendingIslands[scheduled] = island;
            pendingIslandIndices[scheduled] = i;
            scheduled++;
        }

        if (!anyAwake)
            return;

        // Kick every scheduled step before completing them in order.
        JobHandle.ScheduleBatchedJobs();

        for (int i = 0; i < scheduled; i++) {
            pendingHandles[i].Complete();

            RCCP_DeformationIsland island = pendingIslands[i];
            island.FinishStep(solveParams);

            bool settledAfterStep = !island.IsAwake;
            // A step that put the island to sleep forces an exact normal recalculation, so a
            // resting mesh never keeps stale normals from a skipped interval.
            ApplyIslandToMesh(damage, island, true, settledAfterStep || IsNormalRecalcDue(pendingIslandIndices[i]));

            pendingIslands[i] = null;
        }

        SolveStopwatch.Stop();
        solveStepCount++;

        RCCP_DeformationBudget.SubmitSolveSample(
            (float)SolveStopwatch.Elapsed.TotalMilliseconds,
            stepParticles,
            CurrentTier);
    }

    void ApplyIslandToMesh(RCCP_Damage damage, RCCP_DeformationIsland island) {
        ApplyIslandToMesh(damage, island, false, true);
    }

    /// <summary>
    /// Whether the island at the given index should recalculate its mesh normals on the
    /// current solve step.</summary>
    ///
    /// <param name='islandIndex'>
    /// Used to stagger islands off each other's N-step cadence, so e.g. all islands do not
    /// recalculate on the same step every N-th step.</param>
    internal bool IsNormalRecalcDue(int islandIndex) {

        // The Softened tier skips the periodic recalculation; only settling islands recalculate.
        if (CurrentTier == RCCP_DeformationTier.Softened)
            return false;

        int interval = normalRecalcInterval < 1 ? 1 : normalRecalcInterval;

        if (interval == 1)
            return true;

        // Example with interval 3 at step 7: island 0 gives 7 % 3 = 1, not due; island 2 gives 9 %
        // 3 = 0, due. Neighboring islands land on different steps.
        return (solveStepCount + islandIndex) % interval == 0;
    }

    void ApplyIslandToMesh(RCCP_Damage damage, RCCP_DeformationIsland island, bool writeBackAlreadyPrepared, bool recalculateNormalsNow) {

        int meshDataIndex = island.MeshDataIndex;

        if (damage.damagedMeshData == null ||
            meshDataIndex < 0 || meshDataIndex >= damage.damagedMeshData.Length)
            return;

        Vector3[] meshVerts = damage.damagedMeshData[meshDataIndex].meshVerts;

        // writeBackAlreadyPrepared means a scheduled write-back job already filled the island's
        // buffer, so only a copy is needed. Otherwise, the write-back runs synchronously. A false
        // return leaves the mesh untouched.
        if (!(writeBackAlreadyPrepared ? island.CopyWriteBackTo(meshVerts) : island.WriteBack(meshVerts)))
            return;

        MeshFilter meshFilter = island.BoundMeshFilter;

        if (meshFilter == null)
            return;

        Mesh mesh = meshFilter.sharedMesh;

        if (mesh == null)
            return;

        // The damage component's own damagedMeshData array is what is uploaded, so the classic
        // pipeline and the solver share one vertex buffer per mesh.
        mesh.SetVertices(meshVerts);

        if (damage.recalculateNormals && recalculateNormalsNow)
            damage.RecalculateMeshNormals(mesh, meshDataIndex);

        if (damage.recalculateBounds)
            mesh.RecalculateBounds();

    }

    /// <summary>
    /// Drives the incremental mesh-build state machine — see
    /// <see cref="islandsPerBuildStep"/>. Each fixed step builds up to that many more
    /// islands until the build completes, then publishes them once.
    /// </summary>
    void TryBuildIslands(RCCP_Damage damage) {

        if (buildQueue == null && !BeginIncrementalBuild(damage))
            return;
        AdvanceIncrementalBuild(damage);
    }

    /// <summary>
    /// Survey the rig and freeze one worker parameter object. Returns false when required
    /// gameplay references are absent and the build should retry on a later fixed step.
    /// </summary>
    bool BeginIncrementalBuild(RCCP_Damage damage) {
        // A false return leaves buildQueue null. TryBuildIslands then calls this again on the next
        // fixed step until the rig is ready.
        if (damage.meshFilters == null || damage.meshFilters.Length < 1)
            return false;

        if (damage.originalMeshData == null ||
            damage.originalMeshData.Length != damage.meshFilters.Length)
            return false;

        if (damage.damagedMeshData == null ||
            damage.damagedMeshData.Length != damage.meshFilters.Length)
            return false;

        RCCP_WheelCollider[] wheelColliders = CarController != null ? CarController.AllWheelColliders : null;

        System.Collections.Generic.List<int> queue =
            new System.Collections.Generic.List<int>(damage.meshFilters.Length);

        for (int m = 0; m < damage.meshFilters.Length; m++) {

            MeshFilter meshFilter = damage.meshFilters[m];

            if (meshFilter == null)
                continue;

            Mesh mesh = meshFilter.sharedMesh;

            // Unreadable, empty and wheel meshes are skipped silently, while a bad snapshot aborts
            // the whole survey. Snapshots may still be filling in, so that case is retried.
            if (mesh == null || !mesh.isReadable || mesh.vertexCount < 1 || IsWheelMesh(meshFilter, wheelColliders))
                continue;

            // Both snapshots must exist and match the mesh's vertex count.
            Vector3[] meshVerts = damage.originalMeshData[m].meshVerts;
            Vector3[] damagedMeshVerts = damage.damagedMeshData[m].meshVerts;

            if (meshVerts == null || damagedMeshVerts == null)
                return false;

            if (meshVerts.Length != mesh.vertexCount || damagedMeshVerts.Length != mesh.vertexCount)
                return false;

            queue.Add(m);
        }

        // Old islands are disposed only after the survey passes, so a rig that is not ready keeps
        // its current islands.
        DisposeIslands();

        // Build parameters are frozen once per batch. Inspector edits during a build do not mix
        // topologies, and the published build records these values, not the live fields.
        activeBuildParams = default(RCCP_DeformationIsland.BuildParams);
        activeBuildParams.weldEpsilon = weldEpsilon;
        activeBuildParams.maxParticlesPerMesh = maxParticlesPerMesh;

        buildQueue = queue;
        buildResults = new System.Collections.Generic.List<RCCP_DeformationIsland>(queue.Count);
        buildCursor = 0;
        CaptureBuildSeedState(damage);

        if (asyncIslandBuild && AsyncIslandBuildSupported)
            BeginAsyncBlueprintBuild(damage);

        return true;
    }


    /// <summary>
    /// Publishes a finished build, or advances the async or synchronous build path by one
    /// fixed step.
    /// </summary>
    void AdvanceIncrementalBuild(RCCP_Damage damage) {

        bool verbose = RCCP_Settings.Instance != null && RCCP_Settings.Instance.verboseLog;

        if (buildCursor >= buildQueue.Count) {

            PublishIncrementalBuild(damage, verbose);
            return;
        }

        if (activeBuildAsync) {

            AdvanceAsyncBlueprintBuild(damage, verbose);
            return;
        }

        AdvanceSynchronousBuild(damage, verbose);
    }

    /// <summary>
    /// Dispatch one read-only topology task per mesh. Every Unity API result needed by that
    /// task has already been copied on the main thread by <c>RCCP_DeformationIsland.Prefetch</c>.
    /// </summary>
    void BeginAsyncBlueprintBuild(RCCP_Damage damage) {

        // Incrementing before dispatch gives every batch a new id. Results tagged with an older id
        // fail the generation check in AdvanceAsyncBlueprintBuild.
        int generation = ++asyncBuildGeneration;
        System.Threading.CancellationTokenSource cancellation = new System.Threading.CancellationTokenSource();
        asyncBuildCancellation = cancellation;
        asyncBlueprintWork = new System.Collections.Generic.List<AsyncBlueprintWork>(buildQueue.Count);
        activeBuildAsync = true;

        try {

            System.Threading.CancellationToken token = cancellation.Token;

            for (int i = 0; i < buildQueue.Count; i++) {

                int meshDataIndex = buildQueue[i];
                MeshFilter meshFilter = damage.meshFilters[meshDataIndex];
                Mesh sourceMesh = meshFilter != null ? meshFilter.sharedMesh : null;
                RCCP_DeformationIsland.MeshBuildInput input = RCCP_DeformationIsland.Prefetch(
                    meshFilter,
                    damage.originalMeshData[meshDataIndex].meshVerts,
                    damage.damagedMeshData[meshDataIndex].meshVerts,
                    activeBuildParams);

                // An input that Prefetch marks invalid still gets a completed placeholder task
                // with a null blueprint. This keeps asyncBlueprintWork index-aligned with
                // buildQueue so buildCursor addresses both lists.
                System.Threading.Tasks.Task<AsyncBlueprintResult> task = input.valid
                    ? DispatchBlueprintBuild(input, generation, token)
                    : System.Threading.Tasks.Task.FromResult(new AsyncBlueprintResult {
                        generation = generation,
                        blueprint = null,
                        exception = null,
                        canceled = false
                    });

                asyncBlueprintWork.Add(new AsyncBlueprintWork {
                    meshDataIndex = meshDataIndex,
                    meshFilter = meshFilter,
                    sourceMesh = sourceMesh,
                    generation = generation,
                    task = task
                });
            }

        } catch (Exception exception) {

            // A failure partway through leaves a partial work list. The fallback cancels it and
            // restarts the whole queue synchronously from cursor 0.
            FallBackToSynchronousBuild("dispatch or main-thread mesh prefetch failed", exception);
        }
    }

    static System.Threading.Tasks.Task<AsyncBlueprintResult> DispatchBlueprintBuild(
        RCCP_DeformationIsland.MeshBuildInput input,
        int generation,
        System.Threading.CancellationToken token) {

        // The worker waits on the shared gate before building, so it never blocks a pool thread
        // past the limit. The finally block releases the gate only when this task actually entered
        // it. A cancellation during the wait therefore never releases a slot it never took.
        return System.Threading.Tasks.Task.Run(async () => {
            bool enteredGate = false;
            try {
                await AsyncWorkerGate.WaitAsync(token).ConfigureAwait(false);
                enteredGate = true;
                // The token is checked again after the gate is acquired, because a batch can be
                // canceled while this task is queued behind other workers.
                if (token.IsCancellationRequested)
                    return new AsyncBlueprintResult { generation = generation, canceled = true };

                RCCP_DeformationIsland.IslandBlueprint blueprint =
                    RCCP_DeformationIsland.BuildBlueprint(input);
                return new AsyncBlueprintResult {
                    generation = generation,
                    blueprint = blueprint,
                    canceled = token.IsCancellationRequested
                };

            } catch (OperationCanceledException) {

                return new AsyncBlueprintResult { generation = generation, canceled = true };

            } catch (Exception exception) {

                // Faults are returned as data rather than thrown. The main thread then sees them
                // through result.exception and falls back without an unobserved task exception.
                return new AsyncBlueprintResult { generation = generation, exception = exception };

            } finally {
                if (enteredGate)
                    AsyncWorkerGate.Release();
            }
        });
    }

    void AdvanceAsyncBlueprintBuild(RCCP_Damage damage, bool verbose) {

        int remainingQueued = buildQueue.Count - buildCursor;
        int desiredCount = islandsPerBuildStep > 0 ? Mathf.Min(islandsPerBuildStep, remainingQueued) : remainingQueued;
        int availableCount = 0;

        // Only a contiguous run of finished tasks from the cursor counts. Consumption stays in
        // mesh order, and one slow worker stalls the rest rather than being skipped.
        for (int i = 0; i < desiredCount; i++) {

            AsyncBlueprintWork work = asyncBlueprintWork[buildCursor + i];

            if (work == null || work.task == null) {

                FallBackToSynchronousBuild("an async work item was missing", null);
                return;
            }

            if (!work.task.IsCompleted)
                break;

            availableCount++;
        }

        if (availableCount < 1)
            return;

        // The budget may grant fewer slots than requested. Zero means this vehicle simply retries
        // on the next fixed step.
        int allowedCount = RCCP_DeformationBudget.TryClaimBuildSlots(availableCount);

        if (allowedCount < 1)
            return;

        for (int step = 0; step < allowedCount; step++) {

            int meshDataIndex = buildQueue[buildCursor];
            AsyncBlueprintWork work = asyncBlueprintWork[buildCursor];

            // Any change to the rig while workers ran invalidates the whole batch. This covers a
            // replaced filter, a swapped shared mesh, a resized data array or a newer generation.
            // The batch is aborted instead of finalized against the wrong mesh, and the next fixed
            // step begins a fresh build.
            bool staleFilter =
                !ValidateBuildQueueEntry(damage, meshDataIndex) ||
                work.meshDataIndex != meshDataIndex ||
                work.generation != asyncBuildGeneration ||
                work.meshFilter == null ||
                work.sourceMesh == null ||
                damage.meshFilters[meshDataIndex] != work.meshFilter ||
                work.meshFilter.sharedMesh != work.sourceMesh;

            if (staleFilter) {

                AbortIncrementalBuild();
                return;
            }

            AsyncBlueprintResult result;
            try {
                // The task is already known to be completed here, so GetResult does not block the
                // main thread.
                result = work.task.GetAwaiter().GetResult();
            } catch (Exception exception) {

                FallBackToSynchronousBuild("a blueprint task faulted", exception);
                return;
            }

            if (result == null || result.generation != asyncBuildGeneration || result.canceled) {

                FallBackToSynchronousBuild("a blueprint task was canceled or became stale", null);
                return;
            }

            if (result.exception != null) {

                FallBackToSynchronousBuild("background topology construction failed", result.exception);
                return;
            }

            // FinalizeBuild runs on the main thread because it performs the NativeArray
            // allocation. buildCursor advances before recording, even when FinalizeBuild returns
            // null, so a failed mesh is skipped rather than retried forever.
            RCCP_DeformationIsland island = RCCP_DeformationIsland.FinalizeBuild(work.meshFilter, result.blueprint);
            buildCursor++;
            RecordBuiltIsland(meshDataIndex, work.meshFilter, island, verbose);
        }

        if (buildCursor >= buildQueue.Count)
            PublishIncrementalBuild(damage, verbose);
    }

    /// <summary>
    /// Legacy/small-rig path that still performs every step on the main thread, but uses the
    /// shared main-thread budget so several vehicles do not each consume a private frame.
    /// </summary>
    void AdvanceSynchronousBuild(RCCP_Damage damage, bool verbose) {
        RCCP_DeformationIsland.BuildParams buildParams = activeBuildParams;

        int remaining = buildQueue.Count - buildCursor;
        int desiredCount = islandsPerBuildStep > 0 ? Mathf.Min(islandsPerBuildStep, remaining) : remaining;
        // Even the synchronous path draws from the shared per-step budget. With
        // islandsPerBuildStep = 0, the request is the whole remaining queue, but the budget can
        // still cut it down.
        int buildAllowance = RCCP_DeformationBudget.TryClaimBuildSlots(desiredCount);

        if (buildAllowance < 1)
            return;

        for (int step = 0; step < buildAllowance; step++) {

            int meshDataIndex = buildQueue[buildCursor];

            if (!ValidateBuildQueueEntry(damage, meshDataIndex)) {

                AbortIncrementalBuild();
                return;
            }

            MeshFilter meshFilter = damage.meshFilters[meshDataIndex];
            Vector3[] meshVerts = damage.originalMeshData[meshDataIndex].meshVerts;
            Vector3[] damagedMeshVerts = damage.damagedMeshData[meshDataIndex].meshVerts;

            RCCP_DeformationIsland island = RCCP_DeformationIsland.Build(
                meshFilter,
                meshVerts,
                damagedMeshVerts,
                buildParams
            );

            // The cursor advances even when Build returns null. RecordBuiltIsland ignores null, so
            // buildResults can end up shorter than buildQueue.
            buildCursor++;
            RecordBuiltIsland(meshDataIndex, meshFilter, island, verbose);
        }

        if (buildCursor >= buildQueue.Count)
            PublishIncrementalBuild(damage, verbose);
    }

    bool ValidateBuildQueueEntry(RCCP_Damage damage, int index) {
        return damage != null &&
               damage.meshFilters != null &&
               index >= 0 && index < damage.meshFilters.Length &&
               damage.originalMeshData != null &&
               damage.originalMeshData.Length == damage.meshFilters.Length &&
               damage.damagedMeshData != null &&
               damage.damagedMeshData.Length == damage.meshFilters.Length;
    }

    void RecordBuiltIsland(int index, MeshFilter meshFilter, RCCP_DeformationIsland island, bool verbose) {
        if (island == null)
            return;

        island.MeshDataIndex = index;
        buildResults.Add(island);

        if (verbose)
            UnityEngine.Debug.Log("RCCP_DeformationSolver built island '" + meshFilter.transform.name +
                      "': " + island.VertexCount + " verts -> " + island.ParticleCount +
                      " particles, " + island.ConstraintCount + " constraints in " +
                      island.BatchCount + " batches.");
    }

    void PublishIncrementalBuild(RCCP_Damage damage, bool verbose) {
        if (buildQueue == null || buildCursor < buildQueue.Count)
            return;

        // Publishing is the only point where islands become visible to gameplay. The seed state is
        // revalidated first so a batch built from stale snapshots never takes over the meshes.
        if (!RefreshBuildSeedStateBeforePublish(damage)) {

            AbortIncrementalBuild();
            return;

        }

        ReleaseCompletedAsyncWork();

        islands = buildResults.ToArray();
        built = true;
        buildQueue = null;
        buildResults = null;
        buildCursor = 0;
        ClearBuildSeedState();

        pendingHandles = new JobHandle[islands.Length];
        pendingIslands = new RCCP_DeformationIsland[islands.Length];
        pendingIslandIndices = new int[islands.Length];

        ResolveImpactRadius(damage);

        builtWeldEpsilon = activeBuildParams.weldEpsilon;
        builtMaxParticlesPerMesh = activeBuildParams.maxParticlesPerMesh;

        if (verbose)
            UnityEngine.Debug.Log("RCCP_DeformationSolver on '" + CarController.transform.name + "' built " + islands.Length + " island(s), impact radius " + resolvedImpactRadius.ToString("F3") + " m.");
    }

    /// <summary>
    /// Capture the pristine/current mesh arrays and guards that identify the source state for
    /// this batch.
    /// </summary>
    void CaptureBuildSeedState(RCCP_Damage damage) {

        buildOriginalMeshDataReference = damage.originalMeshData;
        buildDamagedMeshDataReference = damage.damagedMeshData;
        buildDamageStamp = damage.DamageStamp;
        buildRepaired = damage.repaired;
        buildDeformed = damage.deformed;
        buildRepairPending = damage.RepairPending;
    }

    void ClearBuildSeedState() {

        buildOriginalMeshDataReference = null;
        buildDamagedMeshDataReference = null;
        buildDamageStamp = 0;
        buildRepaired = true;
        buildDeformed = false;
        buildRepairPending = false;
    }

    /// <summary>
    /// Revalidate against live Unity/gameplay state on the main thread before a completed
    /// batch exposes its islands. If the source state changed while the build ran, rebind
    /// each already-finished island to the current mesh data instead of discarding the
    /// useful topology.
    /// </summary>
    bool RefreshBuildSeedStateBeforePublish(RCCP_Damage damage) {

        if (damage == null)
            return false;

        // Array identity and the damage flags together serve as a cheap change fingerprint. A
        // reference change alone means the damage component reallocated its buffers since capture.
        bool changed =
            damage.originalMeshData != buildOriginalMeshDataReference ||
            damage.damagedMeshData != buildDamagedMeshDataReference ||
            damage.DamageStamp != buildDamageStamp ||
            damage.repaired != buildRepaired ||
            damage.deformed != buildDeformed ||
            damage.RepairPending != buildRepairPending;

        if (!changed)
            return true;

        for (int i = 0; i < buildResults.Count; i++) {

            RCCP_DeformationIsland island = buildResults[i];

            if (island == null)
                continue;

            int meshDataIndex = island.MeshDataIndex;

            // If one island cannot be rebound, the caller aborts and disposes every result. A
            // partial publish would mix islands seeded from two different states.
            if (!ValidateBuildQueueEntry(damage, meshDataIndex) ||
                !island.RebindToLoadedState(
                    damage.originalMeshData[meshDataIndex].meshVerts,
                    damage.damagedMeshData[meshDataIndex].meshVerts)) {

                return false;
            }
        }

        return true;
    }

    void FallBackToSynchronousBuild(string reason, Exception exception) {

        CancelAsyncWork();

        if (buildResults != null) {

            for (int i = 0; i < buildResults.Count; i++) {

                if (buildResults[i] != null)
                    buildResults[i].Dispose();
            }
        }

        // All finished islands are disposed and the cursor resets to 0. The synchronous path then
        // rebuilds every queued mesh, including ones the async path had already finished.
        buildResults = new System.Collections.Generic.List<RCCP_DeformationIsland>(buildQueue != null ? buildQueue.Count : 0);
        buildCursor = 0;

        if (!warnedAsyncBuildFallback) {

            warnedAsyncBuildFallback = true;
            string detail = exception != null ? " (" + exception.GetType().Name + ": " + exception.Message + ")" : string.Empty;
            UnityEngine.Debug.LogWarning("RCCP_DeformationSolver on '" + transform.name +
                             "' could not continue its async island build because " + reason + detail +
                             ". This spawn will use the synchronous incremental fallback.", this);
        }
    }

    void CancelAsyncWork() {

        // Incrementing the generation here makes any result still in flight stale, even if its
        // task finishes after cancellation.
        asyncBuildGeneration++;

        if (asyncBuildCancellation != null) {

            asyncBuildCancellation.Cancel();
            // Disposing immediately after Cancel is acceptable because workers only read the token
            // value they were handed. Tasks still queued see the cancellation through WaitAsync or
            // IsCancellationRequested.
            asyncBuildCancellation.Dispose();
        }

        asyncBuildCancellation = null;
        asyncBlueprintWork = null;
        activeBuildAsync = false;
    }

    /// <summary>
    /// Releases token/work-item references after every task has been consumed. The source
    /// mesh filters remain owned by the gameplay rig; recorded islands own only native data.
    /// </summary>
    void ReleaseCompletedAsyncWork() {

        // Reached only after every task has been consumed, so there is nothing left to cancel,
        // only to dispose.
        if (asyncBuildCancellation != null)
            asyncBuildCancellation.Dispose();

        asyncBuildCancellation = null;
        asyncBlueprintWork = null;
        activeBuildAsync = false;
    }

    bool IsWheelMesh(MeshFilter meshFilter, RCCP_WheelCollider[] wheelColliders) {

        if (wheelColliders == null)
            return false;

        for (int i = 0; i < wheelColliders.Length; i++) {

            RCCP_WheelCollider wheelCollider = wheelColliders[i];

            if (wheelCollider == null || wheelCollider.wheelModel == null)
                continue;

            if (meshFilter.transform == wheelCollider.wheelModel ||
                meshFilter.transform.IsChildOf(wheelCollider.wheelModel)) {

                return true;
            }
        }

        return false;
    }

    void AbortIncrementalBuild() {

        CancelAsyncWork();

        if (buildResults != null) {

            for (int i = 0; i < buildResults.Count; i++) {

                if (buildResults[i] != null)
                    buildResults[i].Dispose();
            }
        }

        buildQueue = null;
        buildResults = null;
        buildCursor = 0;
        ClearBuildSeedState();
    }

    void DisposeIslands() {

        // Any in-flight build is torn down first, so its partial results are disposed with the
        // live islands and never leak.
        AbortIncrementalBuild();

        if (islands == null)
            return;

        for (int i = 0; i < islands.Length; i++) {

            if (islands[i] != null)
                islands[i].Dispose();
        }

        islands = null;
        pendingHandles = null;
        pendingIslands = null;
        pendingIslandIndices = null;
    }

    void OnDestroy() {

        DisposeIslands();
    }

    #endregion

    #region Public Functions

    /// <summary>
    /// Injects crash energy into the nearby particles — the dent then comes from the
    /// constraint solve, not from a directly displaced mesh.
    /// </summary>
    public void InjectImpact(Vector3 worldPoint, Vector3 worldNormal, float impulse) {

        if (!(impulse > 0f))
            return;

        // The raw impulse is recorded before the island checks, so LastImpactEnergy updates even
        // when no island exists.
        lastImpactEnergy = impulse;

        if (islands == null || islands.Length < 1)
            return;

        if (!(resolvedImpactRadius > 0f))
            return;

        // A negative scale is clamped to zero, and the check below then drops the impact.
        float injectedImpulse = impulse * Mathf.Max(impactEnergyScale, 0f);

        if (!(injectedImpulse > 0f))
            return;

        // The impulse is converted over a single substep's time. For example, 0.02 s fixed step
        // with 2 substeps gives 0.01 s.
        float deltaTime = Time.fixedDeltaTime / Mathf.Max(1, substeps);

        if (!(deltaTime > 0f))
            return;

        // Only islands whose mesh is active in the hierarchy receive the impact.
        for (int i = 0; i < islands.Length; i++) {

            if (islands[i] == null)
                continue;

            MeshFilter meshFilter = islands[i].BoundMeshFilter;

            if (meshFilter == null || !meshFilter.gameObject.activeInHierarchy)
                continue;

            islands[i].InjectImpact(worldPoint, worldNormal, resolvedImpactRadius, injectedImpulse, deltaTime);
        }

    }

    /// <summary>
    /// Call at the start of a live repair. Unfreezes every island and starts its repair, so the
    /// shape can elastically settle back over the repair animation instead of waiting for
    /// whatever impact left it awake.
    /// </summary>
    public void BeginRepair() {

        if (islands == null || islands.Length < 1)
            return;

        for (int i = 0; i < islands.Length; i++) {

            if (islands[i] != null) {

                // Repair is an explicit request to wake and simulate this island.
                islands[i].Unfreeze();
                islands[i].BeginRepair();
            }
        }

        repairMode = true;
    }

    /// <summary>
    /// Returns each prepared island to its live-repair snapshot and writes that exact shape
    /// back to the mesh, in the same frame.
    /// </summary>
    public bool RestoreRepairSnapshot() {

        // Restoring ends the live repair whatever the outcome, including when no island exists.
        repairMode = false;

        if (islands == null || islands.Length < 1)
            return false;

        RCCP_Damage damage = CarController != null ? CarController.Damage : null;
        bool restoredAny = false;

        for (int i = 0; i < islands.Length; i++) {

            RCCP_DeformationIsland island = islands[i];

            if (island == null || !island.RestoreRepairSnapshot())
                continue;

            restoredAny = true;

            if (damage != null)
                ApplyIslandToMesh(damage, island);
        }

        return restoredAny;
    }

    /// <summary>
    /// Zero-duration repair: pin every island to its stored pristine pose, write that pose to
    /// the mesh, and put the particles to sleep.
    /// </summary>
    public bool SnapToAuthored() {

        repairMode = false;

        if (islands == null || islands.Length < 1)
            return false;

        RCCP_Damage damage = CarController != null ? CarController.Damage : null;
        bool snappedAny = false;

        for (int i = 0; i < islands.Length; i++) {

            RCCP_DeformationIsland island = islands[i];

            if (island == null)
                continue;

            // A repair leaves no frozen island alive as runtime: the vehicle is whole again.
            island.Unfreeze();

            if (island.SnapToAuthored()) {

                snappedAny = true;

                if (damage != null)
                    ApplyIslandToMesh(damage, island);

            }

        }

        return snappedAny;

    }

    /// <summary>
    /// Re-aims each island at the mesh buffers currently referenced by
    /// RCCP_Damage.originalMeshData and RCCP_Damage.damagedMeshData, and writes each
    /// successfully rebound island to its mesh. Islands whose mesh slot is out of range are
    /// skipped. This is the non-destructive counterpart to <see cref="SnapToAuthored"/>.
    /// </summary>
    public bool RebindToLoadedState() {

        repairMode = false;

        if (!IslandsBuilt)
            return false;

        RCCP_Damage damage = CarController != null ? CarController.Damage : null;

        if (damage == null || damage.originalMeshData == null || damage.damagedMeshData == null)
            return false;

        bool attachedAny = false;

        for (int i = 0; i < islands.Length; i++) {

            RCCP_DeformationIsland island = islands[i];

            if (island == null)
                continue;

            int meshDataIndex = island.MeshDataIndex;

            if (meshDataIndex < 0 ||
                meshDataIndex >= damage.originalMeshData.Length ||
                meshDataIndex >= damage.damagedMeshData.Length) {

                continue;
            }

            if (island.RebindToLoadedState(
                    damage.originalMeshData[meshDataIndex].meshVerts,
                    damage.damagedMeshData[meshDataIndex].meshVerts)) {

                attachedAny = true;

                // The rebind itself writes no geometry; this caller performs the write.
                ApplyIslandToMesh(damage, island);

            }

        }

        return attachedAny;

    }

    /// <summary>Instantly bakes every island to its deformed shape, writes it to the meshes, and sleeps.</summary>
    public void BakeAndSleepAll() {

        repairMode = false;

        if (islands == null || islands.Length < 1)
            return;

        RCCP_Damage damage = CarController != null ? CarController.Damage : null;

        for (int i = 0; i < islands.Length; i++) {

            RCCP_DeformationIsland island = islands[i];

            if (island != null) {

                // Write the final shape BEFORE the particles forget it — otherwise the
                // mesh keeps whatever it last settled at and the debris is frozen wrong.
                if (island.IsAwake && damage != null)
                    ApplyIslandToMesh(damage, island);

                island.ForceSleep();
                // After a bake, the repair snapshot no longer matches the mesh, so it is
                // discarded.
                island.InvalidateRepairSnapshot();
            }
        }
    }

    /// <summary>
    /// Bakes and sleeps every island, then disposes them to release their native memory.
    /// A later fixed step rebuilds them.
    /// </summary>
    internal void ReleaseIslandsForMemoryBudget() {

        if (!IslandsBuilt)
            return;

        BakeAndSleepAll();
        // built is cleared so FixedUpdate rebuilds once the budget tier allows it.
        DisposeIslands();
        built = false;
    }

    #endregion

    #region Properties

    /// <summary>
    /// True when every unfrozen island is within the damage tolerance of its authored pose.
    /// Frozen islands are vacuously settled: their bodywork is gone and they are only waiting
    /// out their own lifetime.
    /// </summary>
    public bool IsFullySettled {

        get {

            if (islands == null || islands.Length < 1)
                return true;

            RCCP_Damage damage = CarController != null ? CarController.Damage : null;
            // 0.002 m is the tolerance used when no damage component is attached.
            float tolerance = damage != null ? damage.minimumVertDistanceForDamagedMesh : 0.002f;

            for (int i = 0; i < islands.Length; i++) {

                RCCP_DeformationIsland island = islands[i];

                if (island == null || island.IsFrozen)
                    continue;

                if (!island.IsWithinAuthored(tolerance))
                    return false;

            }

            return true;

        }

    }

    /// <summary>
    /// True when any island carries a runtime repair snapshot — repair-readiness, distinct
    /// from <see cref="RCCP_Damage.repaired"/>.
    /// </summary>
    public bool HasRepairSnapshot {

        get {

            if (islands == null)
                return false;

            for (int i = 0; i < islands.Length; i++) {
                if (islands[i] != null && islands[i].HasRepairSnapshot)
                    return true;
            }

            return false;

        }

    }

    public bool IslandsBuilt {

        // A completed build with zero islands still reports false, so rebinding and mesh ownership
        // treat it as unbuilt.
        get { return built && islands != null && islands.Length != 0; }

    }

    /// <summary>True on multi-core platforms.</summary>
    public static bool AsyncIslandBuildSupported {
        get {
            return SystemInfo.processorCount > 1;
        }
    }

    /// <summary>Bounded global topology-worker pool size; non-zero on any build using this helper.</summary>
    public static int AsyncIslandWorkerCapacity {
        get {
            return AsyncWorkerLimit;
        }
    }

    /// <summary>True while a deferred build still has unbuilt mesh-filter islands queued.</summary>
    public bool BuildInProgress {

        get { return buildQueue != null; }

    }

    /// <summary>
    /// True while a build batch is still running on background workers. False for CPU counts
    /// of 1 and any batch that already fell back.
    /// </summary>
    public bool AsyncBuildActive {

        get { return buildQueue != null && activeBuildAsync; }

    }

    public int BuildCompletedCount {

        get {

            if (buildQueue == null)
                return 0;

            return buildCursor;
        }

    }

    public int BuildTotalCount {

        get {

            if (buildQueue == null)
                return 0;

            return buildQueue.Count;
        }

    }

    /// <summary>True while a live repair is driving the spring-back (plasticity suspended, awake timeout off).</summary>
    public bool IsRepairing { get { return repairMode; } }

    /// <summary>
    /// True when this vehicle has islands built but RCCP_Damage.meshDeformation is disabled,
    /// so nothing can feed their solve.
    /// </summary>
    public bool InactiveMeshDeformationDisabled { get { return inactiveMeshDeformationDisabled; } }

    /// <summary>Fixed-step solve passes this component has scheduled since activation. Test/profiling telemetry only.</summary>
    public int SolveStepCount { get { return solveStepCount; } }

    /// <summary>True while at least one island is still unfrozen and awake (settling off an impact or repair).</summary>
    public bool HasLiveIslands {

        get {

            if (islands == null)
                return false;

            for (int i = 0; i < islands.Length; i++) {

                if (islands[i] != null && !islands[i].IsFrozen && islands[i].IsAwake)
                    return true;
            }

            return false;
        }

    }

    /// <summary>Which <see cref="EnableRoute"/> the most recent activation produced. Test/profiling telemetry only.</summary>
    public EnableRoute LastEnableRoute { get { return lastEnableRoute; } }

    /// <summary>Number of islands left behind as resting debris by frozen detached parts.</summary>
    public int FrozenIslandCount {

        get {

            if (islands == null)
                return 0;

            int n = 0;

            for (int i = 0; i < islands.Length; i++) {

                if (islands[i] != null && islands[i].IsFrozen)
                    n++;
            }

            return n;
        }

    }

    public int IslandCount {

        get {

            if (islands == null) return 0;
            return islands.Length;
        }

    }

    public int AwakeIslandCount {

        get {

            if (islands == null)
                return 0;

            int n = 0;

            for (int i = 0; i < islands.Length; i++) {

                if (islands[i] != null && !islands[i].IsFrozen && islands[i].IsAwake)
                    n++;
            }

            return n;

        }

    }

    public int AwakeParticleCount {

        get {

            if (islands == null)
                return 0;

            int n = 0;

            for (int i = 0; i < islands.Length; i++) {

                if (islands[i] != null && !islands[i].IsFrozen && islands[i].IsAwake)
                    n += islands[i].ParticleCount;
            }

            return n;

        }

    }

    public RCCP_DeformationTier CurrentTier {

        get {

            // Budget disabled entirely — always full sim.
            if (!RCCP_DeformationBudget.IsEnabled)
                return RCCP_DeformationTier.Full;

            return RCCP_DeformationBudget.GetTier(this);

        }

    }

    /// <summary>
    /// Whether this controller, not the classic vertex-displacement path, owns the deformed
    /// mesh state right now: islands are built and the tier runs the full simulation.
    /// </summary>
    public bool OwnsMeshes {

        get {

            if (!IslandsBuilt)
                return false;

            return CurrentTier <= RCCP_DeformationTier.Softened;

        }

    }

    public string TierReason { get { return RCCP_DeformationBudget.GetTierReason(this); } }

    /// <summary>
    /// Per-island debug readout — particle/constraint counts, whether the island is currently
    /// awake, and its maximum velocity. Returns zeros for an out-of-range or missing island.
    /// </summary>
    public System.ValueTuple<int, int, bool, float> GetIslandStats(int index) {

        if (islands == null || index < 0 || index >= islands.Length || islands[index] == null)
            return new System.ValueTuple<int, int, bool, float>(0, 0, false, 0f);

        RCCP_DeformationIsland island = islands[index];

        return new System.ValueTuple<int, int, bool, float>(
            island.ParticleCount,
            island.ConstraintCount,
            island.IsAwake,
            island.MaxVelocity);

    }

    public RCCP_DeformationIsland GetIsland(int index) {

        if (islands == null || index < 0 || index >= islands.Length)
            return null;

        return islands[index];

    }

    /// <summary>The resolved impact influence radius — <c>impactRadius</c> if set, else (after a successful build) the auto-resolved <c>RCCP_Damage.deformationRadius</c>. -1 before then.</summary>
    public float ResolvedImpactRadius { get { return resolvedImpactRadius; } }

    /// <summary>True once every retained island has released native collections.</summary>
    public bool AllBuffersDisposed {
        get {
            if (islands == null)
                return true;

            for (int i = 0; i < islands.Length; i++) {
                if (islands[i] != null && !islands[i].IsDisposed)
                    return false;
            }

            return true;
        }
    }

    /// <summary>
    /// Estimated memory of every island, summed per island through
    /// <see cref="RCCP_DeformationIsland.EstimatedBytes"/>. Covers both the built
    /// <see cref="islands"/> array and any in-progress build's already-finished islands
    /// (<see cref="buildResults"/>).
    /// </summary>
    public long EstimatedIslandBytes {

        get {

            long bytes = 0;

            if (islands != null) {
                for (int i = 0; i < islands.Length; i++) {
                    if (islands[i] != null)
                        bytes += islands[i].EstimatedBytes;
                }
            }

            if (buildResults != null) {
                for (int i = 0; i < buildResults.Count; i++) {
                    if (buildResults[i] != null)
                        bytes += buildResults[i].EstimatedBytes;
                }
            }

            return bytes;
        }

    }

    public float LastImpactEnergy { get { return lastImpactEnergy; } }

    #endregion

    #region OnValidate

    static bool TryGetPresetValues(BodyStiffnessPreset preset, out float anchor, out float stretch, out float bend, out float yield, out float rate) {

        switch (preset) {

            case BodyStiffnessPreset.Soft:
                anchor = 0.004f; stretch = 0.000002f; bend = 0.0002f; yield = 0.0012f; rate = 0.95f;
                return true;

            case BodyStiffnessPreset.Standard:
                anchor = 0.002f; stretch = 0.000001f; bend = 0.0001f; yield = 0.002f; rate = 0.9f;
                return true;

            case BodyStiffnessPreset.Stiff:
                // The Stiff anchor compliance reuses SleepVelocity, which equals 0.001. Changing
                // SleepVelocity also changes this preset.
                anchor = SleepVelocity; stretch = 0.0000005f; bend = 0.00005f; yield = 0.004f; rate = 0.8f;
                return true;

            default:
                anchor = 0f; stretch = 0f; bend = 0f; yield = 0f; rate = 0f;
                return false;

        }

    }

    public void ApplyStiffnessPreset(BodyStiffnessPreset preset) {

        stiffnessPreset = preset;

        float anchor, stretch, bend, yield, rate;

        if (!TryGetPresetValues(preset, out anchor, out stretch, out bend, out yield, out rate))
            return;

        anchorCompliance = anchor;
        stretchCompliance = stretch;
        bendCompliance = bend;
        plasticYield = yield;
        plasticRate = rate;
        lastAppliedPreset = preset;

    }

    static bool ApproximatelyMatches(float a, float b) {

        // Relative (not absolute) tolerance — real compliance/yield values span orders of
        // magnitude (stretch ~1e-6 vs a 0.004 m yield), so a single absolute epsilon was
        // either pointlessly tight for some or far too loose for others.
        float scale = Mathf.Max(Mathf.Abs(a), Mathf.Abs(b));
        // Example: 0.000001 against 0.0000010001 differ by 1e-10, within 1e-4 times 1e-6, so they
        // match. A floor of 1e-12 keeps two zeros matching.
        return Mathf.Abs(a - b) <= 0.0001f * Mathf.Max(scale, 1e-12f);
    }

    /// <summary>
    /// One-time check (first FixedUpdate per stiffnessPreset value, or after an inspector
    /// change) for the most common "why do my dents barely deform?" cause: a component whose
    /// selected preset no longer matches the five live material fields — either because it was
    /// saved before those presets were retuned to calibrated defaults, or because
    /// <see cref="stiffnessPreset"/> was assigned from script instead of through
    /// <see cref="ApplyStiffnessPreset"/>. Both failure modes are silent — nothing else in the
    /// solver verifies the pair agrees.
    /// </summary>
    void CheckStalePresetValues() {

        // The check reruns only when the preset value changes, so each distinct preset warns at
        // most once per component lifetime.
        if (checkedStalePreset && checkedStalePresetValue == stiffnessPreset)
            return;

        checkedStalePreset = true;
        checkedStalePresetValue = stiffnessPreset;

        if (stiffnessPreset == BodyStiffnessPreset.Custom)
            return;

        float anchor, stretch, bend, yield, rate;

        if (!TryGetPresetValues(stiffnessPreset, out anchor, out stretch, out bend, out yield, out rate))
            return;

        if (ApproximatelyMatches(anchorCompliance, anchor) &&
            ApproximatelyMatches(stretchCompliance, stretch) &&
            ApproximatelyMatches(bendCompliance, bend) &&
            ApproximatelyMatches(plasticYield, yield) &&
            ApproximatelyMatches(plasticRate, rate))
            return;

        UnityEngine.Debug.LogWarning("RCCP_DeformationSolver on '" + (CarController != null ? CarController.transform.name : transform.name) + "' has Material Feel values that do not match its selected '" + stiffnessPreset.ToString() + "' preset — either this component was saved before those defaults were retuned, or 'stiffnessPreset' was assigned from script instead of calling ApplyStiffnessPreset(preset), which is the only thing that writes the five values. Stale compliances can deform far too little (or not at all). Call ApplyStiffnessPreset(preset) (or re-select the preset in the inspector) to apply the current values, or switch it to Custom to keep yours.");

    }

    void OnValidate() {

        solverIterations = Mathf.Clamp(solverIterations, 2, 12);
        substeps = Mathf.Clamp(substeps, 1, 3);
        velocityDamping = Mathf.Clamp(velocityDamping, 0.85f, 0.999f);
        settleTime = Mathf.Max(settleTime, 0.05f);
        maxAwakeTime = Mathf.Max(maxAwakeTime, 0.5f);
        normalRecalcInterval = Mathf.Max(normalRecalcInterval, 1);

        // The preset is applied before clamping, so its values still pass through the clamps
        // below.
        if (stiffnessPreset != lastAppliedPreset && stiffnessPreset != BodyStiffnessPreset.Custom)
            ApplyStiffnessPreset(stiffnessPreset);
        else if (stiffnessPreset == BodyStiffnessPreset.Custom)
            lastAppliedPreset = BodyStiffnessPreset.Custom;

        anchorCompliance = Mathf.Max(anchorCompliance, 0f);
        stretchCompliance = Mathf.Max(stretchCompliance, 0f);
        bendCompliance = Mathf.Max(bendCompliance, 0f);
        plasticYield = Mathf.Max(plasticYield, 0.0001f);
        plasticRate = Mathf.Clamp01(plasticRate);

        // Any non-positive radius becomes -1, the auto marker that ResolveImpactRadius replaces
        // with the damage radius.
        impactRadius = impactRadius <= 0f ? -1f : impactRadius;
        impactEnergyScale = Mathf.Max(impactEnergyScale, 0f);

        weldEpsilon = Mathf.Max(weldEpsilon, 0.000001f);
        maxParticlesPerMesh = Mathf.Max(maxParticlesPerMesh, 64);
        islandsPerBuildStep = Mathf.Max(islandsPerBuildStep, 0);
        repairSettleTimeout = Mathf.Max(repairSettleTimeout, 0.5f);

    }

    #endregion

}
