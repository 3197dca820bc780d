/*
 * Turns a readable triangle mesh into a welded particle system with stretch and bend distance
 * constraints, solves it with an XPBD step job, and maps the solved particles back onto the mesh
 * vertices. Building runs in three stages: Prefetch copies mesh data on the main thread,
 * BuildBlueprint welds, optionally decimates, builds and colors constraints on plain managed
 * arrays, and FinalizeBuild copies the blueprint into persistent native arrays. Each step fills a
 * job struct with handles to those shared arrays, and FinishStep must follow the job's completion
 * to read the peak speed, mark the spatial hash stale and decide when the island sleeps. Impacts
 * shift previous positions through a spatial hash that is reused until positionsVersion changes,
 * while repair, snap, rebind and freeze edit anchors, positions and rest lengths directly between
 * steps.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Unity.Burst;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Jobs;
using UnityEngine;

/// <summary>
/// One soft-body island bound to a single <see cref="MeshFilter"/>. Coincident vertices are welded into
/// particles, and particles are linked by stretch constraints along triangle edges and bend constraints
/// across triangle hinges. The constraints are colored into batches and solved inside a Burst-compiled job.
/// A second job writes the solved particles back to the mesh vertices.
///
/// Ownership rules:
/// - All of the NativeArrays are owned and must be disposed with <see cref="Dispose"/>.
/// - <see cref="WriteBack"/> is synchronous.
/// - The job-handle methods only schedule; the caller keeps the handle, and must not touch any of the
///   native arrays again until that handle has been completed.
/// </summary>
public class RCCP_DeformationIsland {

    /// <summary>
    /// Build tuning: weldEpsilon is the distance, in the mesh's local units, within which vertices
    /// merge into one particle, and maxParticlesPerMesh is the budget above which welded particles
    /// are merged further by spatial clustering. Prefetch floors them at 0.000001 and 1.
    /// </summary>
    public struct BuildParams {
        public float weldEpsilon;
        public int maxParticlesPerMesh;

        public static BuildParams Default {
            get { return new BuildParams { weldEpsilon = 0.0001f, maxParticlesPerMesh = 6000 }; }
        }
    }

    /// <summary>
    /// A snapshot of everything a build needs from the main thread, taken by <see cref="Prefetch"/>.
    /// </summary>
    public sealed class MeshBuildInput {
        /// <summary>
        /// Private copies of the caller's authored and current vertex arrays, so later edits to
        /// those arrays cannot reach a build that runs elsewhere.
        /// </summary>
        public Vector3[] authoredSnapshot;
        public Vector3[] currentSnapshot;
        /// <summary>
        /// Index arrays of the triangle-topology submeshes only, in submesh order.
        /// </summary>
        public int[][] submeshTriangles;
        public int vertexCount;
        public float weldEpsilon;
        public int maxParticlesPerMesh;
        /// <summary>
        /// Stays false whenever Prefetch rejected its input; BuildBlueprint then returns null.
        /// </summary>
        public bool valid;
    }

    /// <summary>
    /// The result of the pure-CPU topology build. It can be produced off the main thread and is converted
    /// into native arrays by <see cref="FinalizeBuild"/>.
    /// </summary>
    public sealed class IslandBlueprint {
        /// <summary>
        /// Maps each mesh vertex to its particle index after welding and any decimation; every
        /// value lies in 0..particleCount-1.
        /// </summary>
        public int[] vertexToParticle;
        /// <summary>
        /// Constraints grouped by color, with stretch constraints before bend constraints inside
        /// each color; sortedRestLengths is parallel to it.
        /// </summary>
        public ConstraintPair[] sortedPairs;
        public float[] sortedRestLengths;
        /// <summary>
        /// batchStarts[c] is the first index of color c in sortedPairs, batchCounts[c] its length,
        /// and batchStretchCounts[c] how many of those, at the front, are stretch constraints.
        /// </summary>
        public int[] batchStarts;
        public int[] batchCounts;
        public int[] batchStretchCounts;
        /// <summary>
        /// Per-particle centroids of the current vertices (the starting state) and of the authored
        /// vertices (the undeformed shape).
        /// </summary>
        public Vector3[] particlePositions;
        public Vector3[] particleAuthored;
        /// <summary>
        /// The current vertex snapshot itself, one entry per vertex, so write-back can add particle
        /// motion to each vertex's own build position.
        /// </summary>
        public Vector3[] vertexBuildPositions;
        public int particleCount;
        public int constraintCount;
        public int vertexCount;
        public int batchCount;
    }

    /// <summary>
    /// What actually gets scheduled each step. Every field is either a NativeArray or a blittable value,
    /// so this can be passed to a job by value with no GC involvement at all.
    /// </summary>
    [BurstCompile]
    public struct IslandStepJob : IJob {

        /// <summary>
        /// Verlet pair: the difference between positions and previousPositions is the displacement
        /// carried into the next substep.
        /// </summary>
        public NativeArray<Vector3> positions;
        public NativeArray<Vector3> previousPositions;
        /// <summary>
        /// Rest targets each particle is pulled toward; plasticity and the damage clamp move them,
        /// so they are writable.
        /// </summary>
        public NativeArray<Vector3> anchors;
        /// <summary>
        /// Undeformed particle positions, used by the damage clamp and to recover particles whose
        /// position became non-finite or far off.
        /// </summary>
        [ReadOnly] public NativeArray<Vector3> authored;

        [ReadOnly] public NativeArray<ConstraintPair> pairs;
        /// <summary>
        /// Writable because plasticity lengthens or shortens rest lengths during the step.
        /// </summary>
        public NativeArray<float> restLengths;

        /// <summary>
        /// Color ranges into pairs and restLengths, laid out by SortConstraintsByColor.
        /// </summary>
        [ReadOnly] public NativeArray<int> batchStarts;
        [ReadOnly] public NativeArray<int> batchCounts;
        [ReadOnly] public NativeArray<int> batchStretchCounts;

        /// <summary>
        /// Accumulated XPBD multipliers, one per particle anchor and one per constraint; zeroed at
        /// the start of each substep and summed over its iterations.
        /// </summary>
        public NativeArray<float> anchorLambdas;
        public NativeArray<float> constraintLambdas;

        /// <summary>[0] = peak particle speed after the last substep.</summary>
        [WriteOnly] public NativeArray<float> results;

        public int particleCount;
        public int constraintCount;
        public int batchCount;
        /// <summary>
        /// TryBuildStepJob sets both substeps and iterations to at least 1.
        /// </summary>
        public int substeps;
        public int iterations;

        /// <summary>
        /// Length of one substep; besides the compliances, it is used only to turn the last
        /// displacement into a speed.
        /// </summary>
        public float subDeltaTime;
        /// <summary>
        /// Fraction of the per-substep displacement that Integrate keeps, clamped to 0..1 by
        /// TryBuildStepJob.
        /// </summary>
        public float damping;
        /// <summary>
        /// Compliances already divided by the squared substep time; 0 makes a constraint fully
        /// rigid within one projection.
        /// </summary>
        public float anchorAlpha;
        public float stretchAlpha;
        public float bendAlpha;

        /// <summary>
        /// Plasticity settings: yield is a distance and length threshold, rate the fraction of the
        /// excess made permanent per substep, and maximumDamage the authored-distance limit used by
        /// ClampToAuthored.
        /// </summary>
        public float plasticYield;
        public float plasticRate;
        public float maximumDamage;
        public bool applyPlasticity;

        /// <summary>
        /// Per substep: predict, reset multipliers, then for each iteration project anchors,
        /// stretch and bend in that order, let plasticity move anchors and rest lengths toward the
        /// solved shape, and clamp damage. Peak speed and recovery of runaway particles are handled
        /// once, after the last substep.
        /// </summary>
        public void Execute() {
            for (int s = 0; s < substeps; s++) {
                Integrate();
                ClearLambdas();

                // Batches are colors, so within one the projections are independent of each other.
                for (int it = 0; it < iterations; it++) {
                    ProjectAnchors();
                    ProjectStretchBatches();
                    ProjectBendBatches();
                }

                if (applyPlasticity)
                    ApplyPlasticity();

                ClampToAuthored();
            }

            results[0] = MeasurePeakSpeedAndRecover();
        }

        /// <summary>
        /// Position Verlet: the last substep's displacement, scaled by damping, is added again.
        /// Example: current (0,1,0), previous (0,0.9,0), damping 0.98 gives a displacement of 0.098
        /// and a new position (0,1.098,0). Shifting previousPositions is therefore how velocity is
        /// added from outside.
        /// </summary>
        private void Integrate() {
            for (int i = 0; i < particleCount; i++) {
                Vector3 current = positions[i];
                Vector3 velocity = (current - previousPositions[i]) * damping;
                previousPositions[i] = current;
                positions[i] = current + velocity;
            }
        }

        /// <summary>
        /// Multipliers are summed across the iterations of one substep only, so each substep starts
        /// them from zero.
        /// </summary>
        private void ClearLambdas() {
            for (int i = 0; i < particleCount; i++)
                anchorLambdas[i] = 0f;
            for (int i = 0; i < constraintCount; i++)
                constraintLambdas[i] = 0f;
        }

        /// <summary>
        /// Pulls each particle toward its anchor. With lambda 0, distance 0.2 and alpha 1, delta is
        /// -0.1 and the particle moves halfway; with alpha 0 it lands on the anchor. Particles
        /// closer than MINIMUM_PROJECTION_LENGTH are skipped so the offset is never divided by a
        /// near-zero distance.
        /// </summary>
        private void ProjectAnchors() {
            for (int i = 0; i < particleCount; i++) {
                Vector3 offset = positions[i] - anchors[i];
                float distance = offset.magnitude;

                if (distance < RCCP_DeformationIsland.MINIMUM_PROJECTION_LENGTH)
                    continue;

                // Single particle constraint, so the XPBD denominator is exactly (1 + alpha).
                float lambda = anchorLambdas[i];
                float delta = (-distance - anchorAlpha * lambda) / (1f + anchorAlpha);

                anchorLambdas[i] = lambda + delta;
                positions[i] = positions[i] + offset / distance * delta;
            }
        }

        /// <summary>
        /// Runs the stretch slice [start, start + stretchCount) of every color before any bend
        /// constraint, so within one iteration all stretch corrections come before all bend
        /// corrections.
        /// </summary>
        private void ProjectStretchBatches() {
            for (int b = 0; b < batchCount; b++) {
                int start = batchStarts[b];
                int end = start + batchStretchCounts[b];

                for (int c = start; c < end; c++)
                    ProjectDistanceConstraint(c, stretchAlpha);
            }
        }

        /// <summary>
        /// Bend constraints occupy the tail of each color's range, from the end of its stretch
        /// slice up to batchStarts + batchCounts.
        /// </summary>
        private void ProjectBendBatches() {
            for (int b = 0; b < batchCount; b++) {
                int start = batchStarts[b] + batchStretchCounts[b];
                int end = batchStarts[b] + batchCounts[b];

                for (int c = start; c < end; c++)
                    ProjectDistanceConstraint(c, bendAlpha);
            }
        }

        /// <summary>
        /// Shared by stretch and bend, which differ only in alpha. Example with alpha 0 and lambda
        /// 0: rest 1 and distance 1.2 give difference 0.2 and delta -0.1, so A moves 0.1 toward B,
        /// B moves 0.1 toward A, and the pair ends at length 1.
        /// </summary>
        private void ProjectDistanceConstraint(int index, float alpha) {
            ConstraintPair pair = pairs[index];
            Vector3 pa = positions[pair.particleA];
            Vector3 pb = positions[pair.particleB];

            Vector3 direction = pa - pb;
            float distance = direction.magnitude;

            if (distance < RCCP_DeformationIsland.MINIMUM_PROJECTION_LENGTH)
                return;

            // Positive when stretched and negative when compressed, which flips the sign of delta
            // and so the direction of the correction.
            float difference = distance - restLengths[index];

            // Each particle gets half the correction, hence the 2 in the denominator.
            float lambda = constraintLambdas[index];
            float delta = (-difference - alpha * lambda) / (2f + alpha);

            constraintLambdas[index] = lambda + delta;

            // direction points from B to A, so a positive delta pushes the pair apart and a
            // negative one pulls it together.
            Vector3 correction = direction / distance * delta;
            positions[pair.particleA] = pa + correction;
            positions[pair.particleB] = pb - correction;
        }

        /// <summary>
        /// Makes deformation permanent: anchors follow particles that sit beyond the yield
        /// distance, and rest lengths follow constraints strained beyond it, each by plasticRate
        /// times the excess. A rate of 0 or less skips the whole pass, and a negative yield acts as
        /// 0.
        /// </summary>
        private void ApplyPlasticity() {
            if (plasticRate <= 0f)
                return;

            float yield = Mathf.Max(plasticYield, 0f);

            for (int i = 0; i < particleCount; i++) {
                Vector3 offset = positions[i] - anchors[i];
                float distance = offset.magnitude;

                // Within yield the anchor stays put, and previousPositions is set to the current
                // position, which zeroes that particle's carried velocity.
                if (distance <= yield || distance < RCCP_DeformationIsland.MINIMUM_PROJECTION_LENGTH) {
                    previousPositions[i] = positions[i];
                    continue;
                }

                // Example: yield 0.01, rate 0.5 and offset 0.05 move the anchor 0.02 toward the
                // particle; with rate 1 it lands exactly on the yield distance.
                anchors[i] = anchors[i] + offset / distance * ((distance - yield) * plasticRate);
            }

            for (int i = 0; i < constraintCount; i++) {
                ConstraintPair pair = pairs[i];
                float actual = Vector3.Distance(positions[pair.particleA], positions[pair.particleB]);
                float rest = restLengths[i];

                // Example: rest 1.00, actual 0.96, yield 0.01, rate 0.5 give strain -0.04, excess
                // 0.03 and grow 0.015, so the new rest is 0.985; compressed constraints shorten
                // and stretched ones lengthen.
                float strain = actual - rest;
                float excess = (strain < 0f ? -strain : strain) - yield;

                if (excess <= 0f)
                    continue;

                float grow = excess * plasticRate;
                restLengths[i] = strain < 0f ? rest - grow : rest + grow;
            }
        }

        /// <summary>
        /// Per-particle authored distance clamp: no anchor or position may move further than
        /// maximumDamage from its authored position.
        /// </summary>
        private void ClampToAuthored() {
            // A maximumDamage of 0 or less turns the clamp off entirely.
            if (maximumDamage <= 0f)
                return;

            float limitSquared = maximumDamage * maximumDamage;

            for (int i = 0; i < particleCount; i++) {
                Vector3 authored = this.authored[i];

                Vector3 anchorOffset = anchors[i] - authored;
                // Squared lengths are compared first, so normalized is only taken when the offset
                // exceeds the limit and is therefore nonzero.
                if (anchorOffset.sqrMagnitude > limitSquared)
                    anchors[i] = authored + anchorOffset.normalized * maximumDamage;

                Vector3 positionOffset = positions[i] - authored;
                // A clamped position also overwrites previousPositions, so no leftover velocity
                // carries the particle back past the limit in the next substep.
                if (positionOffset.sqrMagnitude > limitSquared) {
                    Vector3 clamped = authored + positionOffset.normalized * maximumDamage;
                    positions[i] = clamped;
                    previousPositions[i] = clamped;
                }
            }
        }

        /// <summary>
        /// Returns the fastest particle's speed over the last substep: its last displacement
        /// divided by subDeltaTime. Example: a displacement of 0.002 with subDeltaTime 0.01 gives
        /// 0.2.
        /// </summary>
        private float MeasurePeakSpeedAndRecover() {
            float invDeltaTime = 1f / subDeltaTime;
            float peak = 0f;

            for (int i = 0; i < particleCount; i++) {
                Vector3 position = positions[i];

                // One bad particle must not NaN the whole island forever.
                if (!(position.sqrMagnitude < RCCP_DeformationIsland.MAXIMUM_SANE_SQR_DISTANCE)) {
                    Vector3 recovered = authored[i];
                    positions[i] = recovered;
                    previousPositions[i] = recovered;
                    anchors[i] = recovered;
                    continue;
                }

                float speed = (position - previousPositions[i]).magnitude * invDeltaTime;

                if (speed > peak)
                    peak = speed;
            }

            return peak;
        }
    }

    /// <summary>
    /// Post-solve write-back. Each output vertex is an independent read of its own particle plus a single
    /// write of its own, so index ranges can run on any number of workers. Output position N corresponds
    /// to vertex N of the bound mesh.
    /// </summary>
    [BurstCompile]
    public struct IslandWriteBackJob : IJobParallelFor {

        /// <summary>Solved positions, indexed by particle.</summary>
        [ReadOnly] public NativeArray<Vector3> positions;

        /// <summary>Build-time positions, indexed by particle.</summary>
        [ReadOnly] public NativeArray<Vector3> buildPositions;

        /// <summary>vertex index -> particle index.</summary>
        [ReadOnly] public NativeArray<int> vertexParticles;

        /// <summary>Build-time position of each vertex.</summary>
        [ReadOnly] public NativeArray<Vector3> vertexBuildPositions;

        /// <summary>Output, indexed by vertex. Every vertex is written, so no clear pass is needed.</summary>
        [WriteOnly] public NativeArray<Vector3> output;

        /// <summary>
        /// Each vertex keeps its build position plus its particle's displacement since build.
        /// Example: build (1,0,0), particle moved from (1,0,0) to (1,0.1,0), output (1,0.1,0).
        /// Vertices sharing a particle move together while keeping their own offsets from it.
        /// </summary>
        public void Execute(int index) {
            int particle = vertexParticles[index];

            Vector3 deformation = positions[particle] - buildPositions[particle];
            output[index] = vertexBuildPositions[index] + deformation;
        }
    }

    // Numerical safety guards, not tuning choices.
    private const float MINIMUM_REST_LENGTH = 0.0000001f;
    private const float MINIMUM_PROJECTION_LENGTH = 0.000000001f;
    private const float MAXIMUM_SANE_SQR_DISTANCE = 1000000000000f;

    /// <summary>
    /// Bounds on the spatial hash bucket count before it is rounded up to a power of two.
    /// </summary>
    private const int MINIMUM_HASH_BUCKETS = 16;
    private const int MAXIMUM_HASH_BUCKETS = 65536;

    // Inner batch for the write-back; 256 iterations of trivial arithmetic is the usual sweet spot.
    private const int WRITE_BACK_INNER_BATCH = 256;

    /// <summary>
    /// Its transform maps impact points and normals into the local space the particles live in.
    /// </summary>
    private MeshFilter meshFilter;
    /// <summary>
    /// Starts at -1; this class only stores and returns it through MeshDataIndex.
    /// </summary>
    private int meshDataIndex = -1;

    /// <summary>
    /// Solver state indexed by particle, each of length particleCount.
    /// </summary>
    private NativeArray<Vector3> particlePositions;
    private NativeArray<Vector3> particlePreviousPositions;
    private NativeArray<Vector3> particleAnchors;
    private NativeArray<Vector3> particleAuthored;
    /// <summary>
    /// Particle positions at build or rebind time; write-back measures each particle's displacement
    /// against these.
    /// </summary>
    private NativeArray<Vector3> particleBuildPositions;
    private NativeArray<ConstraintPair> constraintPairs;
    private NativeArray<float> constraintRestLengths;
    private NativeArray<int> batchStarts;
    private NativeArray<int> batchCounts;
    private NativeArray<int> batchStretchCounts;
    private NativeArray<float> anchorLambdas;
    private NativeArray<float> constraintLambdas;

    /// <summary>
    /// Spatial hash in compressed form: hashParticleIndices lists particles grouped by bucket,
    /// hashBucketStarts (one longer than the bucket count) gives each bucket's range,
    /// hashBucketCursors is scratch for counts and write cursors, and hashVisitStamps marks
    /// particles already seen in the current query.
    /// </summary>
    private NativeArray<int> hashBucketStarts;
    private NativeArray<int> hashBucketCursors;
    private NativeArray<int> hashParticleIndices;
    private NativeArray<int> hashVisitStamps;

    /// <summary>
    /// Per-vertex data: particle mapping, build position and the write-back output.
    /// </summary>
    private NativeArray<int> vertexParticles;
    private NativeArray<Vector3> vertexBuildPositions;
    private NativeArray<Vector3> vertexOutput;

    // [0] peak speed, written by the solve job.
    private NativeArray<float> stepResults;

    /// <summary>
    /// State saved by the first BeginRepair so RestoreRepairSnapshot can undo a repair; only
    /// meaningful while hasRepairSnapshot is true.
    /// </summary>
    private NativeArray<Vector3> anchorSnapshot;
    private NativeArray<float> restLengthSnapshot;
    private NativeArray<Vector3> positionSnapshot;

    private int particleCount;
    private int constraintCount;
    private int vertexCount;
    private int batchCount;

    /// <summary>
    /// An island only steps while awake; FinalizeBuild leaves it asleep.
    /// </summary>
    private bool awake;
    private float maxVelocity;
    private long estimatedBytes;

    /// <summary>
    /// Consecutive time spent below sleepVelocity and total time since waking; FinishStep compares
    /// them with settleTime and maxAwakeTime.
    /// </summary>
    private float settleAccumulator;
    private float awakeAccumulator;

    private bool hasRepairSnapshot;

    // Frozen islands are never stepped.
    private bool frozen;

    // Tracks whether anything has moved the particles since the hash was built,
    // which is what lets InjectImpact reuse it across several projectiles in one frame.
    private int positionsVersion;

    /// <summary>
    /// hashCellSize and hashPositionsVersion record what the hash was built for; EnsureSpatialHash
    /// rebuilds when either no longer matches.
    /// </summary>
    private int hashBucketCount;
    private int hashVisitCounter;
    private float hashCellSize;
    private bool hashBuilt;
    /// <summary>
    /// Together with hashBuilt false, this forces the first impact query to build the hash.
    /// </summary>
    private int hashPositionsVersion = -1;

    /// <summary>
    /// Instances come only from FinalizeBuild, so each island is created with its arrays allocated.
    /// </summary>
    private RCCP_DeformationIsland() { }

    public MeshFilter BoundMeshFilter { get { return meshFilter; } }
    public int ParticleCount { get { return particleCount; } }
    public int ConstraintCount { get { return constraintCount; } }
    public int VertexCount { get { return vertexCount; } }
    public int BatchCount { get { return batchCount; } }
    public bool IsAwake { get { return awake; } }
    public float MaxVelocity { get { return maxVelocity; } }
    public int MeshDataIndex { get { return meshDataIndex; } set { meshDataIndex = value; } }
    public bool HasRepairSnapshot { get { return hasRepairSnapshot; } }
    public bool IsFrozen { get { return frozen; } }
    public NativeArray<int> BatchStretchCounts { get { return batchStretchCounts; } }

    /// <summary>
    /// Both flags look only at particlePositions, which Dispose resets to default.
    /// </summary>
    public bool IsCreated { get { return particlePositions.IsCreated; } }
    public bool IsDisposed { get { return !particlePositions.IsCreated; } }
    public long EstimatedBytes { get { return estimatedBytes; } }

    // Views of the solver state, owned by this island.
    public NativeArray<Vector3> ParticlePositions { get { return particlePositions; } }
    /// <summary>
    /// These return handles to the island's own native memory, so writing through them changes
    /// solver state and must not overlap a running job.
    /// </summary>
    public NativeArray<Vector3> ParticlePreviousPositions { get { return particlePreviousPositions; } }
    public NativeArray<Vector3> ParticleAnchors { get { return particleAnchors; } }
    public NativeArray<Vector3> ParticleAuthoredPositions { get { return particleAuthored; } }
    public NativeArray<Vector3> ParticleBuildPositions { get { return particleBuildPositions; } }
    public NativeArray<ConstraintPair> ConstraintPairs { get { return constraintPairs; } }
    public NativeArray<float> ConstraintRestLengths { get { return constraintRestLengths; } }
    public NativeArray<int> BatchStarts { get { return batchStarts; } }
    public NativeArray<int> BatchCounts { get { return batchCounts; } }
    public NativeArray<int> VertexParticles { get { return vertexParticles; } }
    public NativeArray<Vector3> VertexBuildPositions { get { return vertexBuildPositions; } }

    // Repair snapshot.
    public NativeArray<Vector3> AnchorSnapshot { get { return anchorSnapshot; } }
    public NativeArray<float> RestLengthSnapshot { get { return restLengthSnapshot; } }
    public NativeArray<Vector3> PositionSnapshot { get { return positionSnapshot; } }

    // =====================================================================
    // Build
    // =====================================================================

    /// <summary>
    /// Synchronous single-island build, topology plus native allocation. Bulk creation can go through
    /// Prefetch + BuildBlueprint + FinalizeBuild instead, so the expensive part can run off the main thread.
    /// </summary>
    public static RCCP_DeformationIsland Build(MeshFilter meshFilter, Vector3[] authoredVerts,
        Vector3[] currentVerts, BuildParams buildParams) {

        // Runs all three stages on the calling thread; a rejected input or a failed blueprint
        // yields null rather than a partly built island.
        MeshBuildInput input = Prefetch(meshFilter, authoredVerts, currentVerts, buildParams);
        if (input == null || !input.valid)
            return null;

        IslandBlueprint blueprint = BuildBlueprint(input);
        if (blueprint == null)
            return null;

        return FinalizeBuild(meshFilter, blueprint);
    }

    /// <summary>
    /// Main-thread snapshot of everything <see cref="BuildBlueprint"/> is going to need. No
    /// NativeArrays allocated, and no mesh mutation.
    /// </summary>
    public static MeshBuildInput Prefetch(MeshFilter meshFilter, Vector3[] authoredVerts,
        Vector3[] currentVerts, BuildParams buildParams) {

        // Each rejection below returns this object with valid still false, not null.
        MeshBuildInput input = new MeshBuildInput();

        if (meshFilter == null)
            return input;

        Mesh mesh = meshFilter.sharedMesh;
        if (mesh == null || !mesh.isReadable)
            return input;

        if (authoredVerts == null || currentVerts == null)
            return input;

        int verticesCount = currentVerts.Length;
        // The vertex count must agree across the mesh and both arrays, since one vertex index is
        // used in all three.
        if (verticesCount < 1 || authoredVerts.Length != verticesCount || mesh.vertexCount != verticesCount)
            return input;

        input.vertexCount = verticesCount;
        // Floors keep the weld cell size positive, so 1 / epsilon stays finite, and keep the
        // budget at least one particle.
        input.weldEpsilon = Mathf.Max(buildParams.weldEpsilon, 0.000001f);
        input.maxParticlesPerMesh = Mathf.Max(buildParams.maxParticlesPerMesh, 1);

        // Triangle-topology submeshes only. Lines and points carry no constraint information.
        List<int[]> submeshTriangles = new List<int[]>(mesh.subMeshCount);
        // Line and point submeshes are skipped here; BuildConstraints reads only triangles.
        for (int s = 0; s < mesh.subMeshCount; s++) {
            if (mesh.GetTopology(s) == MeshTopology.Triangles)
                submeshTriangles.Add(mesh.GetTriangles(s));
        }

        input.submeshTriangles = submeshTriangles.ToArray();

        // Two independent snapshots: the authored (undeformed) shape and the current (deformed) one.
        input.authoredSnapshot = new Vector3[verticesCount];
        input.currentSnapshot = new Vector3[verticesCount];
        // Copies the caller's arrays rather than keeping them, so a build on another thread reads
        // a fixed snapshot.
        System.Array.Copy(authoredVerts, input.authoredSnapshot, verticesCount);
        System.Array.Copy(currentVerts, input.currentSnapshot, verticesCount);

        input.valid = true;
        return input;
    }

    /// <summary>
    /// Pure-CPU topology build. Safe to run on a worker thread. Returns null when the input is missing
    /// or invalid.
    /// </summary>
    public static IslandBlueprint BuildBlueprint(MeshBuildInput input) {
        if (input == null || !input.valid)
            return null;

        Vector3[] authored = input.authoredSnapshot;
        Vector3[] current = input.currentSnapshot;
        int verticesCount = input.vertexCount;
        float weldEpsilon = input.weldEpsilon;
        int maxParticles = input.maxParticlesPerMesh;

        // Weld coincident vertices into particles; an original-mesh seam stops being an infinitely thin crack.
        int[] vertexToParticle = new int[verticesCount];
        // Welding uses authored positions; the returned count is the number of distinct particles.
        int particleCount = WeldVertices(authored, weldEpsilon, vertexToParticle);

        // Decimation. Merge whole spatial cells, never individual neighbours. Cells operate on authored
        // positions so the clusters are geometrically stable.
        if (particleCount > maxParticles) {
            // Clusters are formed from the welded authored centroids, then each vertex's particle
            // index is replaced by its cluster index, so the mapping still covers every vertex.
            Vector3[] weldedAuthored = AccumulateCentroids(authored, vertexToParticle, particleCount);
            int[] preClusters = new int[particleCount];
            int clusterCount = BuildDecimationClusters(weldedAuthored, particleCount, maxParticles, preClusters);

            for (int v = 0; v < verticesCount; v++)
                vertexToParticle[v] = preClusters[vertexToParticle[v]];

            particleCount = clusterCount;
        }

        // Both centroid sets use the final mapping: current positions give the starting state and
        // the rest lengths, authored positions give the undeformed shape.
        Vector3[] particlePositions = AccumulateCentroids(current, vertexToParticle, particleCount);
        Vector3[] particleAuthored = AccumulateCentroids(authored, vertexToParticle, particleCount);

        // Distance constraints from triangle edges, plus bend constraints across triangle hinges.
        List<ConstraintPair> pairs = new List<ConstraintPair>(particleCount * 3);
        List<bool> pairIsBend = new List<bool>(particleCount * 3);
        BuildConstraints(input.submeshTriangles, vertexToParticle, verticesCount, pairs, pairIsBend);

        List<ConstraintPair> kept = new List<ConstraintPair>(pairs.Count);
        List<float> keptRest = new List<float>(pairs.Count);
        List<bool> keptBend = new List<bool>(pairs.Count);

        for (int i = 0; i < pairs.Count; i++) {
            ConstraintPair pair = pairs[i];

            // A decimation pass that collapses an edge would otherwise push zero-length
            // constraints into the solver.
            if (Vector3.Distance(particleAuthored[pair.particleA], particleAuthored[pair.particleB])
                < RCCP_DeformationIsland.MINIMUM_REST_LENGTH)
                continue;

            // Rest length comes from current positions, so the shape at build time, deformed or
            // not, becomes the rest shape; the authored distance only decides whether the pair is
            // kept.
            float rest = Vector3.Distance(particlePositions[pair.particleA], particlePositions[pair.particleB]);
            kept.Add(pair);
            keptRest.Add(rest);
            keptBend.Add(pairIsBend[i]);
        }

        // The color count becomes the batch count; it is 0 when no constraint survived.
        int[] constraintColors = new int[kept.Count];
        int batchCount = ColorConstraints(kept, particleCount, constraintColors);

        IslandBlueprint blueprint = new IslandBlueprint();
        blueprint.vertexToParticle = vertexToParticle;
        blueprint.particlePositions = particlePositions;
        blueprint.particleAuthored = particleAuthored;
        // Stores the current snapshot array itself, not a copy.
        blueprint.vertexBuildPositions = current;
        blueprint.particleCount = particleCount;
        blueprint.constraintCount = kept.Count;
        blueprint.vertexCount = verticesCount;
        blueprint.batchCount = batchCount;
        blueprint.sortedPairs = new ConstraintPair[kept.Count];
        blueprint.sortedRestLengths = new float[kept.Count];
        blueprint.batchStarts = new int[batchCount];
        blueprint.batchCounts = new int[batchCount];
        blueprint.batchStretchCounts = new int[batchCount];

        // Fills the sorted arrays and batch tables in one counting-sort pass.
        SortConstraintsByColor(kept, keptRest, keptBend, constraintColors, batchCount,
            blueprint.sortedPairs, blueprint.sortedRestLengths,
            blueprint.batchStarts, blueprint.batchCounts, blueprint.batchStretchCounts);

        return blueprint;
    }

    /// <summary>
    /// Main-thread allocation + copy of a finished blueprint. Owns every NativeArray the island will use.
    /// </summary>
    public static RCCP_DeformationIsland FinalizeBuild(MeshFilter meshFilter, IslandBlueprint blueprint) {
        if (meshFilter == null || blueprint == null)
            return null;

        // Allocate reads the counts set just above, so these assignments must come first.
        RCCP_DeformationIsland island = new RCCP_DeformationIsland();
        island.meshFilter = meshFilter;
        island.particleCount = blueprint.particleCount;
        island.constraintCount = blueprint.constraintCount;
        island.vertexCount = blueprint.vertexCount;
        island.batchCount = blueprint.batchCount;
        island.Allocate();

        // Positions, previous positions, anchors and build positions all start equal, so the
        // island starts at rest and is pulled only toward its build shape.
        for (int i = 0; i < blueprint.particleCount; i++) {
            Vector3 position = blueprint.particlePositions[i];
            island.particlePositions[i] = position;
            island.particlePreviousPositions[i] = position;
            island.particleAnchors[i] = position;
            island.particleBuildPositions[i] = position;
            island.particleAuthored[i] = blueprint.particleAuthored[i];
        }

        for (int i = 0; i < blueprint.vertexCount; i++) {
            island.vertexParticles[i] = blueprint.vertexToParticle[i];
            island.vertexBuildPositions[i] = blueprint.vertexBuildPositions[i];
        }

        for (int i = 0; i < blueprint.constraintCount; i++) {
            island.constraintPairs[i] = blueprint.sortedPairs[i];
            island.constraintRestLengths[i] = blueprint.sortedRestLengths[i];
        }

        for (int i = 0; i < blueprint.batchCount; i++) {
            island.batchStarts[i] = blueprint.batchStarts[i];
            island.batchCounts[i] = blueprint.batchCounts[i];
            island.batchStretchCounts[i] = blueprint.batchStretchCounts[i];
        }

        return island;
    }

    /// <summary>
    /// Synchronous write-back: runs the write-back job on the calling thread and copies the result out.
    /// </summary>
    public bool WriteBack(Vector3[] targetVerts) {
        // The target must be exactly vertexCount long, matching vertexOutput for the copy.
        if (!IsCreated || targetVerts == null || targetVerts.Length != vertexCount)
            return false;

        IslandWriteBackJob job;
        if (!TryBuildWriteBackJob(out job))
            return false;

        // Run executes on the calling thread, so vertexOutput is complete before it is copied.
        job.Run(vertexCount);
        return CopyWriteBackTo(targetVerts);
    }

    /// <summary>
    /// Schedules the write-back and returns the handle. The caller owns the output array until the
    /// handle completes; do not call WriteBack / CopyWriteBackTo before then.
    /// </summary>
    public JobHandle ScheduleWriteBack(JobHandle dependency) {
        // If the job cannot be built, the dependency is returned unchanged and vertexOutput keeps
        // whatever it last held.
        IslandWriteBackJob job;
        if (!TryBuildWriteBackJob(out job))
            return dependency;

        return job.Schedule(vertexCount, WRITE_BACK_INNER_BATCH, dependency);
    }

    /// <summary>Copies the write-back result out. Only valid once the scheduled job has completed.</summary>
    public bool CopyWriteBackTo(Vector3[] targetVerts) {
        if (!IsCreated || targetVerts == null || targetVerts.Length != vertexCount)
            return false;

        // Lengths were checked above, and CopyTo needs them to match.
        vertexOutput.CopyTo(targetVerts);
        return true;
    }

    private bool TryBuildWriteBackJob(out IslandWriteBackJob job) {
        job = new IslandWriteBackJob();

        // Fails on a disposed island or one with no vertices.
        if (!IsCreated || vertexCount < 1)
            return false;

        job.positions = particlePositions;
        job.buildPositions = particleBuildPositions;
        job.vertexParticles = vertexParticles;
        job.vertexBuildPositions = vertexBuildPositions;
        job.output = vertexOutput;
        return true;
    }

    /// <summary>
    /// Frozen islands stay asleep; waking also restarts both sleep timers.
    /// </summary>
    public void Wake() {
        if (frozen)
            return;

        awake = true;
        settleAccumulator = 0f;
        awakeAccumulator = 0f;
    }

    /// <summary>
    /// Copying positions into previousPositions zeroes every particle's carried velocity, so the
    /// next Wake starts from rest instead of resuming old motion.
    /// </summary>
    public void ForceSleep() {
        awake = false;
        settleAccumulator = 0f;
        awakeAccumulator = 0f;
        maxVelocity = 0f;

        if (!IsCreated)
            return;

        NativeArray<Vector3>.Copy(particlePositions, particlePreviousPositions, particleCount);
    }

    /// <summary>
    /// Synchronous path: runs the job on this thread, then does FinishStep's bookkeeping. Returns
    /// false when the island is asleep, frozen, disposed or the per-substep time is not positive.
    /// </summary>
    public bool Step(SolveParams solveParams) {
        IslandStepJob job;
        if (!TryBuildStepJob(solveParams, out job))
            return false;

        job.Run();
        FinishStep(solveParams);
        return true;
    }

    /// <summary>
    /// Schedules one solve step and hands the handle back.
    /// </summary>
    public bool ScheduleStep(SolveParams solveParams, out JobHandle handle) {
        // Unlike Step, this does not call FinishStep; the caller must complete the handle and then
        // call FinishStep, or peak speed, sleep timing and the hash version stay stale.
        handle = default;

        IslandStepJob job;
        if (!TryBuildStepJob(solveParams, out job))
            return false;

        handle = job.Schedule();
        return true;
    }

    /// <summary>Bookkeeping after the step job has completed. Cheap and allocation-free.</summary>
    public void FinishStep(SolveParams solveParams) {
        if (!IsCreated)
            return;

        // Any completed step may have moved particles, so the spatial hash is marked out of date.
        positionsVersion++;

        float peakSpeed = stepResults[0];
        maxVelocity = peakSpeed;
        awakeAccumulator += solveParams.deltaTime;

        if (peakSpeed < solveParams.sleepVelocity)
            settleAccumulator += solveParams.deltaTime;
        else
            settleAccumulator = 0f;

        // Example: settleTime 0.5 with deltaTime 0.02 sleeps after 25 consecutive steps below
        // sleepVelocity. A settleTime, or an unsuspended maxAwakeTime, of 0 or less makes its test
        // pass after the first step.
        bool settled = settleAccumulator >= Mathf.Max(solveParams.settleTime, 0f);

        bool tooLong = !solveParams.suspendAwakeTimeout &&
                       awakeAccumulator >= Mathf.Max(solveParams.maxAwakeTime, 0f);

        if (settled || tooLong)
            ForceSleep();
    }

    /// <summary>
    /// Splits deltaTime evenly over the substeps; the negated test also rejects a NaN step.
    /// </summary>
    private bool TryBuildStepJob(SolveParams solveParams, out IslandStepJob job) {
        job = new IslandStepJob();

        if (!IsCreated || !awake || frozen)
            return false;

        int substeps = Mathf.Max(1, solveParams.substeps);
        float deltaTime = solveParams.deltaTime / substeps;

        if (!(deltaTime > 0f))
            return false;

        // Example: deltaTime 0.02 over 2 substeps gives 0.01, so 1/dt² is 10000 and a
        // stretchCompliance of 0.0001 becomes alpha 1.
        float inverseSquaredDelta = 1f / (deltaTime * deltaTime);
        // A scale of 0 or less falls back to 1 rather than making anchors rigid.
        float anchorScale = solveParams.anchorComplianceScale > 0f ? solveParams.anchorComplianceScale : 1f;

        job.positions = particlePositions;
        job.previousPositions = particlePreviousPositions;
        job.anchors = particleAnchors;
        job.authored = particleAuthored;

        job.pairs = constraintPairs;
        job.restLengths = constraintRestLengths;

        job.batchStarts = batchStarts;
        job.batchCounts = batchCounts;
        job.batchStretchCounts = batchStretchCounts;

        job.anchorLambdas = anchorLambdas;
        job.constraintLambdas = constraintLambdas;

        job.results = stepResults;

        job.particleCount = particleCount;
        job.constraintCount = constraintCount;
        job.batchCount = batchCount;

        job.substeps = substeps;
        job.iterations = Mathf.Max(1, solveParams.iterations);

        job.subDeltaTime = deltaTime;
        // Damping and plasticRate are clamped to 0..1, and negative compliances act as 0.
        job.damping = Mathf.Clamp01(solveParams.velocityDamping);

        // The per-dt^2 conversion happens here once per step instead of once per constraint per iteration.
        job.anchorAlpha = Mathf.Max(solveParams.anchorCompliance, 0f) * anchorScale * inverseSquaredDelta;
        job.stretchAlpha = Mathf.Max(solveParams.stretchCompliance, 0f) * inverseSquaredDelta;
        job.bendAlpha = Mathf.Max(solveParams.bendCompliance, 0f) * inverseSquaredDelta;

        // plasticYield and maximumDamage are passed through unchanged; the job treats a negative
        // yield as 0 and a non-positive damage limit as off.
        job.plasticYield = solveParams.plasticYield;
        job.plasticRate = Mathf.Clamp01(solveParams.plasticRate);
        job.maximumDamage = solveParams.maximumDamage;
        job.applyPlasticity = !solveParams.suspendPlasticity;
        return true;
    }
    // =====================================================================
    // Hit injection
    // =====================================================================

    /// <summary>
    /// Turns an impact into particle motion. Implemented as a velocity change rather than a position
    /// nudge: the previous positions are shifted, so the solver picks the hit up on the next step.
    ///
    /// Reuses the island's own spatial hash, which is only rebuilt when the particles have moved or the
    /// radius differs, so several impacts in one frame share the broad phase.
    /// </summary>
    public bool InjectImpact(Vector3 worldPoint, Vector3 worldNormal, float radius, float speed, float stepTime) {
        if (!IsCreated || meshFilter == null || frozen)
            return false;

        if (!(radius > 0f) || !(speed > 0f) || !(stepTime > 0f))
            return false;

        // Particles live in the mesh's local space, so point and normal are converted with the
        // filter's transform; the radius is used unscaled.
        Transform transform = meshFilter.transform;
        Vector3 localPoint = transform.InverseTransformPoint(worldPoint);
        Vector3 localDirection = transform.InverseTransformDirection(worldNormal);

        float directionMagnitude = localDirection.magnitude;
        if (directionMagnitude < RCCP_DeformationIsland.MINIMUM_PROJECTION_LENGTH)
            return false;

        localDirection /= directionMagnitude;

        // The cell size equals the radius, so every particle within the radius lies in the origin
        // cell or one of its 26 neighbours.
        EnsureSpatialHash(radius);

        // Different cells can hash to the same bucket, so the stamp stops a particle from being
        // pushed twice when one bucket is reached from several of the 27 cells.
        int stamp = NextVisitStamp();
        int mask = hashBucketCount - 1;
        float inverseCell = 1f / hashCellSize;
        float gridRadius = radius;

        float squaredRadius = gridRadius * gridRadius;
        float inverseRadius = 1f / gridRadius;

        int originX = FloorToCell(localPoint.x, inverseCell);
        int originY = FloorToCell(localPoint.y, inverseCell);
        int originZ = FloorToCell(localPoint.z, inverseCell);

        int touched = 0;

        for (int dx = -1; dx <= 1; dx++) {
            for (int dy = -1; dy <= 1; dy++) {
                for (int dz = -1; dz <= 1; dz++) {
                    int bucket = HashCell(originX + dx, originY + dy, originZ + dz) & mask;

                    int start = hashBucketStarts[bucket];
                    int end = hashBucketStarts[bucket + 1];

                    for (int h = start; h < end; h++) {
                        int particle = hashParticleIndices[h];

                        if (hashVisitStamps[particle] == stamp)
                            continue;

                        hashVisitStamps[particle] = stamp;

                        float sqrDistance = (particlePositions[particle] - localPoint).sqrMagnitude;

                        if (sqrDistance > squaredRadius)
                            continue;

                        // Smoothstep falloff from the centre of the impact to its radius.
                        float t = 1f - Mathf.Sqrt(sqrDistance) * inverseRadius;
                        // Example: at the centre weight is 1, at half the radius t is 0.5 and
                        // weight 0.5, and at the edge weight is 0.
                        float weight = t * t * (3f - 2f * t);

                        // Moving the previous position back against the normal makes the next
                        // Integrate carry the particle along it by speed * weight * stepTime,
                        // times damping. Positions are untouched, which is why the hash stays
                        // valid for the next impact.
                        particlePreviousPositions[particle] -= localDirection * (speed * weight * stepTime);
                        touched++;
                    }
                }
            }
        }

        // When no particle lies within range the island is not woken and false is returned.
        if (touched < 1)
            return false;

        Wake();
        return true;
    }
    /// <summary>
    /// Rebuilds only when the hash was never built, particles moved since, or the cell size
    /// changed.
    /// </summary>
    private void EnsureSpatialHash(float cellSize) {
        if (hashBuilt && hashPositionsVersion == positionsVersion && hashCellSize == cellSize)
            return;

        BuildSpatialHash(cellSize);
    }

    /// <summary>
    /// Counting sort in three passes: count particles per bucket, prefix-sum the counts into start
    /// offsets ending in a sentinel, then scatter indices using the starts as write cursors.
    /// Example: counts [2,0,1] give starts [0,2,2,3].
    /// </summary>
    private void BuildSpatialHash(float cellSize) {
        float inverseCell = 1f / cellSize;
        int mask = hashBucketCount - 1;

        for (int b = 0; b < hashBucketCount; b++)
            hashBucketCursors[b] = 0;

        for (int i = 0; i < particleCount; i++)
            hashBucketCursors[BucketOf(particlePositions[i], inverseCell, mask)]++;

        int running = 0;

        for (int b = 0; b < hashBucketCount; b++) {
            hashBucketStarts[b] = running;
            running += hashBucketCursors[b];
        }

        hashBucketStarts[hashBucketCount] = running;

        for (int b = 0; b < hashBucketCount; b++)
            hashBucketCursors[b] = hashBucketStarts[b];

        for (int i = 0; i < particleCount; i++) {
            int bucket = BucketOf(particlePositions[i], inverseCell, mask);
            hashParticleIndices[hashBucketCursors[bucket]++] = i;
        }

        hashCellSize = cellSize;
        hashPositionsVersion = positionsVersion;
        hashBuilt = true;
    }

    /// <summary>
    /// Stamps rise by one per query; near the top of the int range every stamp is cleared and
    /// counting restarts, so an old stamp never equals a new one. Stamps are 0 after allocation and
    /// the first one handed out is 1.
    /// </summary>
    private int NextVisitStamp() {
        if (hashVisitCounter >= int.MaxValue - 1) {
            for (int i = 0; i < particleCount; i++)
                hashVisitStamps[i] = 0;

            hashVisitCounter = 0;
        }

        hashVisitCounter++;
        return hashVisitCounter;
    }

    /// <summary>
    /// Must use the same cell and mask as InjectImpact's query, or particles would be filed in
    /// buckets the query never reads.
    /// </summary>
    private static int BucketOf(Vector3 position, float inverseCell, int mask) {
        return HashCell(
            FloorToCell(position.x, inverseCell),
            FloorToCell(position.y, inverseCell),
            FloorToCell(position.z, inverseCell)) & mask;
    }

    /// <summary>
    /// Mixes the three cell coordinates by multiplying and XOR-ing with wraparound, then clears the
    /// sign bit so the result is non-negative before callers mask it to a bucket.
    /// </summary>
    private static int HashCell(int x, int y, int z) {
        return unchecked(((x * 73856093) ^ (y * 19349663) ^ (z * 83492791)) & 0x7fffffff);
    }

    // =====================================================================
    // Repair
    // =====================================================================

    public void BeginRepair() {
        // Points anchors and rest lengths at the authored shape and wakes the island, so the
        // solver pulls the mesh back over the following steps instead of jumping. Only the first
        // call after the snapshot was cleared saves state, so repeated calls keep the oldest
        // pre-repair shape.
        if (!IsCreated || frozen)
            return;

        if (!hasRepairSnapshot) {
            for (int i = 0; i < particleCount; i++) {
                anchorSnapshot[i] = particleAnchors[i];
                positionSnapshot[i] = particlePositions[i];
            }

            for (int i = 0; i < constraintCount; i++)
                restLengthSnapshot[i] = constraintRestLengths[i];

            hasRepairSnapshot = true;
        }

        for (int i = 0; i < particleCount; i++)
            particleAnchors[i] = particleAuthored[i];

        for (int i = 0; i < constraintCount; i++) {
            ConstraintPair pair = constraintPairs[i];
            constraintRestLengths[i] =
                Vector3.Distance(particleAuthored[pair.particleA], particleAuthored[pair.particleB]);
        }

        Wake();
    }

    /// <summary>
    /// Puts back the anchors, positions and rest lengths saved by BeginRepair; the snapshot is used
    /// once, and ForceSleep then zeroes velocity against the restored positions.
    /// </summary>
    public bool RestoreRepairSnapshot() {
        if (!IsCreated || !hasRepairSnapshot)
            return false;

        for (int i = 0; i < particleCount; i++) {
            particleAnchors[i] = anchorSnapshot[i];
            particlePositions[i] = positionSnapshot[i];
        }

        for (int i = 0; i < constraintCount; i++)
            constraintRestLengths[i] = restLengthSnapshot[i];

        hasRepairSnapshot = false;
        // Positions changed outside a step, so the hash is marked stale.
        positionsVersion++;
        ForceSleep();
        return true;
    }

    /// <summary>
    /// Unlike <see cref="RestoreRepairSnapshot"/>, which returns to the shape saved when the repair began,
    /// this puts the mesh back to its authored shape outright.
    /// </summary>
    public bool SnapToAuthored() {
        if (!IsCreated || frozen)
            return false;

        // Positions, previous positions and anchors all jump to authored at once, leaving no
        // velocity and no pull toward the old shape.
        for (int i = 0; i < particleCount; i++) {
            Vector3 authored = particleAuthored[i];
            particlePositions[i] = authored;
            particlePreviousPositions[i] = authored;
            particleAnchors[i] = authored;
        }

        // Rest lengths also return to authored distances, so the solver holds the authored shape
        // afterwards.
        for (int i = 0; i < constraintCount; i++) {
            ConstraintPair pair = constraintPairs[i];
            constraintRestLengths[i] =
                Vector3.Distance(particleAuthored[pair.particleA], particleAuthored[pair.particleB]);
        }

        hasRepairSnapshot = false;
        positionsVersion++;
        ForceSleep();
        return true;
    }

    /// <summary>
    /// Only clears the flag; the stored arrays stay until the next BeginRepair overwrites them.
    /// </summary>
    public void InvalidateRepairSnapshot() {
        hasRepairSnapshot = false;
    }

    /// <summary>
    /// Frozen islands are not stepped at all, and ignore impacts and repairs.
    /// </summary>
    public void Freeze() {
        // Dropping the snapshot and sleeping leave the island at rest with no pending restore.
        frozen = true;
        hasRepairSnapshot = false;
        ForceSleep();
    }

    public void Unfreeze() {
        // Does not wake the island; the next impact, repair or Wake does.
        frozen = false;
    }

    // =====================================================================
    // Save load
    // =====================================================================

    /// <summary>
    /// Rebinds the particle state to an already-loaded mesh after save load. Topology is left alone;
    /// what is replaced is the geometry it describes.
    /// </summary>
    public bool RebindToLoadedState(Vector3[] authoredVerts, Vector3[] currentVerts) {
        if (!IsCreated || authoredVerts == null || currentVerts == null)
            return false;

        if (authoredVerts.Length != vertexCount || currentVerts.Length != vertexCount)
            return false;

        // Same seam rule as the build path: authored positions for the rest shape, current positions for
        // the starting deformation, accumulated separately per particle.
        int[] counts = new int[Mathf.Max(particleCount, 1)];

        // The existing vertexParticles mapping is kept, so only positions change; counts is
        // scratch reused by both passes.
        SeedParticlesFromVertices(authoredVerts, counts, particleAuthored);
        SeedParticlesFromVertices(currentVerts, counts, particlePositions);

        for (int i = 0; i < particleCount; i++) {
            Vector3 position = particlePositions[i];
            particlePreviousPositions[i] = position;
            particleAnchors[i] = position;
            particleBuildPositions[i] = position;
        }

        for (int v = 0; v < vertexCount; v++)
            vertexBuildPositions[v] = currentVerts[v];

        // Rest lengths come from the loaded current positions, matching the build rule that the
        // starting shape is the rest shape.
        for (int i = 0; i < constraintCount; i++) {
            ConstraintPair pair = constraintPairs[i];
            constraintRestLengths[i] =
                Vector3.Distance(particlePositions[pair.particleA], particlePositions[pair.particleB]);
        }

        hasRepairSnapshot = false;
        positionsVersion++;
        // Particles moved outside a step, so the hash is also marked unbuilt.
        hashBuilt = false;
        ForceSleep();
        return true;
    }

    /// <summary>
    /// Averages the vertices of each particle into destination; a particle with no vertices ends at
    /// zero, and one with a single vertex takes it unchanged.
    /// </summary>
    private void SeedParticlesFromVertices(Vector3[] verts, int[] counts, NativeArray<Vector3> destination) {
        for (int i = 0; i < particleCount; i++) {
            destination[i] = Vector3.zero;
            counts[i] = 0;
        }

        for (int v = 0; v < vertexCount; v++) {
            int particle = vertexParticles[v];
            destination[particle] += verts[v];
            counts[particle]++;
        }

        for (int i = 0; i < particleCount; i++) {
            if (counts[i] > 1)
                destination[i] /= counts[i];
        }
    }

    // =====================================================================
    // Proximity repair targeting
    // =====================================================================

    public bool IsWithinAuthored(float tolerance) {
        // A disposed island counts as within tolerance; otherwise returns false at the first
        // particle further than tolerance from its authored position.
        if (!IsCreated)
            return true;

        float toleranceSquared = tolerance * tolerance;

        for (int i = 0; i < particleCount; i++) {
            Vector3 offset = particlePositions[i] - particleAuthored[i];

            if (offset.sqrMagnitude > toleranceSquared)
                return false;
        }

        return true;
    }

    public float MaxDisplacementFromAuthored() {
        // Returns 0 for a disposed island.
        if (!IsCreated)
            return 0f;

        // Compare squared distances inside the loop and take a single Sqrt at the end.
        float worstSquared = 0f;

        for (int i = 0; i < particleCount; i++) {
            float squared = (particlePositions[i] - particleAuthored[i]).sqrMagnitude;

            if (squared > worstSquared)
                worstSquared = squared;
        }

        return Mathf.Sqrt(worstSquared);
    }
    /// <summary>
    /// Every array is released through SafeDispose, so calling Dispose again does nothing harmful;
    /// jobs using the arrays must have completed first.
    /// </summary>
    public void Dispose() {
        SafeDispose(ref particlePositions);
        SafeDispose(ref particlePreviousPositions);
        SafeDispose(ref particleAnchors);
        SafeDispose(ref particleAuthored);
        SafeDispose(ref particleBuildPositions);
        SafeDispose(ref constraintPairs);
        SafeDispose(ref constraintRestLengths);
        SafeDispose(ref batchStarts);
        SafeDispose(ref batchCounts);
        SafeDispose(ref batchStretchCounts);
        SafeDispose(ref vertexParticles);
        SafeDispose(ref vertexBuildPositions);
        SafeDispose(ref vertexOutput);
        SafeDispose(ref stepResults);
        SafeDispose(ref anchorSnapshot);
        SafeDispose(ref restLengthSnapshot);
        SafeDispose(ref positionSnapshot);
        SafeDispose(ref anchorLambdas);
        SafeDispose(ref constraintLambdas);
        SafeDispose(ref hashBucketStarts);
        SafeDispose(ref hashBucketCursors);
        SafeDispose(ref hashParticleIndices);
        SafeDispose(ref hashVisitStamps);

        awake = false;
        maxVelocity = 0f;
        settleAccumulator = 0f;
        awakeAccumulator = 0f;
        hasRepairSnapshot = false;
        estimatedBytes = 0L;

        hashBuilt = false;
        hashBucketCount = 0;
        hashCellSize = 0f;
        hashPositionsVersion = -1;
    }

    /// <summary>
    /// Sizes every array from the counts set by FinalizeBuild; all use Allocator.Persistent and
    /// live until Dispose.
    /// </summary>
    private void Allocate() {
        particlePositions = new NativeArray<Vector3>(particleCount, Allocator.Persistent);
        particlePreviousPositions = new NativeArray<Vector3>(particleCount, Allocator.Persistent);
        particleAnchors = new NativeArray<Vector3>(particleCount, Allocator.Persistent);
        particleAuthored = new NativeArray<Vector3>(particleCount, Allocator.Persistent);
        particleBuildPositions = new NativeArray<Vector3>(particleCount, Allocator.Persistent);

        // Never hand a native array a length of 0.
        constraintPairs = new NativeArray<ConstraintPair>(Mathf.Max(constraintCount, 1), Allocator.Persistent);
        constraintRestLengths = new NativeArray<float>(Mathf.Max(constraintCount, 1), Allocator.Persistent);

        batchStarts = new NativeArray<int>(Mathf.Max(batchCount, 1), Allocator.Persistent);
        batchCounts = new NativeArray<int>(Mathf.Max(batchCount, 1), Allocator.Persistent);
        batchStretchCounts = new NativeArray<int>(Mathf.Max(batchCount, 1), Allocator.Persistent);

        vertexParticles = new NativeArray<int>(vertexCount, Allocator.Persistent);
        vertexBuildPositions = new NativeArray<Vector3>(vertexCount, Allocator.Persistent);
        vertexOutput = new NativeArray<Vector3>(vertexCount, Allocator.Persistent);

        stepResults = new NativeArray<float>(1, Allocator.Persistent);

        anchorSnapshot = new NativeArray<Vector3>(particleCount, Allocator.Persistent);
        restLengthSnapshot = new NativeArray<float>(Mathf.Max(constraintCount, 1), Allocator.Persistent);
        positionSnapshot = new NativeArray<Vector3>(particleCount, Allocator.Persistent);

        anchorLambdas = new NativeArray<float>(Mathf.Max(particleCount, 1), Allocator.Persistent);
        constraintLambdas = new NativeArray<float>(Mathf.Max(constraintCount, 1), Allocator.Persistent);

        // Bucket count is a power of two so the bucket index is a mask rather than a modulo.
        hashBucketCount = NextPowerOfTwo(Mathf.Clamp(particleCount, MINIMUM_HASH_BUCKETS, MAXIMUM_HASH_BUCKETS));
        // Example: 6000 particles give 8192 buckets; the extra start slot lets bucket b's range
        // always end at starts[b + 1].
        hashBucketStarts = new NativeArray<int>(hashBucketCount + 1, Allocator.Persistent);
        hashBucketCursors = new NativeArray<int>(hashBucketCount, Allocator.Persistent);
        hashParticleIndices = new NativeArray<int>(Mathf.Max(particleCount, 1), Allocator.Persistent);
        hashVisitStamps = new NativeArray<int>(Mathf.Max(particleCount, 1), Allocator.Persistent);

        // The total counts allocated lengths, including the padding to length 1.
        estimatedBytes = SumAllocatedBytes();
    }

    private long SumAllocatedBytes() {
        return
            BytesOf(particlePositions) +
            BytesOf(particlePreviousPositions) +
            BytesOf(particleAnchors) +
            BytesOf(particleAuthored) +
            BytesOf(particleBuildPositions) +
            BytesOf(constraintPairs) +
            BytesOf(constraintRestLengths) +
            BytesOf(batchStarts) +
            BytesOf(batchCounts) +
            BytesOf(batchStretchCounts) +
            BytesOf(vertexParticles) +
            BytesOf(vertexBuildPositions) +
            BytesOf(vertexOutput) +
            BytesOf(stepResults) +
            BytesOf(anchorSnapshot) +
            BytesOf(restLengthSnapshot) +
            BytesOf(positionSnapshot) +
            BytesOf(anchorLambdas) +
            BytesOf(constraintLambdas) +
            BytesOf(hashBucketStarts) +
            BytesOf(hashBucketCursors) +
            BytesOf(hashParticleIndices) +
            BytesOf(hashVisitStamps);
    }

    /// <summary>
    /// The multiply is done in long so large arrays do not overflow int.
    /// </summary>
    private static long BytesOf<T>(NativeArray<T> array) where T : struct {
        if (!array.IsCreated)
            return 0L;

        return (long)array.Length * UnsafeUtility.SizeOf<T>();
    }

    /// <summary>
    /// Smallest power of two at least value, capped at MAXIMUM_HASH_BUCKETS. Example: 1000 gives
    /// 1024, and 1 or less gives 1.
    /// </summary>
    private static int NextPowerOfTwo(int value) {
        int result = 1;
        while (result < value && result < MAXIMUM_HASH_BUCKETS)
            result <<= 1;

        return result;
    }

    /// <summary>
    /// Resetting to default makes IsCreated false, so a second call finds nothing to dispose.
    /// </summary>
    private static void SafeDispose<T>(ref NativeArray<T> array) where T : struct {
        if (array.IsCreated)
            array.Dispose();

        array = default;
    }

    /// <summary>
    /// Counting sort by color with stretch before bend in each color, keeping input order inside
    /// each group. Example: color 0 with 3 stretch and 2 bend and color 1 with 4 stretch give
    /// starts [0,5], counts [5,4], stretch counts [3,4]; color 0's bends land at 3 and 4.
    /// </summary>
    private static void SortConstraintsByColor(List<ConstraintPair> pairs, List<float> restLengths, List<bool> isBend,
        int[] colorOfConstraint, int colorCount, ConstraintPair[] sortedPairs, float[] sortedRestLengths,
        int[] batchStarts, int[] batchCounts, int[] batchStretchCounts) {

        // With no colors or constraints the output arrays are left as allocated, all zero.
        if (colorCount < 1 || pairs.Count < 1)
            return;

        int[] totalCounts = new int[colorCount];
        int[] stretchCounts = new int[colorCount];

        for (int i = 0; i < colorOfConstraint.Length; i++) {
            totalCounts[colorOfConstraint[i]]++;

            if (!isBend[i])
                stretchCounts[colorOfConstraint[i]]++;
        }

        int[] colorStarts = new int[colorCount];
        int offset = 0;

        for (int c = 0; c < colorCount; c++) {
            colorStarts[c] = offset;
            offset += totalCounts[c];
        }

        int[] stretchWrite = new int[colorCount];
        int[] bendWrite = new int[colorCount];

        for (int c = 0; c < colorCount; c++) {
            stretchWrite[c] = colorStarts[c];
            bendWrite[c] = colorStarts[c] + stretchCounts[c];

            batchStarts[c] = colorStarts[c];
            batchCounts[c] = totalCounts[c];
            batchStretchCounts[c] = stretchCounts[c];
        }

        for (int i = 0; i < pairs.Count; i++) {
            int color = colorOfConstraint[i];
            int target;

            if (!isBend[i])
                target = stretchWrite[color]++;
            else
                target = bendWrite[color]++;

            sortedPairs[target] = pairs[i];
            sortedRestLengths[target] = restLengths[i];
        }
    }
    /// <summary>
    /// Greedy weld in vertex order using a grid whose cell size is epsilon; returns the particle
    /// count and fills vertexToParticle.
    /// </summary>
    private static int WeldVertices(Vector3[] verts, float epsilon, int[] vertexToParticle) {
        int verticesCount = verts.Length;
        float inverseEpsilon = 1f / epsilon;
        float epsilonSquared = epsilon * epsilon;

        Dictionary<CellKey, List<int>> cellToParticles = new Dictionary<CellKey, List<int>>(verticesCount);
        List<Vector3> particlePositions = new List<Vector3>(verticesCount);

        for (int v = 0; v < verticesCount; v++) {
            Vector3 position = verts[v];

            int cellX = FloorToCell(position.x, inverseEpsilon);
            int cellY = FloorToCell(position.y, inverseEpsilon);
            int cellZ = FloorToCell(position.z, inverseEpsilon);

            int matched = -1;

            // Any particle within epsilon lies in one of the 27 surrounding cells; the search
            // stops at the first match.
            for (int dx = -1; dx <= 1 && matched < 0; dx++) {
                for (int dy = -1; dy <= 1 && matched < 0; dy++) {
                    for (int dz = -1; dz <= 1 && matched < 0; dz++) {
                        if (!cellToParticles.TryGetValue(new CellKey(cellX + dx, cellY + dy, cellZ + dz),
                                out List<int> candidates)) continue;

                        for (int j = 0; j < candidates.Count; j++) {
                            int candidate = candidates[j];

                            if ((particlePositions[candidate] - position).sqrMagnitude <= epsilonSquared) {
                                matched = candidate;
                                break;
                            }
                        }
                    }
                }
            }

            // A new particle takes this vertex's position as its representative and is filed under
            // this vertex's cell; later vertices are compared to that representative, so welding
            // does not chain along a line of close vertices.
            if (matched < 0) {
                matched = particlePositions.Count;
                particlePositions.Add(position);

                CellKey owner = new CellKey(cellX, cellY, cellZ);

                if (!cellToParticles.TryGetValue(owner, out List<int> ownerParticles)) {
                    ownerParticles = new List<int>(4);
                    cellToParticles[owner] = ownerParticles;
                }

                ownerParticles.Add(matched);
            }

            vertexToParticle[v] = matched;
        }

        return particlePositions.Count;
    }

    /// <summary>
    /// Scales by the inverse cell size and floors; the double clamp keeps the result within int
    /// range.
    /// </summary>
    private static int FloorToCell(float value, float inverseCell) {
        double scaled = (double)value * inverseCell;

        // Clamp so an out-of-range vertex cannot overflow the cell index.
        if (scaled > 1000000000.0)
            scaled = 1000000000.0;
        else if (scaled < -1000000000.0)
            scaled = -1000000000.0;

        return (int)System.Math.Floor(scaled);
    }

    /// <summary>
    /// Merges particles by a uniform grid over their bounding box, choosing the finest resolution
    /// along the longest edge whose occupied cell count fits maxParticles; returns the cluster
    /// count.
    /// </summary>
    private static int BuildDecimationClusters(Vector3[] positions, int count, int maxParticles, int[] clusterOfParticle) {
        Vector3 minimum = positions[0];
        Vector3 maximum = positions[0];

        for (int i = 1; i < count; i++) {
            minimum = Vector3.Min(minimum, positions[i]);
            maximum = Vector3.Max(maximum, positions[i]);
        }

        Vector3 extent = maximum - minimum;
        float longestEdge = Mathf.Max(extent.x, Mathf.Max(extent.y, extent.z));

        // All points at one spot collapse into a single cluster.
        if (longestEdge <= 0.000001f) {
            for (int i = 0; i < count; i++)
                clusterOfParticle[i] = 0;

            return 1;
        }

        // Doubling search for a lower bound, then a bisection between feasible and infeasible
        // resolutions. The highest feasible resolution keeps the most detail within the particle budget.
        int low = 1;
        int high = 2;

        // Example: if resolutions up to 64 fit the budget but 128 does not, low ends at 64 and
        // high at 128, and the bisection finds the largest fitting value between them. The
        // resolution never exceeds 2048.
        while (high <= 2048 && CountOccupiedCells(positions, count, minimum, longestEdge, high) <= maxParticles) {
            low = high;
            high *= 2;
        }

        int feasible = low;
        int infeasible = Mathf.Min(high, 2049);

        while (feasible + 1 < infeasible) {
            int candidate = feasible + (infeasible - feasible) / 2;

            if (CountOccupiedCells(positions, count, minimum, longestEdge, candidate) <= maxParticles)
                feasible = candidate;
            else
                infeasible = candidate;
        }

        // Cluster ids are assigned in first-seen order, so they are dense from 0 to the returned
        // count minus 1.
        float inverseCell = feasible / longestEdge;
        Dictionary<CellKey, int> cellToCluster = new Dictionary<CellKey, int>(Mathf.Min(maxParticles, count));

        for (int i = 0; i < count; i++) {
            Vector3 relative = positions[i] - minimum;

            CellKey key = new CellKey(
                FloorToCell(relative.x, inverseCell),
                FloorToCell(relative.y, inverseCell),
                FloorToCell(relative.z, inverseCell));

            if (!cellToCluster.TryGetValue(key, out int cluster)) {
                cluster = cellToCluster.Count;
                cellToCluster[key] = cluster;
            }

            clusterOfParticle[i] = cluster;
        }

        return cellToCluster.Count;
    }

    /// <summary>
    /// Counts distinct grid cells holding at least one particle at the given resolution; used as
    /// the feasibility test for the search.
    /// </summary>
    private static int CountOccupiedCells(Vector3[] positions, int count, Vector3 minimum, float longestEdge, int resolution) {
        float inverseCell = resolution / longestEdge;
        HashSet<CellKey> cells = new HashSet<CellKey>();

        for (int i = 0; i < count; i++) {
            Vector3 relative = positions[i] - minimum;

            cells.Add(new CellKey(
                FloorToCell(relative.x, inverseCell),
                FloorToCell(relative.y, inverseCell),
                FloorToCell(relative.z, inverseCell)));
        }

        return cells.Count;
    }

    /// <summary>
    /// Averages each particle's vertices; particles with no vertices stay at zero and single-vertex
    /// particles are not divided.
    /// </summary>
    private static Vector3[] AccumulateCentroids(Vector3[] verts, int[] vertexToParticle, int particleCount) {
        Vector3[] centroids = new Vector3[particleCount];
        int[] counts = new int[particleCount];

        for (int v = 0; v < verts.Length; v++) {
            int particle = vertexToParticle[v];
            centroids[particle] += verts[v];
            counts[particle]++;
        }

        for (int i = 0; i < particleCount; i++) {
            if (counts[i] > 1)
                centroids[i] /= counts[i];
        }

        return centroids;
    }

    /// <summary>
    /// Produces one stretch pair per distinct triangle edge and one bend pair per hinge, with
    /// pairIsBend parallel to pairs.
    /// </summary>
    private static void BuildConstraints(int[][] submeshTriangles, int[] vertexToParticle, int vertexCount,
        List<ConstraintPair> pairs, List<bool> pairIsBend) {

        // Pool the indices of every submesh first, so hinges are also found across submesh borders.
        List<int> pooledIndices = new List<int>();
        for (int s = 0; s < submeshTriangles.Length; s++)
            pooledIndices.AddRange(submeshTriangles[s]);

        HashSet<long> pairSet = new HashSet<long>();
        Dictionary<long, int> edgeOpposites = new Dictionary<long, int>(pooledIndices.Count);

        // Indices are read three at a time across the pooled list, and a triangle with any index
        // outside 0..vertexCount-1 is skipped.
        for (int t = 0; t + 2 < pooledIndices.Count; t += 3) {
            int v0 = pooledIndices[t];
            int v1 = pooledIndices[t + 1];
            int v2 = pooledIndices[t + 2];

            if (v0 < 0 || v1 < 0 || v2 < 0 || v0 >= vertexCount || v1 >= vertexCount || v2 >= vertexCount)
                continue;

            int p0 = vertexToParticle[v0];
            int p1 = vertexToParticle[v1];
            int p2 = vertexToParticle[v2];

            // Edges collapsed onto one particle by welding or decimation are dropped inside
            // TryAddPair, and the shared pairSet keeps each particle pair once across all
            // triangles.
            TryAddPair(pairs, pairIsBend, pairSet, p0, p1, false);
            TryAddPair(pairs, pairIsBend, pairSet, p1, p2, false);
            TryAddPair(pairs, pairIsBend, pairSet, p2, p0, false);

            // Each edge records the opposite particle of its first incident triangle. The second occurrence
            // becomes a hinge. Shared-edge-only adjacency means no bend constraints leak across dangling
            // or intentionally disconnected mesh seams.
            TryAddBend(pairs, pairIsBend, pairSet, edgeOpposites, p0, p1, p2);
            TryAddBend(pairs, pairIsBend, pairSet, edgeOpposites, p1, p2, p0);
            TryAddBend(pairs, pairIsBend, pairSet, edgeOpposites, p2, p0, p1);
        }
    }

    /// <summary>
    /// Puts the smaller index in the high 32 bits and the larger in the low bits, so (a,b) and
    /// (b,a) give the same key.
    /// </summary>
    private static long EdgeKey(int a, int b) {
        int lo = a < b ? a : b;
        int hi = a < b ? b : a;
        return ((long)lo << 32) | (uint)hi;
    }

    /// <summary>
    /// Because stretch and bend share pairSet, whichever kind reaches a particle pair first keeps
    /// it; a hinge whose opposite particles are already joined by an edge adds nothing.
    /// </summary>
    private static void TryAddPair(List<ConstraintPair> pairs, List<bool> pairIsBend, HashSet<long> pairSet,
        int a, int b, bool isBend) {

        if (a == b)
            return;

        if (!pairSet.Add(EdgeKey(a, b)))
            return;

        pairs.Add(new ConstraintPair { particleA = a, particleB = b });
        pairIsBend.Add(isBend);
    }

    /// <summary>
    /// Skips degenerate triangles whose corners collapsed onto the same particle.
    /// </summary>
    private static void TryAddBend(List<ConstraintPair> pairs, List<bool> pairIsBend, HashSet<long> pairSet,
        Dictionary<long, int> edgeOpposites, int edgeA, int edgeB, int opposite) {

        if (edgeA == edgeB || opposite == edgeA || opposite == edgeB)
            return;

        long key = EdgeKey(edgeA, edgeB);

        if (!edgeOpposites.TryGetValue(key, out int firstOpposite)) {
            edgeOpposites[key] = opposite;
            return;
        }

        // -1 marks "already paired" so a third triangle on this edge cannot create a second hinge.
        if (firstOpposite < 0)
            return;

        edgeOpposites[key] = -1;

        // Two triangles with the same opposite particle form no hinge.
        if (firstOpposite != opposite)
            TryAddPair(pairs, pairIsBend, pairSet, firstOpposite, opposite, true);
    }

    /// <summary>
    /// Greedy edge coloring: each particle keeps a bitmask of colors used by its constraints, and
    /// each constraint takes the lowest color free at both ends, so no two constraints of one color
    /// share a particle. Example: maxDegree 6 gives capacity 12 and one 64-bit word per particle.
    /// </summary>
    private static int ColorConstraints(List<ConstraintPair> pairs, int particleCount, int[] colorOfConstraint) {
        if (pairs.Count < 1 || particleCount < 1)
            return 0;

        int[] degree = new int[particleCount];

        for (int i = 0; i < pairs.Count; i++) {
            degree[pairs[i].particleA]++;
            degree[pairs[i].particleB]++;
        }

        int maxDegree = 1;

        for (int i = 0; i < particleCount; i++) {
            if (degree[i] > maxDegree)
                maxDegree = degree[i];
        }

        // The greedy algorithm always succeeds within 2 * maxDegree colors.
        int colorCapacity = Mathf.Max(2 * maxDegree, 1);
        int words = (colorCapacity + 63) / 64;

        // Row-major bit table: particle p owns words [p * words, p * words + words).
        ulong[] usedColors = new ulong[particleCount * words];
        int colorsUsed = 0;

        for (int i = 0; i < pairs.Count; i++) {
            int particleA = pairs[i].particleA;
            int particleB = pairs[i].particleB;

            int color = 0;

            while (color < colorCapacity && (IsColorUsed(usedColors, words, particleA, color) ||
                                             IsColorUsed(usedColors, words, particleB, color)))
                color++;

            // Cannot happen given the bound above; kept as a guard.
            if (color >= colorCapacity)
                color = colorCapacity - 1;

            MarkColorUsed(usedColors, words, particleA, color);
            MarkColorUsed(usedColors, words, particleB, color);

            colorOfConstraint[i] = color;

            if (color + 1 > colorsUsed)
                colorsUsed = color + 1;
        }

        // Highest color used plus 1, which becomes the batch count.
        return colorsUsed;
    }

    /// <summary>
    /// Word is color &gt;&gt; 6 and bit is color &amp; 63; example: color 70 is bit 6 of the
    /// particle's second word.
    /// </summary>
    private static bool IsColorUsed(ulong[] mask, int words, int particle, int color) {
        return (mask[particle * words + (color >> 6)] & (1UL << (color & 63))) != 0UL;
    }

    private static void MarkColorUsed(ulong[] mask, int words, int particle, int color) {
        mask[particle * words + (color >> 6)] |= 1UL << (color & 63);
    }

    /// <summary>
    /// Integer grid coordinates used as dictionary and set keys for the welding and decimation
    /// grids.
    /// </summary>
    private struct CellKey : IEquatable<CellKey> {
        public int x;
        public int y;
        public int z;

        public CellKey(int x, int y, int z) {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public bool Equals(CellKey other) {
            return x == other.x && y == other.y && z == other.z;
        }

        public override bool Equals(object obj) {
            return obj is CellKey && Equals((CellKey)obj);
        }

        /// <summary>
        /// Mixes the three coordinates so equal keys always give equal hashes.
        /// </summary>
        public override int GetHashCode() {
            return x * 73856093 ^ y * 19349663 ^ z * 83492791;
        }
    }

    /// <summary>
    /// Two particle indices; EdgeKey ignores their order, while projection moves A along A minus B
    /// and B the opposite way.
    /// </summary>
    public struct ConstraintPair {
        public int particleA;
        public int particleB;
    }

    /// <summary>
    /// Per-step settings read by TryBuildStepJob and FinishStep; deltaTime is the whole step, split
    /// evenly across substeps, and the compliances are converted per substep.
    /// </summary>
    public struct SolveParams {
        public float deltaTime;
        public int substeps;
        public int iterations;
        public float velocityDamping;
        public float anchorCompliance;
        public float anchorComplianceScale;
        public float stretchCompliance;
        public float bendCompliance;
        public float plasticYield;
        public float plasticRate;
        public float maximumDamage;
        /// <summary>
        /// Used only by FinishStep to decide when the island goes back to sleep.
        /// </summary>
        public float sleepVelocity;
        public float settleTime;
        public float maxAwakeTime;
        /// <summary>
        /// suspendPlasticity skips ApplyPlasticity, and suspendAwakeTimeout disables the
        /// maxAwakeTime test.
        /// </summary>
        public bool suspendPlasticity;
        public bool suspendAwakeTimeout;
    }
}
