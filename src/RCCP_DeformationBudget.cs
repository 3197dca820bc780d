using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// A global per-frame wall-time budget for deformation solving, shared by ALL vehicles.
///
/// Per-frame flow:
///   1. Each vehicle calls <see cref="TickIfNeeded"/>, which recomputes the allocation ONCE per physics
///      frame (the first vehicle to call pays for the recompute; the rest reuse the result).
///   2. Each vehicle then asks <see cref="GetTier"/> for its assigned tier and solves at that fidelity.
///
/// Allocation policy (ranked demotion with hysteresis and exemptions):
///   - The player's own vehicle is exempt — it stays at <see cref="RCCP_DeformationTier.Full"/> unless it
///     was dormant, in which case it resumes at Legacy.
///   - Every other vehicle with awake particles is scored by view frustum, proximity and impact recency,
///     then given the highest tier that still fits the remaining budget in rank order. Demotion is
///     immediate; recovery by one tier needs headroom under 75% of the budget and a short dwell.
///   - When island memory exceeds the cap, an off-screen Legacy vehicle that has stayed there for at
///     least 5 seconds releases its baked islands
///     (<see cref="RCCP_DeformationSolver.ReleaseIslandsForMemoryBudget"/>) and becomes Dormant.
///
/// Cost model: <c>cost(tier) = (fixedOverheadMs + marginalCostPerParticleMs × awakeParticles)
/// × tierCostMultiplier[tier]</c>. The Legacy and Dormant tiers carry no solver cost.
/// Both model constants start from seeds and are calibrated online from Full-tier solve samples
/// reported through <see cref="SubmitSolveSample"/>.
///
/// The impact-recency term: each registered vehicle's <see cref="RCCP_DeformationSolver.LastImpactEnergy"/>
/// is tracked and the time it last changed is stamped; the score adds a bonus that decays linearly to zero
/// over 2 s, so a vehicle that was just hit holds a higher tier than one that settled long ago.
///
/// Registration: <see cref="RCCP_DeformationSolver"/> components call <see cref="Register"/> and
/// <see cref="Deregister"/>. The scene <c>RCCP_SceneManager</c> is probed for the player's vehicle
/// (1-sec throttled); until it is found, every vehicle is ranked with no exemption.
/// </summary>
public static class RCCP_DeformationBudget {

	// Per-tier cost multipliers (Full, Softened, Legacy, Dormant).
	private static readonly float[] TierCostMultiplier = new float[] { 1f, 0.368f, 0f, 0f };

	// Calibrated cost model, seeded from typical solver cost and calibrated online toward measured
	// Full-tier solves, clamped so fixed ∈ [0, 5] ms, marginal ∈ [0.000002, 0.005] ms.
	private static float fixedOverheadMs = SeedFixedOverheadMs;
	private static float marginalCostPerParticleMs = SeedMarginalCostPerParticleMs;

	/// <summary>Test / fixture override for <see cref="RCCP_Settings.deformationBudgetMs"/>. Use
	/// <see cref="SetBudgetOverride"/> with a negative value to clear.</summary>
	private static float budgetOverrideMs = -1f;

	/// <summary>
	/// MEMORY ceiling for baked deformation islands, in mebibytes, across all vehicles. &lt;0 = defer to
	/// <see cref="RCCP_Settings.deformationMemoryCapMB"/>; 0 = uncapped. When non-zero,
	/// <see cref="RunMemoryPass"/> releases dormant off-screen Legacy vehicles until the summed island bytes
	/// reported by each vehicle through <see cref="RCCP_DeformationSolver.EstimatedIslandBytes"/> fits the ceiling.
	/// Exempt and on-screen vehicles are never released.
	/// </summary>
	private static float memoryCapOverrideMB = -1f;

	/// <summary>
	/// Global enable override. null = defer to <see cref="RCCP_Settings.deformationBudgetEnabled"/>.
	/// </summary>
	private static bool? enabledOverride = null;

	/// <summary>
	/// Set of registered <see cref="RCCP_DeformationSolver"/> components. Destroyed entries are removed
	/// at the start of each <see cref="Recompute"/>.
	/// </summary>
	private static readonly List<RCCP_DeformationSolver> registered = new List<RCCP_DeformationSolver>(16);

	/// <summary>
	/// Most-recent tier state for each registered solver. The instrumentation reads this dictionary as the
	/// source of truth.
	/// </summary>
	private static readonly Dictionary<RCCP_DeformationSolver, TierState> tiers = new Dictionary<RCCP_DeformationSolver, TierState>(16);

	private enum TierReasonKind {
		Disabled = 0,
		ExemptPlayer = 1,
		RepairFloored = 2,
		RankedOnScreen = 3,
		RankedOffScreen = 4,
		MemoryCap = 5,
	}

	private struct TierState {
		public RCCP_DeformationTier tier;
		public float since;
		public TierReasonKind reason;
		public int rank;
		public int rankTotal;

		// Last-seen LastImpactEnergy from the solver and the Time.fixedTime when it changed last.
		// Drives the recency bonus in Recompute().
		public float lastImpactEnergy;
		public float lastImpactTime;

		// Bytes freed by the last memory-cap release; 0 when the islands are not released.
		// The recovery pass checks that these bytes fit back under the ceiling before restoring the vehicle.
		public long releasedBytes;
	}

	/// <summary>
	/// Live enabled state. Override beats settings, settings beats hard-off default.
	/// </summary>
	public static bool IsEnabled {
		get {
			if (enabledOverride.HasValue) return enabledOverride.Value;
			var settings = RCCP_Settings.Instance;
			return settings != null && settings.deformationBudgetEnabled;
		}
	}

	/// <summary>Number of solver components currently registered.</summary>
	public static int RegisteredCount { get { return registered.Count; } }

	/// <summary>Last frame's awake-island count. Snapshot read for instrumentation.</summary>
	public static int AwakeIslandCount { get { return awakeIslandCount; } }

	/// <summary>Last frame's awake-particle count. Snapshot read for instrumentation.</summary>
	public static int AwakeParticleCount { get { return awakeParticleCount; } }

	/// <summary>
	/// Last measured solve cost (ms) reported via <see cref="SubmitSolveSample"/>. Snapshot read
	/// for instrumentation.
	/// </summary>
	public static float LastMeasuredSolveMs { get { return lastMeasuredSolveMs; } }

	/// <summary>Effective per-frame budget (after test override). For instrumentation.</summary>
	public static float EffectiveBudgetMs {
		get {
			if (budgetOverrideMs >= 0f) return budgetOverrideMs;
			var settings = RCCP_Settings.Instance;
			return settings != null ? settings.deformationBudgetMs : 6f;
		}
	}

	/// <summary>Effective memory ceiling in bytes. 0 = uncapped. For instrumentation.</summary>
	public static long MemoryCapBytes {
		get {
			float mb;
			if (memoryCapOverrideMB >= 0f) mb = memoryCapOverrideMB;
			else {
				var settings = RCCP_Settings.Instance;
				mb = settings != null ? settings.deformationMemoryCapMB : 0f;
			}
			return mb <= 0f ? 0L : (long)(mb * 1024f * 1024f);
		}
	}

	/// <summary>Last measured total island bytes across all vehicles. Snapshot read for instrumentation.</summary>
	public static long TotalIslandBytes { get { return totalIslandBytes; } }

	/// <summary>True when island memory is still over the cap after the last memory pass.</summary>
	public static bool OverMemoryCapWithNothingToRelease {
		get {
			var cap = MemoryCapBytes;
			return cap > 0 && totalIslandBytes > cap;
		}
	}

	/// <summary>
	/// True if the last tick's assigned cost was over budget while every awake non-exempt vehicle was
	/// already at its lowest allowed tier. Used by instrumentation to surface "scenario too hot".
	/// </summary>
	public static bool OverBudgetWithNothingToDemote { get { return overBudgetWithNothingToDemote; } }

	/// <summary>
	/// True when the player's exempt vehicle alone exceeds the frame budget. Cannot degrade it — by
	/// design — so it's reported as a known soft constraint.
	/// </summary>
	public static bool ExemptCostExceedsBudget { get { return exemptCostExceedsBudget; } }

	/// <summary>Calibrated model constants — exposed for instrumentation/test, not for tuning UI.</summary>
	public static float FixedOverheadMs { get { return fixedOverheadMs; } }

	/// <summary>Calibrated model constants — exposed for instrumentation/test, not for tuning UI.</summary>
	public static float MarginalCostPerParticleMs { get { return marginalCostPerParticleMs; } }

	/// <summary>Number of vehicles currently assigned the given tier. Cheap O(1) read of an internal counter
	/// rebuilt during <see cref="Recompute"/>.</summary>
	public static int TierCount(RCCP_DeformationTier tier) {
		var idx = (int)tier;
		if (idx < 0 || idx >= tierCounts.Length) return 0;
		return tierCounts[idx];
	}

	private static readonly int[] tierCounts = new int[4];

	/// <summary>Number of tier-state entries currently tracked. Test accessor — used to assert that
	/// deregistration actually prunes the tier dictionary instead of leaking entries.
	/// Not part of the gameplay surface.</summary>
	internal static int TrackedTierEntryCount { get { return tiers.Count; } }

	// Scratch buffers for the most recent allocation. Reused across frames so the per-tick
	// recompute doesn't allocate; resized lazily if more vehicles register.
	private static RCCP_DeformationCandidate[] candidateScratch = new RCCP_DeformationCandidate[32];
	private static RCCP_DeformationTier[] resultScratch = new RCCP_DeformationTier[32];

	// Scratch index buffer for the ranked-sort pass. Sorts an index array rather than the candidate
	// structs themselves.
	private static int[] rankScratch = new int[32];

	// Per-tick recompute gate. -1f sentinel makes the first Recompute() run unconditionally; thereafter
	// we gate on Time.fixedTime so the first vehicle to reach the call this physics frame recomputes
	// the allocation and the rest reuse it.
	private static float lastRecomputeTime = -1f;

	// Lazy probe of RCCP_SceneManager on a 1-sec cadence so scene transitions don't pay for a per-frame
	// FindAnyObjectByType. -1f sentinel keeps the first probe firing unconditionally.
	private static float nextSceneManagerProbeTime = -1f;
	private static RCCP_SceneManager sceneManager;
	private const float SceneManagerProbeIntervalSeconds = 1f;

	// Recovery hysteresis: a vehicle moves up one tier only when the budget used so far plus the
	// better tier's cost stays under 75% of the budget and it has held its tier for the dwell time.
	private const float PromoteFraction = 0.75f;
	private const float PromoteDwellSeconds = 0.5f;
	private const int GreedyFloorTier = 2;  // RCCP_DeformationTier.Legacy

	// Memory-cap windows. A Legacy vehicle that has held its tier for at least DormantDwellSeconds is a
	// candidate for the memory-cap release. A released vehicle recovers only while the restored bytes fit
	// under MemoryReleaseFraction of the cap, at most once per MemoryReleaseIntervalSeconds.
	private const float DormantDwellSeconds = 5f;
	private const float MemoryReleaseFraction = 0.75f;
	private const float MemoryReleaseIntervalSeconds = 1f;
	private static float nextMemoryReleaseTime = -1f;

	// Scoring constants. The on-screen bonus dominates the proximity term, and the recency bonus is
	// bounded so a fresh hit on an off-screen vehicle cannot outrank an on-screen one.
	private const float OnScreenScoreBonus = 1000f;
	private const float ProximityScoreScale = 1000f;
	private const float MaxRecencyBonus = 10f;
	private const float RecencyWindowSeconds = 2f;
	internal const float VehicleBoundsExtentMeters = 3f;

	// Frustum planes scratch — reused every Recompute() so the planes are computed once per physics frame
	// instead of once per candidate per tick.
	private static readonly Plane[] frustumPlanes = new Plane[6];

	// Model-cost constants.
	private const float SeedFixedOverheadMs = 1.2f;
	private const float SeedMarginalCostPerParticleMs = 0.00027f;
	private const float MinMarginalCostPerParticleMs = 0.000002f; // floor: 2 ns/particle (very fast path)
	private const float MaxMarginalCostPerParticleMs = 0.005f;   // ceiling: 5 µs/particle (pathological path)
	private const float MinFixedOverheadMs = 0f;
	private const float MaxFixedOverheadMs = 5f;
	private const int CalibrationParticleFloor = 500;            // skip calibration below this particle count (noise)
	private const float CalibrationSmoothing = 0.02f;            // exponential forgetting factor (≈ 50-sample window)
	private const float CalibrationMinSamples = 8f;              // forgetting-factor sum below this -> too noisy to trust
	private const float MinRelativeXVariance = 1e-3f;            // particle-count spread below this -> slope not trusted

	// Online least-squares on the model t = fixedOverheadMs + marginalCostPerParticleMs · N.
	// Five sufficient statistics with multiplicative forgetting let the model track long-term drift
	// without per-frame allocation.
	private static float sN = 0f;
	private static float sX = 0f;
	private static float sY = 0f;
	private static float sXX = 0f;
	private static float sXY = 0f;

	// Last measured total cost (ms) reported by SubmitSolveSample. Snapshot for instrumentation.
	private static float lastMeasuredSolveMs = 0f;

	// Per-frame indicators read by the instrumentation snapshot row.
	private static int awakeIslandCount = 0;
	private static int awakeParticleCount = 0;
	private static bool overBudgetWithNothingToDemote = false;
	private static bool exemptCostExceedsBudget = false;

	// Summed island bytes from the last memory pass, and the per-frame build-slot pool reset in Recompute.
	private static long totalIslandBytes = 0L;
	private static int buildSlotsRemaining = 0;

	/// <summary>
	/// Add a solver to the budget's tracking set.
	/// Idempotent — re-adding an already-registered solver is a no-op.
	/// </summary>
	public static void Register(RCCP_DeformationSolver solver) {
		if (solver == null) return;
		if (registered.Contains(solver)) return;
		registered.Add(solver);
	}

	/// <summary>
	/// Remove a solver from tracking. Idempotent — removing an unregistered solver is a no-op.
	/// Cleans up the per-solver tier entry so the dictionary doesn't leak across scene unloads.
	/// </summary>
	public static void Deregister(RCCP_DeformationSolver solver) {
		if (solver == null) return;
		registered.Remove(solver);
		tiers.Remove(solver);
	}

	/// <summary>
	/// Last assigned tier for this solver. Defaults to Full for not-yet-registered or budget-disabled
	/// solvers.
	/// </summary>
	public static RCCP_DeformationTier GetTier(RCCP_DeformationSolver solver) {
		if (solver != null && tiers.TryGetValue(solver, out var state)) return state.tier;
		return RCCP_DeformationTier.Full;
	}

	/// <summary>
	/// Why this solver is at the tier it is at — exposed for instrumentation.
	/// </summary>
	public static string GetTierReason(RCCP_DeformationSolver solver) {
		if (!IsEnabled) return "budget disabled";
		if (solver == null || !tiers.TryGetValue(solver, out var t)) return "not registered";
		switch (t.reason) {
			case TierReasonKind.ExemptPlayer: return "player vehicle — never degraded";
			case TierReasonKind.RepairFloored: return "repair in flight — floored at softened";
			case TierReasonKind.MemoryCap: return "memory cap — islands released";
			case TierReasonKind.RankedOffScreen: return "rank " + t.rank + " of " + t.rankTotal + ", off screen";
			case TierReasonKind.RankedOnScreen: return "rank " + t.rank + " of " + t.rankTotal + ", on screen";
		}
		return "budget disabled";
	}

	/// <summary>
	/// Idempotent per physics frame: the first caller this frame recomputes the allocation, every later
	/// caller is a no-op. Safe to call from each vehicle's FixedUpdate — the recompute happens exactly
	/// once per Time.fixedTime, regardless of vehicle count or FixedUpdate dispatch order.
	/// </summary>
	public static void TickIfNeeded() {
		float now = Time.fixedTime;
		if (now <= lastRecomputeTime) return;
		lastRecomputeTime = now;
		Recompute();
	}

	/// <summary>Force-recompute, irrespective of the per-frame gate. Test/instrumentation entry only —
	/// production callers go through <see cref="TickIfNeeded"/>.</summary>
	internal static void RecomputeNow() {
		Recompute();
	}

	/// <summary>
	/// Claim up to <paramref name="requested"/> build slots from the current per-frame pool.
	/// Returns how many slots were granted (0..requested). The pool is refilled at the start of every
	/// recompute, so it is exact within a physics frame.
	///
	/// When <see cref="RCCP_Settings.deformationBuildBudget"/> is 0 (unlimited), returns
	/// <paramref name="requested"/> unchanged without touching the counter.
	/// </summary>
	public static int TryClaimBuildSlots(int requested) {
		if (requested <= 0) return 0;
		var settings = RCCP_Settings.Instance;
		if (settings == null || settings.deformationBuildBudget <= 0) return requested;
		// Sync the per-frame pool before granting slots.
		TickIfNeeded();
		int granted = Mathf.Min(requested, buildSlotsRemaining);
		buildSlotsRemaining -= granted;
		return granted;
	}

	/// <summary>Test/tuning override for the per-frame budget. Pass &lt;0f to clear.</summary>
	public static void SetBudgetOverride(float milliseconds) {
		budgetOverrideMs = milliseconds < 0f ? -1f : milliseconds;
	}

	/// <summary>Test/tuning override for the island-memory ceiling, in mebibytes. Pass &lt;0f to clear.
	/// 0 means uncapped. Use this to exercise the memory-cap release path.</summary>
	public static void SetMemoryCapOverride(float megabytes) {
		memoryCapOverrideMB = megabytes < 0f ? -1f : megabytes;
	}

	/// <summary>Test/harness override for the global enable flag. Pass null to clear.</summary>
	public static void SetEnabledOverride(bool? enabled) {
		enabledOverride = enabled;
	}

	/// <summary>
	/// Per-solve cost telemetry, with the measured wall time, the awake-particle count, and the tier.
	///
	/// Two responsibilities:
	///   1. <b>Snapshot</b>: stash the latest measured cost so <see cref="LastMeasuredSolveMs"/> can
	///      surface it for instrumentation.
	///   2. <b>Calibration</b>: Full-tier samples with enough particles and a plausible cost feed the
	///      online least-squares fit of <see cref="FixedOverheadMs"/> and <see cref="MarginalCostPerParticleMs"/>.
	/// </summary>
	public static void SubmitSolveSample(float milliseconds, int awakeParticles, RCCP_DeformationTier tier) {
		lastMeasuredSolveMs = milliseconds;
		if (tier != RCCP_DeformationTier.Full) return;
		if (awakeParticles < CalibrationParticleFloor || !(milliseconds > 0f)) return;
		// Reject outliers above the most pessimistic model (stalls, hitches).
		if (milliseconds > MaxFixedOverheadMs + MaxMarginalCostPerParticleMs * awakeParticles) return;

		float keep = 1f - CalibrationSmoothing;
		float x = awakeParticles;
		float y = milliseconds;
		sN = sN * keep + 1f;
		sX = sX * keep + x;
		sY = sY * keep + y;
		sXX = sXX * keep + x * x;
		sXY = sXY * keep + x * y;

		float meanX = sX / sN;
		float scale = sN * sN * meanX * meanX;
		float det = sN * sXX - sX * sX;
		if (det <= scale * MinRelativeXVariance || sN < CalibrationMinSamples) return;

		float slope = (sN * sXY - sX * sY) / det;
		float intercept = (sY - slope * sX) / sN;
		marginalCostPerParticleMs = Mathf.Clamp(slope, MinMarginalCostPerParticleMs, MaxMarginalCostPerParticleMs);
		fixedOverheadMs = Mathf.Clamp(intercept, MinFixedOverheadMs, MaxFixedOverheadMs);
	}

	/// <summary>
	/// Cost model: <c>(fixedOverheadMs + marginalCostPerParticleMs × awakeParticles) × tierCostMultiplier[tier]</c>.
	/// </summary>
	internal static float CandidateCostMs(int awakeParticles, RCCP_DeformationTier tier, float fixedOverheadMs, float marginalCostPerParticleMs) {
		if (awakeParticles <= 0) return 0f;
		var tierIdx = (int)tier;
		if (tierIdx < 0 || tierIdx >= TierCostMultiplier.Length) return 0f;
		return (fixedOverheadMs + marginalCostPerParticleMs * awakeParticles) * TierCostMultiplier[tierIdx];
	}

	/// <summary>
	/// Score-ranked allocation under a per-frame cost budget. Exempt vehicles are charged at Full
	/// (or Legacy when resuming from Dormant). Non-exempt vehicles with awake particles are ranked by score
	/// descending and each gets the highest tier that fits the remaining budget, with hysteresis on
	/// recovery. Sleeping vehicles keep Legacy/Dormant or fall back to Full without consuming budget.
	///
	/// <paramref name="budgetMs"/> is supplied by the caller so this function stays pure and
	/// fixture-testable.
	///
	/// Candidates are sorted by a stable comparison so vehicles at the same score keep their
	/// registration order.
	/// </summary>
	internal static void Allocate(RCCP_DeformationCandidate[] candidates, int count, float budgetMs, float fixedOverheadMs, float marginalCostPerParticleMs, RCCP_DeformationTier[] results) {
		if (candidates == null || results == null || count <= 0) return;
		if (count > candidates.Length) count = candidates.Length;
		if (count > results.Length) count = results.Length;

		// Stamp every result to Full first.
		for (int i = 0; i < count; i++) results[i] = RCCP_DeformationTier.Full;

		float budgetLeft = budgetMs;

		// Pass 1 — exempt vehicles are Full (Legacy when resuming from Dormant); charged against budget.
		for (int i = 0; i < count; i++) {
			if (!candidates[i].exempt) continue;
			var tier = candidates[i].currentTier == RCCP_DeformationTier.Dormant
				? RCCP_DeformationTier.Legacy
				: RCCP_DeformationTier.Full;
			results[i] = tier;
			budgetLeft -= CandidateCostMs(candidates[i].awakeParticles, tier, fixedOverheadMs, marginalCostPerParticleMs);
		}

		// Pass 2 — sleeping vehicles keep Legacy/Dormant, otherwise Full, without budget cost.
		for (int i = 0; i < count; i++) {
			if (candidates[i].exempt) continue;
			if (candidates[i].awakeParticles > 0) continue;
			results[i] = candidates[i].currentTier > RCCP_DeformationTier.Softened ? candidates[i].currentTier : RCCP_DeformationTier.Full;
		}

		// Pass 3 — build the ranked candidate list (non-exempt vehicles WITH awake particles only).
		if (rankScratch.Length < count) {
			var newSize = rankScratch.Length < 1 ? 1 : rankScratch.Length;
			while (newSize < count) newSize *= 2;
			rankScratch = new int[newSize];
		}
		int rankCount = 0;
		for (int i = 0; i < count; i++) {
			if (candidates[i].exempt) continue;
			if (candidates[i].awakeParticles <= 0) continue;
			rankScratch[rankCount++] = i;
		}

		// Stable insertion sort by descending score — count is tiny and stability keeps
		// equal-score vehicles in registration order.
		for (int i = 1; i < rankCount; i++) {
			int heldIdx = rankScratch[i];
			float heldScore = candidates[heldIdx].score;
			int j = i - 1;
			while (j >= 0 && candidates[rankScratch[j]].score < heldScore) {
				rankScratch[j + 1] = rankScratch[j];
				j--;
			}
			rankScratch[j + 1] = heldIdx;
		}

		// Pass 4 — walk the ranked list and assign the highest tier that fits the remaining budget, with
		// hysteresis: demotion (tier got worse) is immediate; recovery moves up one tier only when the
		// budget used so far plus that tier's cost stays under 75% of the budget and the vehicle has
		// held its tier for the dwell time.
		for (int r = 0; r < rankCount; r++) {
			int idx = rankScratch[r];
			int awakeP = candidates[idx].awakeParticles;

			int budgetTierIdx = (int)RCCP_DeformationTier.Legacy;
			for (int candidateTierIdx = 0; candidateTierIdx <= (int)RCCP_DeformationTier.Legacy; candidateTierIdx++) {
				if (CandidateCostMs(awakeP, (RCCP_DeformationTier)candidateTierIdx, fixedOverheadMs, marginalCostPerParticleMs) <= budgetLeft) {
					budgetTierIdx = candidateTierIdx;
					break;
				}
			}

			var tierIdx = (int)candidates[idx].currentTier;
			int assignedIdx;
			if (budgetTierIdx > tierIdx) {
				assignedIdx = budgetTierIdx; // demote: immediate downgrade
			} else if (budgetTierIdx < tierIdx) {
				float promoteCost = CandidateCostMs(awakeP, (RCCP_DeformationTier)(tierIdx - 1), fixedOverheadMs, marginalCostPerParticleMs);
				bool promoteFits = (budgetMs - budgetLeft) + promoteCost <= budgetMs * PromoteFraction;
				bool promoteDwellSatisfied = candidates[idx].secondsAtCurrentTier >= PromoteDwellSeconds;
				assignedIdx = (promoteFits && promoteDwellSatisfied) ? tierIdx - 1 : tierIdx;
			} else {
				assignedIdx = tierIdx;
			}

			results[idx] = (RCCP_DeformationTier)assignedIdx;
			budgetLeft -= CandidateCostMs(awakeP, (RCCP_DeformationTier)assignedIdx, fixedOverheadMs, marginalCostPerParticleMs);
		}

		// Pass 5 — with headroom under 75% of the budget, lift the best-scoring sleeping Legacy vehicle
		// that has held its tier for the dwell time back to Softened.
		if (budgetMs - budgetLeft <= budgetMs * PromoteFraction) {
			int floorIdx = -1;
			float floorScore = 0f;
			for (int i = 0; i < count; i++) {
				if (candidates[i].exempt) continue;
				if (candidates[i].awakeParticles > 0) continue;
				if (candidates[i].currentTier != RCCP_DeformationTier.Legacy) continue;
				if (candidates[i].secondsAtCurrentTier < PromoteDwellSeconds) continue;
				if (floorIdx < 0 || candidates[i].score > floorScore) {
					floorIdx = i;
					floorScore = candidates[i].score;
				}
			}
			if (floorIdx >= 0) results[floorIdx] = RCCP_DeformationTier.Softened;
		}
	}

	/// <summary>
	/// Refreshes the registered solver set, scores every vehicle, runs <see cref="Allocate"/>, applies
	/// the chosen tiers to the tier table, updates the instrumentation counters, and runs the
	/// island-memory pass.
	/// </summary>
	private static void Recompute() {
		var settings = RCCP_Settings.Instance;

		// Frame-start reset of build-slot pool (deformationBuildBudget is read each Recompute).
		buildSlotsRemaining = settings != null ? settings.deformationBuildBudget : 0;

		// Frame-start reset of the per-frame counters.
		awakeIslandCount = 0;
		awakeParticleCount = 0;
		overBudgetWithNothingToDemote = false;
		exemptCostExceedsBudget = false;
		totalIslandBytes = 0L;
		for (int c = 0; c < tierCounts.Length; c++) tierCounts[c] = 0;

		if (registered.Count == 0) return;

		// Compact the registered set in-place: drop destroyed entries.
		for (int i = registered.Count - 1; i >= 0; i--) {
			var s = registered[i];
			if (s == null) {
				tiers.Remove(s);
				registered.RemoveAt(i);
			}
		}

		int count = registered.Count;
		if (count == 0) return;

		if (candidateScratch.Length < count) {
			candidateScratch = new RCCP_DeformationCandidate[Mathf.NextPowerOfTwo(count)];
			resultScratch = new RCCP_DeformationTier[Mathf.NextPowerOfTwo(count)];
		}

		float now = Time.fixedTime;
		float budget = EffectiveBudgetMs;

		// Budget disabled: every vehicle solves at Full.
		if (!IsEnabled) {
			for (int i = 0; i < count; i++) {
				var solver = registered[i];
				if (tiers.TryGetValue(solver, out var disabledState)) {
					if (disabledState.tier != RCCP_DeformationTier.Full) {
						disabledState.tier = RCCP_DeformationTier.Full;
						disabledState.since = now;
					}
					disabledState.reason = TierReasonKind.Disabled;
					disabledState.releasedBytes = 0;
					tiers[solver] = disabledState;
				}
			}
			tierCounts[(int)RCCP_DeformationTier.Full] = count;
			return;
		}

		// Resolve the player's vehicle once per call (cached + 1-sec throttled). Null until the scene
		// manager has found one.
		var scene = ResolveSceneManager(now);
		var playerVehicle = scene != null ? scene.activePlayerVehicle : null;

		// Without a camera every vehicle counts as on-screen at distance 0.
		var camera = scene != null ? scene.activeMainCamera : null;
		bool hasCamera = camera != null;
		Vector3 cameraPosition = hasCamera ? camera.transform.position : Vector3.zero;
		if (hasCamera) {
			GeometryUtility.CalculateFrustumPlanes(camera, frustumPlanes);
		}

		// ---------- Pass 1 — candidate score + exempt tagging ----------
		//
		// Impact-trigger hook: track per-vehicle lastImpactEnergy and lastImpactTime.
		// When a vehicle's solver reports a new energy (including 0 after settle), we stamp
		// lastImpactTime = now so the recency bonus tracks the LATEST impact, not the
		// biggest one. A newly tracked vehicle starts with lastImpactTime = now.
		int nonExemptCount = 0;
		for (int i = 0; i < count; i++) {
			var solver = registered[i];

			if (!tiers.TryGetValue(solver, out var tierState)) {
				tierState = new TierState {
					tier = RCCP_DeformationTier.Full,
					since = now,
					lastImpactEnergy = solver.LastImpactEnergy,
					lastImpactTime = now,
				};
			}

			float currentImpact = solver.LastImpactEnergy;
			if (currentImpact != tierState.lastImpactEnergy) {
				tierState.lastImpactEnergy = currentImpact;
				tierState.lastImpactTime = now;
			}
			tiers[solver] = tierState;

			var car = solver.CarController;
			var rb = car != null ? car.Rigid : null;
			Vector3 position = rb != null ? rb.worldCenterOfMass : solver.transform.position;

			bool exempt = car != null && playerVehicle != null && car == playerVehicle;
			Bounds bounds = new Bounds(position, Vector3.one * (VehicleBoundsExtentMeters * 2f));
			bool onScreen = !hasCamera || GeometryUtility.TestPlanesAABB(frustumPlanes, bounds);
			float distance = hasCamera ? Vector3.Distance(cameraPosition, position) : 0f;

			// Score: on-screen bonus + proximity + impact recency decaying to zero over the recency window.
			float sinceImpact = now - tierState.lastImpactTime;
			float recencyBonus = MaxRecencyBonus * (1f - Mathf.Clamp01(sinceImpact / RecencyWindowSeconds));

			candidateScratch[i] = new RCCP_DeformationCandidate {
				awakeParticles = solver.AwakeParticleCount,
				currentTier = tierState.tier,
				secondsAtCurrentTier = now - tierState.since,
				exempt = exempt,
				onScreen = onScreen,
				score = (onScreen ? OnScreenScoreBonus : 0f) + ProximityScoreScale / (1f + distance) + recencyBonus,
			};

			awakeParticleCount += candidateScratch[i].awakeParticles;
			awakeIslandCount += solver.AwakeIslandCount;
			if (!exempt) nonExemptCount++;
		}

		// Pass 2 — run the score-ranked allocation under the per-frame budget.
		Allocate(candidateScratch, count, budget, fixedOverheadMs, marginalCostPerParticleMs, resultScratch);

		// Pass 3 — apply chosen tiers, record reasons and ranks, update counters.
		float assignedCost = 0f;
		float exemptCost = 0f;
		int eligibleCount = 0;
		int halfTiedOrBelowCount = 0;
		for (int i = 0; i < count; i++) {
			var solver = registered[i];
			var tier = resultScratch[i];

			TierReasonKind reason = candidateScratch[i].exempt ? TierReasonKind.ExemptPlayer
				: candidateScratch[i].onScreen ? TierReasonKind.RankedOnScreen
				: TierReasonKind.RankedOffScreen;

			if (solver.IsRepairing && tier > RCCP_DeformationTier.Softened) {
				// Repair is floored at Softened — never throttle the rebuild below it.
				tier = RCCP_DeformationTier.Softened;
				reason = TierReasonKind.RepairFloored;
			}

			int rank = 0;
			if (!candidateScratch[i].exempt) {
				rank = 1;
				for (int j = 0; j < count; j++) {
					if (j == i || candidateScratch[j].exempt) continue;
					if (candidateScratch[j].score > candidateScratch[i].score) rank++;
				}
			}

			if (tiers.TryGetValue(solver, out var tierState)) {
				if (tierState.tier != tier) {
					tierState.tier = tier;
					tierState.since = now;
				}
				// Only the memory pass puts a vehicle to Dormant, and that stays its reason while it sleeps.
				tierState.reason = tier == RCCP_DeformationTier.Dormant ? TierReasonKind.MemoryCap : reason;
				tierState.rank = rank;
				tierState.rankTotal = nonExemptCount;
				tiers[solver] = tierState;
			}

			var idx = (int)tier;
			if (idx >= 0 && idx < tierCounts.Length) tierCounts[idx]++;

			assignedCost += CandidateCostMs(candidateScratch[i].awakeParticles, tier, fixedOverheadMs, marginalCostPerParticleMs);
			if (candidateScratch[i].exempt) {
				exemptCost += CandidateCostMs(candidateScratch[i].awakeParticles, RCCP_DeformationTier.Full, fixedOverheadMs, marginalCostPerParticleMs);
			} else if (candidateScratch[i].awakeParticles > 0) {
				eligibleCount++;
				// Repairing vehicles are floored at softened, so softened is already their bottom.
				int tierCap = solver.IsRepairing ? (int)RCCP_DeformationTier.Softened : (int)RCCP_DeformationTier.Legacy;
				if ((int)tier >= tierCap) halfTiedOrBelowCount++;
			}
		}

		exemptCostExceedsBudget = exemptCost > budget;
		overBudgetWithNothingToDemote = assignedCost > budget && eligibleCount > 0
			&& eligibleCount == halfTiedOrBelowCount;

		// Pass 4 — island memory-pressure pass.
		RunMemoryPass(now, count);
	}

	/// <summary>
	/// Memory-pressure relief pass.
	///
	/// <para><b>Release:</b> while total island bytes exceed the cap, pick an eligible vehicle
	/// (not exempt, not on-screen, Legacy for at least <see cref="DormantDwellSeconds"/>, islands built
	/// and non-empty), preferring vehicles without frozen islands and then the longest dwell, and call
	/// <see cref="RCCP_DeformationSolver.ReleaseIslandsForMemoryBudget"/>. The vehicle becomes Dormant.</para>
	/// <para><b>Recovery:</b> at most once per <see cref="MemoryReleaseIntervalSeconds"/>, the longest
	/// dormant vehicle whose released bytes fit under 75% of the cap returns to Legacy.</para>
	/// </summary>
	private static void RunMemoryPass(float now, int count) {
		if (!IsEnabled) { totalIslandBytes = 0L; return; }

		// Never enumerate past the scratch buffers Recompute filled this frame.
		if (count > registered.Count) count = registered.Count;

		// Sum reported island bytes for this frame.
		long totalBytes = 0;
		for (int i = 0; i < count; i++) {
			if (registered[i] != null) totalBytes += registered[i].EstimatedIslandBytes;
		}

		long memCap = MemoryCapBytes;
		while (memCap > 0 && totalBytes > memCap) {
			int victim = -1;
			float victimDwell = 0f;
			bool victimFrozen = true;
			for (int i = 0; i < count; i++) {
				var solver = registered[i];
				if (solver == null) continue;
				if (candidateScratch[i].exempt) continue;
				// An on-screen vehicle's islands are never released.
				if (candidateScratch[i].onScreen) continue;
				if (!tiers.TryGetValue(solver, out var t) || t.tier != RCCP_DeformationTier.Legacy) continue;
				float dwell = now - t.since;
				if (dwell < DormantDwellSeconds) continue;
				if (!solver.IslandsBuilt || solver.EstimatedIslandBytes <= 0) continue;
				bool frozen = solver.FrozenIslandCount > 0;
				if (victim < 0
					|| (!frozen && victimFrozen)
					|| (frozen == victimFrozen && dwell > victimDwell)) {
					victim = i;
					victimDwell = dwell;
					victimFrozen = frozen;
				}
			}

			if (victim < 0) {
				break; // no eligible candidate; cap unreachable right now
			}

			var releaseSolver = registered[victim];
			long released = releaseSolver.EstimatedIslandBytes;
			releaseSolver.ReleaseIslandsForMemoryBudget();
			totalBytes -= released - releaseSolver.EstimatedIslandBytes;
			if (tiers.TryGetValue(releaseSolver, out var t2)) {
				ChangeTierCount(t2.tier, RCCP_DeformationTier.Dormant);
				t2.tier = RCCP_DeformationTier.Dormant;
				t2.since = now;
				t2.reason = TierReasonKind.MemoryCap;
				t2.releasedBytes = released;
				tiers[releaseSolver] = t2;
			}
		}

		// Recovery phase — Dormant → Legacy when freed headroom allows.
		if (now >= nextMemoryReleaseTime) {
			long recoverCeiling = memCap > 0 ? (long)(memCap * MemoryReleaseFraction) : long.MaxValue;
			int victim = -1;
			float victimDwell = 0f;
			for (int i = 0; i < count; i++) {
				var solver = registered[i];
				if (solver == null) continue;
				if (!tiers.TryGetValue(solver, out var t)) continue;
				if (t.tier != RCCP_DeformationTier.Dormant) continue;
				float dwell = now - t.since;
				if (dwell < DormantDwellSeconds) continue;
				if (totalBytes + t.releasedBytes > recoverCeiling) continue;
				if (victim < 0 || dwell > victimDwell) {
					victim = i;
					victimDwell = dwell;
				}
			}
			if (victim >= 0) {
				var solver = registered[victim];
				if (tiers.TryGetValue(solver, out var t)) {
					ChangeTierCount(t.tier, RCCP_DeformationTier.Legacy);
					t.tier = RCCP_DeformationTier.Legacy;
					t.since = now;
					t.releasedBytes = 0;
					t.reason = candidateScratch[victim].onScreen ? TierReasonKind.RankedOnScreen : TierReasonKind.RankedOffScreen;
					tiers[solver] = t;
				}
				nextMemoryReleaseTime = now + MemoryReleaseIntervalSeconds;
			}
		}

		totalIslandBytes = totalBytes;
	}

	private static void ChangeTierCount(RCCP_DeformationTier from, RCCP_DeformationTier to) {
		var fromIdx = (int)from; var toIdx = (int)to;
		if (fromIdx >= 0 && fromIdx < tierCounts.Length && tierCounts[fromIdx] > 0) tierCounts[fromIdx]--;
		if (toIdx >= 0 && toIdx < tierCounts.Length) tierCounts[toIdx]++;
	}

	private static RCCP_SceneManager ResolveSceneManager(float now) {
		if (sceneManager != null) return sceneManager;
		if (now < nextSceneManagerProbeTime) return null;
		nextSceneManagerProbeTime = now + SceneManagerProbeIntervalSeconds;
		sceneManager = Object.FindAnyObjectByType<RCCP_SceneManager>();
		return sceneManager;
	}

	[RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
	private static void ResetStatics() {
		registered.Clear();
		tiers.Clear();
		lastRecomputeTime = -1f;
		budgetOverrideMs = -1f;
		memoryCapOverrideMB = -1f;
		enabledOverride = null;
		lastMeasuredSolveMs = 0f;
		totalIslandBytes = 0L;
		buildSlotsRemaining = 0;
		nextMemoryReleaseTime = -1f;
		sceneManager = null;
		nextSceneManagerProbeTime = -1f;

		// Reset calibration to seeded defaults so test fixtures that depend on specific model constants see
		// a known starting point regardless of execution order.
		sN = 0f;
		sX = 0f;
		sY = 0f;
		sXX = 0f;
		sXY = 0f;
		fixedOverheadMs = SeedFixedOverheadMs;
		marginalCostPerParticleMs = SeedMarginalCostPerParticleMs;
		awakeIslandCount = 0;
		awakeParticleCount = 0;
		overBudgetWithNothingToDemote = false;
		exemptCostExceedsBudget = false;
		for (int i = 0; i < tierCounts.Length; i++) tierCounts[i] = 0;
	}
}
