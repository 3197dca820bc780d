using System;
using UnityEngine;

/// <summary>
/// Collision damage of a vehicle. A hit dents the body meshes around the contact (or hands the
/// hit to the vehicle's <see cref="RCCP_DeformationSolver"/> when that owns the meshes), pushes
/// nearby wheels out of place and lowers the health of the zone it lands on. A repair puts
/// meshes, wheels and zones back as authored.
/// </summary>
[DisallowMultipleComponent]
public class RCCP_Damage : RCCP_Component {

    /// <summary>
    /// The vertices of one mesh, indexed like <see cref="meshFilters"/>.
    /// </summary>
    [Serializable]
    public class OriginalMeshVerts {

        /// <summary>
        /// Vertex positions in the mesh's own space.
        /// </summary>
        public Vector3[] meshVerts;

    }

    /// <summary>
    /// Where one wheel sits, in the vehicle's space. Indexed like
    /// <see cref="RCCP_CarController.AllWheelColliders"/>.
    /// </summary>
    [Serializable]
    public class OriginalWheelPos {

        /// <summary>
        /// Position of the wheel in the vehicle's local space.
        /// </summary>
        public Vector3 wheelPosition;

    }

    /// <summary>
    /// The body meshes that take dents. Collected from the vehicle's children when left empty,
    /// skipping the wheels.
    /// </summary>
    [Tooltip("The body meshes that take dents. Collected from the vehicle's children when left empty, skipping the wheels.")]
    public MeshFilter[] meshFilters;

    /// <summary>
    /// The authored vertices of each mesh, indexed like <see cref="meshFilters"/>.
    /// </summary>
    [HideInInspector]
    public OriginalMeshVerts[] originalMeshData;

    /// <summary>
    /// The current (dented) vertices of each mesh, indexed like <see cref="meshFilters"/>. The
    /// deformation solver writes into these arrays too.
    /// </summary>
    [HideInInspector]
    public OriginalMeshVerts[] damagedMeshData;

    /// <summary>
    /// The authored wheel positions, indexed like the vehicle's wheels.
    /// </summary>
    [HideInInspector]
    public OriginalWheelPos[] originalWheelData;

    /// <summary>
    /// The current (pushed) wheel positions, indexed like the vehicle's wheels.
    /// </summary>
    [HideInInspector]
    public OriginalWheelPos[] damagedWheelData;

    /// <summary>
    /// Dent the meshes on impacts.
    /// </summary>
    [Tooltip("Dent the meshes on impacts.")]
    public bool meshDeformation = true;

    /// <summary>
    /// Furthest a vertex or a wheel may be pushed from where it was authored, in meters.
    /// </summary>
    [Tooltip("Furthest a vertex or a wheel may be pushed from where it was authored, in meters.")]
    public float maximumDamage = 0.75f;

    /// <summary>
    /// Radius around the contact point that a hit dents, in meters.
    /// </summary>
    [Tooltip("Radius around the contact point that a hit dents, in meters.")]
    public float deformationRadius = 0.75f;

    /// <summary>
    /// Recalculate the normals of a dented mesh.
    /// </summary>
    [Tooltip("Recalculate the normals of a dented mesh.")]
    public bool recalculateNormals = true;

    /// <summary>
    /// Recalculate the bounds of a dented mesh.
    /// </summary>
    [Tooltip("Recalculate the bounds of a dented mesh.")]
    public bool recalculateBounds = true;

    /// <summary>
    /// A vertex closer than this to where it was authored counts as undamaged, in meters.
    /// </summary>
    [Tooltip("A vertex closer than this to where it was authored counts as undamaged, in meters.")]
    public float minimumVertDistanceForDamagedMesh = 0.002f;

    /// <summary>
    /// Keep a health for each zone of the body (front, rear, left, right).
    /// </summary>
    [Tooltip("Keep a health for each zone of the body (front, rear, left, right).")]
    public bool trackZoneHealth = true;

    /// <summary>
    /// Set to true to repair the vehicle. It is cleared when the repair starts.
    /// </summary>
    [Tooltip("Set to true to repair the vehicle. It is cleared when the repair starts.")]
    public bool repairNow = false;

    /// <summary>
    /// True while the vehicle is intact (repaired and not hit since).
    /// </summary>
    public bool repaired = true;

    /// <summary>
    /// True once a hit has dented or pushed something, until the next repair.
    /// </summary>
    public bool deformed = false;

    /// <summary>
    /// Goes up by one on every hit that damages the vehicle and on every repair.
    /// </summary>
    public int DamageStamp { get; private set; }

    /// <summary>
    /// True while a repair runs through the deformation solver's spring-back.
    /// </summary>
    public bool RepairPending { get; private set; }

    /// <summary>Impacts slower than this (m/s) leave no damage.</summary>
    private const float MinimumImpactSpeed = 2f;

    /// <summary>Dent depth per m/s of impact speed, in meters.</summary>
    private const float DentDepthPerSpeed = 0.02f;

    /// <summary>Wheels within this many deformation radii of the contact are pushed.</summary>
    private const float WheelReachInRadii = 2f;

    private readonly float[] zoneDamage = new float[4];
    private RCCP_WheelCollider[] damageWheels;
    private Bounds bodyBounds = new Bounds(Vector3.zero, Vector3.one * 2f);
    private RCCP_DeformationSolver repairingSolver;
    private float repairStartTime;

    public override void Awake() {

        base.Awake();

        CollectMeshes();
        CollectWheels();

    }

    public override void Start() {

        base.Start();

        // A vehicle built part by part may have had no meshes or wheels yet when it woke.
        if (meshFilters == null || meshFilters.Length == 0 || originalMeshData == null || originalMeshData.Length != meshFilters.Length)
            CollectMeshes();

        if (damageWheels == null || CarController == null || damageWheels.Length != CarController.AllWheelColliders.Length)
            CollectWheels();

    }

    public override void OnDisable() {

        base.OnDisable();

        // A spring-back that is cut short goes back to the dents it started from.
        if (RepairPending) {

            RepairPending = false;

            if (repairingSolver != null)
                repairingSolver.RestoreRepairSnapshot();

            repairingSolver = null;

        }

    }

    private void Update() {

        if (repairNow && !RepairPending)
            StartRepair();

        if (!RepairPending)
            return;

        RCCP_DeformationSolver solver = repairingSolver;

        bool settled = solver == null || !solver.IsRepairing || !solver.OwnsMeshes;
        bool timedOut = solver != null && Time.realtimeSinceStartup - repairStartTime >= solver.repairSettleTimeout;

        if (settled || timedOut)
            FinishRepair();

    }

    /// <summary>
    /// Takes a hit on the vehicle. The car controller calls it from its collision message.
    /// </summary>
    public void OnCollision(Collision collision) {

        if (!enabled || collision == null || collision.contactCount < 1)
            return;

        if (originalMeshData == null || meshFilters == null || originalMeshData.Length != meshFilters.Length)
            CollectMeshes();

        if (damageWheels == null || CarController == null || damageWheels.Length != CarController.AllWheelColliders.Length)
            CollectWheels();

        float impactSpeed = collision.relativeVelocity.magnitude;

        if (impactSpeed <= 0f && CarController != null && CarController.Rigid != null && CarController.Rigid.mass > 0f)
            impactSpeed = collision.impulse.magnitude / CarController.Rigid.mass;

        if (impactSpeed < MinimumImpactSpeed)
            return;

        float depth = Mathf.Min(impactSpeed * DentDepthPerSpeed, Mathf.Max(maximumDamage, 0f));

        if (depth <= 0f)
            return;

        RCCP_DeformationSolver solver = CarController != null ? CarController.DeformationSolver : null;

        if (solver != null && !solver.enabled)
            solver = null;

        bool solverOwnsMeshes = solver != null && solver.OwnsMeshes;

        for (int c = 0; c < collision.contactCount; c++) {

            ContactPoint contact = collision.GetContact(c);

            // The contact normal points into this vehicle: the way the body gets pushed.
            Vector3 direction = contact.normal;

            if (direction.sqrMagnitude < 1e-8f)
                direction = collision.relativeVelocity;

            if (direction.sqrMagnitude < 1e-8f)
                continue;

            direction = direction.normalized;

            if (meshDeformation) {

                // The solver hears of every hit, so its budget knows the vehicle was struck; it
                // only shapes the meshes while it owns them.
                if (solver != null)
                    solver.InjectImpact(contact.point, direction, impactSpeed);

                if (!solverOwnsMeshes)
                    DentMeshes(contact.point, direction, depth);

            }

            PushWheels(contact.point, direction, depth);
            DamageZone(contact.point, depth);

        }

        deformed = true;
        repaired = false;
        DamageStamp++;

    }

    /// <summary>
    /// Health of a zone of the body, 1 when undamaged down to 0. Always 1 while
    /// <see cref="trackZoneHealth"/> is off.
    /// </summary>
    public float GetZoneHealth(RCCP_DamageZone zone) {

        if (!trackZoneHealth)
            return 1f;

        return 1f - zoneDamage[(int)zone];

    }

    /// <summary>
    /// How damaged the whole vehicle is, 0 (intact) to 1: the mean damage of its zones.
    /// </summary>
    public float GetOverallDamageRatio() {

        float sum = 0f;

        for (int i = 0; i < zoneDamage.Length; i++)
            sum += zoneDamage[i];

        return Mathf.Clamp01(sum / zoneDamage.Length);

    }

    /// <summary>
    /// How far the wheel at this index (as in <see cref="RCCP_CarController.AllWheelColliders"/>)
    /// was pushed from where it was authored, in meters.
    /// </summary>
    public float GetWheelDamageOffset(int index) {

        if (originalWheelData == null || damagedWheelData == null || index < 0 || index >= originalWheelData.Length || index >= damagedWheelData.Length)
            return 0f;

        return Vector3.Distance(damagedWheelData[index].wheelPosition, originalWheelData[index].wheelPosition);

    }

    /// <summary>
    /// Recalculates the normals of a dented mesh (the mesh at this index of <see cref="meshFilters"/>).
    /// </summary>
    public void RecalculateMeshNormals(Mesh mesh, int index) {

        if (mesh == null)
            return;

        mesh.RecalculateNormals();

    }

    /// <summary>
    /// Reads the body meshes, giving each filter its own mesh so dents stay on this vehicle.
    /// </summary>
    private void CollectMeshes() {

        if (meshFilters == null || meshFilters.Length == 0) {

            Transform root = CarController != null ? CarController.transform : transform;
            MeshFilter[] found = root.GetComponentsInChildren<MeshFilter>(true);
            System.Collections.Generic.List<MeshFilter> body = new System.Collections.Generic.List<MeshFilter>();

            for (int i = 0; i < found.Length; i++) {

                if (found[i] != null && found[i].sharedMesh != null && !IsWheel(found[i].transform))
                    body.Add(found[i]);

            }

            meshFilters = body.ToArray();

        }

        originalMeshData = new OriginalMeshVerts[meshFilters.Length];
        damagedMeshData = new OriginalMeshVerts[meshFilters.Length];

        bool boundsSet = false;
        Transform vehicle = CarController != null ? CarController.transform : transform;

        for (int i = 0; i < meshFilters.Length; i++) {

            originalMeshData[i] = new OriginalMeshVerts();
            damagedMeshData[i] = new OriginalMeshVerts();

            if (meshFilters[i] == null || meshFilters[i].sharedMesh == null)
                continue;

            Mesh mesh = meshFilters[i].mesh;
            Vector3[] verts = mesh.vertices;

            originalMeshData[i].meshVerts = verts;
            damagedMeshData[i].meshVerts = (Vector3[])verts.Clone();

            // The body's box in the vehicle's space decides which zone a hit lands on.
            for (int v = 0; v < verts.Length; v++) {

                Vector3 local = vehicle.InverseTransformPoint(meshFilters[i].transform.TransformPoint(verts[v]));

                if (!boundsSet) {
                    bodyBounds = new Bounds(local, Vector3.zero);
                    boundsSet = true;
                } else {
                    bodyBounds.Encapsulate(local);
                }

            }

        }

    }

    /// <summary>
    /// Records where each wheel sits, in the vehicle's space.
    /// </summary>
    private void CollectWheels() {

        if (CarController == null) {
            damageWheels = null;
            return;
        }

        damageWheels = CarController.AllWheelColliders;
        originalWheelData = new OriginalWheelPos[damageWheels.Length];
        damagedWheelData = new OriginalWheelPos[damageWheels.Length];

        for (int i = 0; i < damageWheels.Length; i++) {

            Vector3 local = damageWheels[i] != null ? CarController.transform.InverseTransformPoint(damageWheels[i].transform.position) : Vector3.zero;

            originalWheelData[i] = new OriginalWheelPos { wheelPosition = local };
            damagedWheelData[i] = new OriginalWheelPos { wheelPosition = local };

        }

    }

    private bool IsWheel(Transform t) {

        if (t.GetComponentInParent<RCCP_WheelCollider>(true) != null)
            return true;

        if (CarController == null)
            return false;

        RCCP_WheelCollider[] wheels = CarController.AllWheelColliders;

        for (int i = 0; i < wheels.Length; i++) {

            if (wheels[i] != null && wheels[i].wheelModel != null && (t == wheels[i].wheelModel || t.IsChildOf(wheels[i].wheelModel)))
                return true;

        }

        return false;

    }

    /// <summary>
    /// Moves the vertices near a world point along the impact, fading out to the edge of
    /// <see cref="deformationRadius"/>, never further than <see cref="maximumDamage"/> from
    /// where they were authored.
    /// </summary>
    private void DentMeshes(Vector3 worldPoint, Vector3 worldDirection, float depth) {

        if (meshFilters == null || originalMeshData == null || damagedMeshData == null || deformationRadius <= 0f)
            return;

        for (int i = 0; i < meshFilters.Length; i++) {

            MeshFilter meshFilter = meshFilters[i];

            if (meshFilter == null || !meshFilter.gameObject.activeInHierarchy || i >= damagedMeshData.Length)
                continue;

            Vector3[] original = originalMeshData[i].meshVerts;
            Vector3[] damaged = damagedMeshData[i].meshVerts;
            Mesh mesh = meshFilter.sharedMesh;

            if (original == null || damaged == null || mesh == null || original.Length != damaged.Length)
                continue;

            Transform t = meshFilter.transform;
            Vector3 scale = t.lossyScale;
            float unit = Mathf.Max(Mathf.Abs(scale.x), Mathf.Max(Mathf.Abs(scale.y), Mathf.Abs(scale.z)));

            if (unit <= 0f)
                continue;

            Vector3 localPoint = t.InverseTransformPoint(worldPoint);
            Vector3 localDirection = t.InverseTransformDirection(worldDirection).normalized;
            float localRadius = deformationRadius / unit;
            float localDepth = depth / unit;
            float localMaximum = maximumDamage / unit;
            bool changed = false;

            for (int v = 0; v < damaged.Length; v++) {

                float distance = Vector3.Distance(damaged[v], localPoint);

                if (distance >= localRadius)
                    continue;

                float falloff = 1f - distance / localRadius;
                Vector3 moved = damaged[v] + localDirection * (localDepth * falloff * falloff);

                damaged[v] = original[v] + Vector3.ClampMagnitude(moved - original[v], localMaximum);
                changed = true;

            }

            if (!changed)
                continue;

            mesh.SetVertices(damaged);

            if (recalculateNormals)
                RecalculateMeshNormals(mesh, i);

            if (recalculateBounds)
                mesh.RecalculateBounds();

        }

    }

    /// <summary>
    /// Pushes the wheels near the contact along the impact, up to <see cref="maximumDamage"/>.
    /// </summary>
    private void PushWheels(Vector3 worldPoint, Vector3 worldDirection, float depth) {

        if (damageWheels == null || CarController == null)
            return;

        float reach = Mathf.Max(deformationRadius, 0.01f) * WheelReachInRadii;
        Transform vehicle = CarController.transform;
        Vector3 localDirection = vehicle.InverseTransformDirection(worldDirection);

        for (int i = 0; i < damageWheels.Length; i++) {

            RCCP_WheelCollider wheel = damageWheels[i];

            if (wheel == null)
                continue;

            float distance = Vector3.Distance(wheel.transform.position, worldPoint);

            if (distance >= reach)
                continue;

            float falloff = 1f - distance / reach;
            Vector3 original = originalWheelData[i].wheelPosition;
            Vector3 offset = damagedWheelData[i].wheelPosition - original + localDirection * (depth * falloff);

            damagedWheelData[i].wheelPosition = original + Vector3.ClampMagnitude(offset, Mathf.Max(maximumDamage, 0f));
            wheel.transform.position = vehicle.TransformPoint(damagedWheelData[i].wheelPosition);

        }

    }

    /// <summary>
    /// Counts the hit against the zone of the body it lands on.
    /// </summary>
    private void DamageZone(Vector3 worldPoint, float depth) {

        if (maximumDamage <= 0f)
            return;

        Transform vehicle = CarController != null ? CarController.transform : transform;
        Vector3 local = vehicle.InverseTransformPoint(worldPoint) - bodyBounds.center;
        Vector3 extents = bodyBounds.extents;

        float along = local.z / Mathf.Max(extents.z, 0.01f);
        float across = local.x / Mathf.Max(extents.x, 0.01f);

        RCCP_DamageZone zone;

        if (Mathf.Abs(along) >= Mathf.Abs(across))
            zone = along >= 0f ? RCCP_DamageZone.Front : RCCP_DamageZone.Rear;
        else
            zone = across >= 0f ? RCCP_DamageZone.Right : RCCP_DamageZone.Left;

        zoneDamage[(int)zone] = Mathf.Clamp01(zoneDamage[(int)zone] + depth / maximumDamage);

    }

    /// <summary>
    /// Starts a repair: through the solver's spring-back when it owns the meshes, else at once.
    /// </summary>
    private void StartRepair() {

        repairNow = false;

        RCCP_DeformationSolver solver = CarController != null ? CarController.DeformationSolver : null;

        if (solver != null && solver.enabled && solver.OwnsMeshes && !solver.instantRepair) {

            solver.BeginRepair();
            repairingSolver = solver;
            repairStartTime = Time.realtimeSinceStartup;
            RepairPending = true;
            return;

        }

        FinishRepair();

    }

    /// <summary>
    /// Puts meshes, wheels and zones back as authored and tells everyone the vehicle is repaired.
    /// </summary>
    private void FinishRepair() {

        RepairPending = false;
        repairingSolver = null;

        RCCP_DeformationSolver solver = CarController != null ? CarController.DeformationSolver : null;

        if (solver != null && solver.IslandsBuilt)
            solver.SnapToAuthored();

        if (meshFilters != null && originalMeshData != null && damagedMeshData != null) {

            for (int i = 0; i < meshFilters.Length && i < originalMeshData.Length && i < damagedMeshData.Length; i++) {

                Vector3[] original = originalMeshData[i].meshVerts;
                Vector3[] damaged = damagedMeshData[i].meshVerts;

                if (meshFilters[i] == null || original == null || damaged == null || original.Length != damaged.Length)
                    continue;

                // Copied in place: the solver keeps references to these arrays.
                Array.Copy(original, damaged, original.Length);

                Mesh mesh = meshFilters[i].sharedMesh;

                if (mesh == null)
                    continue;

                mesh.SetVertices(damaged);

                if (recalculateNormals)
                    RecalculateMeshNormals(mesh, i);

                if (recalculateBounds)
                    mesh.RecalculateBounds();

            }

        }

        // The islands take the exact authored shape as their rest state again.
        if (solver != null && solver.IslandsBuilt)
            solver.RebindToLoadedState();

        if (damageWheels != null && CarController != null) {

            for (int i = 0; i < damageWheels.Length; i++) {

                damagedWheelData[i].wheelPosition = originalWheelData[i].wheelPosition;

                if (damageWheels[i] != null)
                    damageWheels[i].transform.position = CarController.transform.TransformPoint(originalWheelData[i].wheelPosition);

            }

        }

        Array.Clear(zoneDamage, 0, zoneDamage.Length);

        deformed = false;
        repaired = true;
        DamageStamp++;

        RCCP_Events.Event_OnRCCPRepaired(CarController);

    }

}
