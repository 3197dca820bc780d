using UnityEngine;
using TMPro;

/// <summary>
/// Demo Manager for RCCP Demo Scenes. Switch vehicles, camera modes etc and restart scene.
/// Spawn flow is pool-based: every demo vehicle is instantiated and warmed up once at scene
/// start, so switching vehicles is an enable + transport instead of a new instantiation plus a
/// deformation-solver initialization. A full-screen loading overlay covers warm-up and any
/// selection that still has to wait for solver initialization.
/// </summary>
[AddComponentMenu("ValvoLor Games/Realistic Car Controller Pro/UI/RCCP Demo Manager")]
public class RCCP_Demo : RCCP_GenericComponent
{

    #region Demo settings

    [Min(0)]
    private int selectedVehicleIndex = 0; //	Current Selected Vehicle index from Demo Vehicles List which is in RCCP_DemoVehicles prefab in the scene.

    [Tooltip("Camera mode to apply when spawning a new vehicle.")]
    public RCCP_Camera.CameraMode cameraMode = RCCP_Camera.CameraMode.TPS; // Selected Camera mode.

    [Tooltip("When enabled, spawned vehicles will have their low beam headlights turned on.")]
    public bool isNight = false; //	Is scene is night scene? This will change lowbeam headlights to ON state after spawning vehicle.

    [Tooltip("Shows a full-screen 'Preparing vehicle...' overlay through instantiation and deformation-solver initialization. The overlay is created at runtime, no scene setup required.")]
    public bool showLoadingIndicator = true; // Show loading indicator when spawning.

    [Tooltip("Main label shown on the loading overlay.")]
    public string loadingIndicatorTextString = "Loading vehicles..."; // Loading indicator text.

    [Tooltip("Smaller sub-label under the main label. Leave empty to hide it.")]
    public string loadingIndicatorSubText = "This may take a moment"; // Second line of the overlay text.

    [Tooltip("Minimum time (unscaled seconds) the overlay stays visible, so fast spawns don't flicker.")]
    [Min(0f)]
    public float loadingIndicatorMinDuration = 0.20f; // Minimum loading duration when indicator is active.

    [Tooltip("Maximum unscaled seconds to wait for deformation-solver initialization before closing the overlay and letting initialization continue in the background.")]
    [Min(1f)]
    public float loadingIndicatorTimeout = 30f; // Timeout for deformation solver initialization.

    [Tooltip("Reuse spawned vehicles instead of destroying and re-instantiating them on every spawn. First selection of each vehicle instantiates once; every later switch is a cheap enable + transport.")]
    public bool useVehiclePool = true; // Keep one instance per demo vehicle and toggle them.

    [Tooltip("Instantiate and warm up all demo vehicles behind the loading overlay at scene start. Every selection becomes instant, at the cost of a few seconds of loading and fleet memory. Disable for a lazy pool that fills on first selection.")]
    public bool preWarmVehiclesOnStart = true; // Instantiate + warm up the whole registry at scene start.

    [Tooltip("Seconds to wait for one vehicle to finish warming up before giving up on it and moving on.")]
    [Min(1f)]
    public float warmUpTimeoutPerVehicle = 10f; // Timeout per vehicle during pre-warm.

    [Tooltip("Repairs a pooled vehicle when it is reused, so a respawn still feels like a fresh vehicle.")]
    public bool repairOnReuse = true; // Repair damaged returned vehicles when respawned.

    /// <summary>Registry instances owned by this manager when the pool is enabled. Index maps to RCCP_DemoVehicles.vehicles.</summary>
    private RCCP_CarController[] pooledVehicles;

    /// <summary>Pre-warm is running; spawns and restarts wait until it finishes.</summary>
    private bool warmingUp;

    private int warmUpDone;
    private int warmUpTotal;

    private GameObject loadingOverlay;
    private RectTransform loadingSpinner;
    private TextMeshProUGUI loadingSubLabel;
    private Sprite spinnerSprite;
    private bool spawnInProgress;

    /// <summary>Pre-warm (instantiate + initialize every demo vehicle) is still running.</summary>
    public bool IsWarmingUp { get { return warmingUp; } }

    /// <summary>Pre-warm progress in [0, 1].</summary>
    public float WarmUpProgress { get { return warmUpTotal > 0 ? Mathf.Clamp01(warmUpDone / (float)warmUpTotal) : 1f; } } // 0..1 progress.

    #endregion

    void Start()
    {

        //	Pre-warm so the first time a vehicle is selected the whole system is already warm.
        if (useVehiclePool && preWarmVehiclesOnStart)
            StartCoroutine(PreWarmRoutine());

    }

    #region Input

    /// <summary>
    /// Select a demo vehicle by its index in the RCCP_DemoVehicles registry.
    /// </summary>
    /// <param name="index"></param>
    public void SelectVehicle(int index)
    {

        //This method will be used as UI Event.

        selectedVehicleIndex = index;

    }

    /// <summary>
    /// Spawns currently selected demo vehicle.
    /// </summary>
    public void Spawn()
    {

        //This method will be used as UI Event.

        //	Pre-warm still running; the overlay is up and the selection waits until it lands.
        if (warmingUp)
            return;

        //	Ignore repeated clicks until the current spawn/indicator has completed. Without this
        //	guard, button spam can start several indicator coroutines and leave the counter locked.
        if (spawnInProgress)
            return;

        //	Pooled and already initialized: instant swap, nothing to mask.
        if (PooledVehicleReady(selectedVehicleIndex))
        {
            SpawnNow();
            return;
        }

        //	Loading indicator disabled: plain spawn.
        if (!showLoadingIndicator || !Application.isPlaying || !gameObject.activeInHierarchy)
        {
            SpawnNow();
            return;
        }

        StartCoroutine(SpawnWithIndicator());

    }

    /// <summary>Pooled instance for the index exists and its deformation islands are ready.</summary>
    private bool PooledVehicleReady(int index)
    {

        if (!useVehiclePool || pooledVehicles == null || pooledVehicles.Length == 0)
            return false;

        // The index is clamped the same way SpawnNow clamps it, so the readiness check looks at
        // the slot that will really be used.
        index = Mathf.Clamp(index, 0, pooledVehicles.Length - 1);

        RCCP_CarController candidate = pooledVehicles[index];

        if (candidate == null)
            return false;

        RCCP_DeformationSolver solver = candidate.GetComponentInChildren<RCCP_DeformationSolver>(true);

        // A car without a solver counts as ready, because there is nothing to wait on.
        return solver == null || solver.IslandsBuilt;

    }

    /// <summary>
    /// Spawn behind the overlay: show the overlay, wait two frames, spawn, then keep the overlay
    /// up until the spawned vehicle's deformation solver is ready.
    /// </summary>
    private System.Collections.IEnumerator SpawnWithIndicator()
    {

        spawnInProgress = true;

        ShowLoadingIndicator();
        // Two null yields let the overlay canvas draw at least one frame before the heavy spawn
        // work blocks the main thread.
        yield return null; // One frame for the overlay canvas to render before spawn work.
        yield return null;

        RCCP_CarController spawned = SpawnNow();

        yield return FinishIndicatorSpawn(spawned);

    }

    /// <summary>
    /// Instantiate and warm up the requested demo vehicle (or reuse its pooled instance).
    /// </summary>
    private RCCP_CarController SpawnNow()
    {

        //	Add player camera mode.
        if (RCCPSceneManager.activePlayerCamera)
            RCCPSceneManager.activePlayerCamera.cameraMode = cameraMode;

        //	Spawn position and rotations.
        Vector3 spawnPos = Vector3.zero;
        Quaternion spawnRot = Quaternion.identity;
        Vector3 spawnVelocity = Vector3.zero;
        Vector3 spawnAngularVelocity = Vector3.zero;

        RCCP_CarController currentVehicle = RCCPSceneManager.activePlayerVehicle;

        //	If there's any player vehicle, find the last position and rotation. And handover all inputs.
        if (currentVehicle)
        {

            spawnPos = currentVehicle.transform.position;
            spawnRot = currentVehicle.transform.rotation;
            spawnVelocity = currentVehicle.Rigid.linearVelocity;
            spawnAngularVelocity = currentVehicle.Rigid.angularVelocity;

        }

        //	If there's no any player vehicle, find the last position of the main camera. Usefull at the start of the game.
        RCCP_Camera playerCamera = RCCPSceneManager.activePlayerCamera;

        // Zero doubles as "no vehicle found", so a vehicle standing exactly at the world origin
        // also falls back to the camera position.
        if (spawnPos == Vector3.zero && playerCamera)
        {

            spawnPos = playerCamera.transform.position;
            spawnRot = playerCamera.transform.rotation;

        }

        //	Getting Y rot only.
        spawnRot = Quaternion.Euler(0f, spawnRot.eulerAngles.y, 0f);

        //	Reading component from gameobject. First, getting instance of RCCP_DemoVehicles. Also getting list.
        RCCP_DemoVehicles demoVehicles = RCCP_DemoVehicles.Instance;

        if (demoVehicles == null || demoVehicles.vehicles == null || demoVehicles.vehicles.Length == 0)
        {

            Debug.LogError("RCCP_DemoVehicles registry not found or empty. Import the Demo Content package (Welcome Window > Demos) before spawning demo vehicles.");
            return null;

        }

        // Clamping writes back, so an out-of-range UI index keeps its clamped value for later
        // spawns; an index of 9 with 4 vehicles becomes 3.
        selectedVehicleIndex = Mathf.Clamp(selectedVehicleIndex, 0, demoVehicles.vehicles.Length - 1);

        //	If there's any player vehicle, de-register it and destroy.
        if (currentVehicle)
        {

            RCCP.DeRegisterPlayerVehicle();

            //	Pooled instances are toggled instead of destroyed so their deformation islands survive.
            if (useVehiclePool && IsPooledVehicle(currentVehicle))
                currentVehicle.gameObject.SetActive(false);
            else
            {

                RCCP_Customizer currentCustomizer = currentVehicle.GetComponentInChildren<RCCP_Customizer>(true);

                if (currentCustomizer)
                    currentCustomizer.ReleaseSaveKey();

                Destroy(currentVehicle.gameObject);

            }

        }

        //	Spawn selected demo vehicle. Pooled vehicles are reused instead of re-instantiated.
        RCCP_CarController spawnedVehicle;

        if (useVehiclePool)
        {
            EnsurePoolSize(demoVehicles.vehicles.Length);

            spawnedVehicle = pooledVehicles[selectedVehicleIndex];

            if (spawnedVehicle != null)
            {

                //	Re-enable and transport in place; nothing is re-instantiated.
                spawnedVehicle.transform.SetPositionAndRotation(spawnPos + Vector3.up * 0.5f, spawnRot);
                spawnedVehicle.gameObject.SetActive(true);
                RCCP.Transport(spawnedVehicle, spawnPos + Vector3.up * 0.5f, spawnRot, true);
                RCCP.RegisterPlayerVehicle(spawnedVehicle, true, true);

                if (repairOnReuse && spawnedVehicle.Damage)
                    spawnedVehicle.Damage.repairNow = true;

            }
            else
            {
                spawnedVehicle = RCCP.SpawnRCC(demoVehicles.vehicles[selectedVehicleIndex], spawnPos + Vector3.up * .5f, spawnRot, true, true, true);
                pooledVehicles[selectedVehicleIndex] = spawnedVehicle;
            }

        }
        else
        {
            spawnedVehicle = RCCP.SpawnRCC(demoVehicles.vehicles[selectedVehicleIndex], spawnPos + Vector3.up * .5f, spawnRot, true, true, true);
        }

        //	Handover velocities only when the vehicle was already moving.
        if (spawnVelocity != Vector3.zero)
        {

            spawnedVehicle.Rigid.linearVelocity = spawnVelocity;
            spawnedVehicle.Rigid.angularVelocity = spawnAngularVelocity;

        }

        //	Setting lowbeam headlights ON since ths is night in this demo.
        if (isNight && spawnedVehicle.Lights)
            spawnedVehicle.Lights.lowBeamHeadlights = true;

        return spawnedVehicle;

    }

    /// <summary>Grow the pooled vehicle slot array to at least the requested size.</summary>
    private void EnsurePoolSize(int size)
    {

        if (pooledVehicles != null && pooledVehicles.Length >= size)
            return;

        RCCP_CarController[] resized = new RCCP_CarController[size];

        if (pooledVehicles != null)
        {

            for (int i = 0; i < pooledVehicles.Length; i++)
                resized[i] = pooledVehicles[i];

        }

        pooledVehicles = resized;

    }

    /// <summary>True when the vehicle is one of the slots this manager owns.</summary>
    private bool IsPooledVehicle(RCCP_CarController vehicle)
    {

        if (pooledVehicles == null || vehicle == null)
            return false;

        for (int i = 0; i < pooledVehicles.Length; i++)
        {

            if (pooledVehicles[i] == vehicle)
                return true;

        }

        return false;

    }

    /// <summary>
    /// Instantiate every demo vehicle once, let its deformation solver build its islands, then
    /// disable it. Runs behind the loading overlay at scene start.
    /// </summary>
    private System.Collections.IEnumerator PreWarmRoutine()
    {

        RCCP_DemoVehicles demoVehicles = RCCP_DemoVehicles.Instance;

        if (demoVehicles == null || demoVehicles.vehicles == null || demoVehicles.vehicles.Length == 0)
            yield break;

        warmingUp = true;
        // spawnInProgress is also set here so Spawn and SpawnPhoton are blocked until the fleet is
        // ready; both flags are cleared together at the end or in OnDisable.
        spawnInProgress = true;
        warmUpDone = 0;
        warmUpTotal = demoVehicles.vehicles.Length;

        if (showLoadingIndicator)
            ShowLoadingIndicator();

        yield return null; // One frame for the overlay canvas to render before warm-up work.
        yield return null;

        EnsurePoolSize(warmUpTotal);

        //	Warm-up vehicles spawn far away so their initialization never interferes with the scene.
        Vector3 warmUpPos = transform.position + Vector3.up * 500f;

        if (RCCPSceneManager.activePlayerVehicle)
            warmUpPos = RCCPSceneManager.activePlayerVehicle.transform.position + Vector3.up * 500f;
        else if (RCCPSceneManager.activePlayerCamera)
            warmUpPos = RCCPSceneManager.activePlayerCamera.transform.position + Vector3.up * 500f;

        for (int i = 0; i < warmUpTotal; i++)
        {

            // OnDisable clears warmingUp, so a coroutine resumed after re-enable stops here
            // instead of writing into a half-filled pool.
            if (!warmingUp)
                yield break; // Manager was disabled mid-warm-up.

            //	Instantiate registry vehicle i if there is no instance at this slot yet.
            if (pooledVehicles[i] == null)
                pooledVehicles[i] = RCCP.SpawnRCC(demoVehicles.vehicles[i], warmUpPos, Quaternion.identity, false, false, false);

            RCCP_CarController vehicle = pooledVehicles[i];

            if (vehicle == null)
            {
                warmUpDone++;
                continue;
            }

            if (isNight && vehicle.Lights)
                vehicle.Lights.lowBeamHeadlights = true;

            //	Set the solver's islands per build step to 0 during warm-up; the authored value is restored afterwards.
            RCCP_DeformationSolver solver = vehicle.GetComponentInChildren<RCCP_DeformationSolver>(true);

            int authoredBuildStep = -1;
            if (solver != null && solver.isActiveAndEnabled)
            {

                authoredBuildStep = solver.islandsPerBuildStep;
                solver.islandsPerBuildStep = 0;

            }

            //	Wait until the island build has finished, or the timeout hits so a broken solver can't stall the scene.
            float deadline = Time.realtimeSinceStartup + Mathf.Max(1f, warmUpTimeoutPerVehicle);

            while (solver != null && solver.isActiveAndEnabled && !solver.IslandsBuilt && Time.realtimeSinceStartup < deadline)
                yield return null;

            //	Tell the developer when a warm-up timed out: a selection that hits this vehicle later
            //	waits for the solver anyway, so the overlay would come back on that first swap.
            if (solver != null && solver.isActiveAndEnabled && !solver.IslandsBuilt)
                Debug.LogWarning("RCCP_Demo: warm-up of '" + vehicle.name + "' timed out after " + Mathf.Max(1f, warmUpTimeoutPerVehicle).ToString("F1") + "s. Its deformation solver had not finished building; its first selection may still wait on the overlay.", vehicle);

            //	Restore the authored build step on the still-enabled solver.
            if (solver != null && authoredBuildStep >= 0)
                solver.islandsPerBuildStep = authoredBuildStep;

            // Each warmed car is disabled right away so a whole fleet is never active at once; the
            // next Spawn re-enables just the chosen slot.
            vehicle.gameObject.SetActive(false);

            warmUpDone++;

            if (loadingSubLabel != null)
                loadingSubLabel.text = warmUpDone.ToString() + " / " + warmUpTotal.ToString();

            // One yield per vehicle spreads the spawns across frames; with 6 vehicles the loop
            // costs at least 6 frames on top of the solver waits.
            yield return null; // Spread the initializations over frames instead of spiking one.

        }

        warmingUp = false;
        spawnInProgress = false;

        if (loadingSubLabel != null)
            loadingSubLabel.text = loadingIndicatorSubText;

        HideLoadingIndicator();

    }

    /// <summary>
    /// Waits until the spawned vehicle's deformation solver has finished initialization and thus
    /// deformation is ready on the spawned vehicle.
    /// </summary>
    /// <param name="spawnedVehicle"></param>
    /// <returns></returns>
    private System.Collections.IEnumerator WaitForDeformationInitialization(RCCP_CarController spawnedVehicle)
    {

        if (spawnedVehicle == null)
            yield break;

        RCCP_DeformationSolver solver = spawnedVehicle.GetComponentInChildren<RCCP_DeformationSolver>(true);

        //	Nothing to wait for when there is no active solver or its islands are already built.
        if (solver == null || !solver.isActiveAndEnabled || solver.IslandsBuilt)
            yield break;

        float timeout = Mathf.Max(1f, loadingIndicatorTimeout);
        float deadline = Time.realtimeSinceStartup + timeout;

        while (solver != null && solver.isActiveAndEnabled && !solver.IslandsBuilt && Time.realtimeSinceStartup < deadline)
            yield return null;

        if (solver != null && solver.isActiveAndEnabled && !solver.IslandsBuilt)
            Debug.LogWarning("RCCP_Demo: deformation initialization for '" + spawnedVehicle.name + "' did not finish within " + timeout.ToString("F1") + " seconds. Closing the loading indicator; the solver can continue initializing in the background.", spawnedVehicle);

    }

    /// <summary>
    /// Keeps the overlay up until deformation is initialized, then lets it linger for a minimum
    /// unscaled duration before hiding it.
    /// </summary>
    /// <param name="spawnedVehicle"></param>
    /// <returns></returns>
    private System.Collections.IEnumerator FinishIndicatorSpawn(RCCP_CarController spawnedVehicle)
    {

        yield return WaitForDeformationInitialization(spawnedVehicle);

        float timer = 0f;

        // The minimum display time uses unscaled time, so the overlay still closes while the game
        // is paused.
        while (timer < loadingIndicatorMinDuration)
        {

            timer += Time.unscaledDeltaTime;
            yield return null;

        }

        HideLoadingIndicator();

        // spawnInProgress is cleared only after the overlay hides, so clicks made during the
        // minimum display time are still ignored.
        spawnInProgress = false;

    }

    /// <summary>
    /// Spawns currently selected player vehicle of RCCP Photon Demo.
    /// </summary>
    public void SpawnPhoton()
    {

        //This method will be used as UI Event.

        //	Plain spawn when the loading indicator is disabled.
        if (!showLoadingIndicator || !Application.isPlaying || !gameObject.activeInHierarchy)
        {
            SpawnPhotonNow();
            return;
        }

        // Unlike Spawn, a plain Photon spawn is not blocked by spawnInProgress or warm-up; only
        // the overlay path checks the flag.
        if (spawnInProgress)
            return;

        StartCoroutine(SpawnPhotonWithIndicator());

    }

    /// <summary>
    /// Photon spawn: overlay up, two-frame wait, spawn, then hold the overlay until the
    /// spawned vehicle's deformation solver has initialized.
    /// </summary>
    private System.Collections.IEnumerator SpawnPhotonWithIndicator()
    {

        spawnInProgress = true;

        ShowLoadingIndicator();
        yield return null;
        yield return null;

        RCCP_CarController spawnedVehicle = SpawnPhotonNow();

        yield return FinishIndicatorSpawn(spawnedVehicle);

    }

    private RCCP_CarController SpawnPhotonNow()
    {

        //	If the Photon demo manager is running in this scene, delegate to it; it owns the Photon spawn.
        RCCP_PhotonDemo photonDemo = FindAnyObjectByType<RCCP_PhotonDemo>(FindObjectsInactive.Include);

        if (photonDemo)
        {
            photonDemo.SelectVehicle(selectedVehicleIndex);
            photonDemo.Spawn();
            // The Photon demo may spawn over the network, so the vehicle returned here is whatever
            // is registered as the player vehicle at this moment, which may not be a new car yet.
            return RCCPSceneManager.activePlayerVehicle;
        }

        //	Add player camera mode.
        if (RCCPSceneManager.activePlayerCamera)
            RCCPSceneManager.activePlayerCamera.cameraMode = cameraMode;

        //	Spawn position and rotations.
        Vector3 spawnPos = new Vector3();
        Quaternion spawnRot = new Quaternion();

        //	If there's any player vehicle, find the last position and rotation. And handover all inputs.
        if (RCCPSceneManager.activePlayerVehicle)
        {

            spawnPos = RCCPSceneManager.activePlayerVehicle.transform.position;
            spawnRot = RCCPSceneManager.activePlayerVehicle.transform.rotation;

        }

        //	If there's no any player vehicle, find the last position of the main camera. Usefull at the start of the game.
        RCCP_Camera playerCamera = RCCPSceneManager.activePlayerCamera;

        if (spawnPos == Vector3.zero && playerCamera)
        {

            spawnPos = playerCamera.transform.position;
            spawnRot = playerCamera.transform.rotation;

        }

        //	Getting Y rot only.
        spawnRot = Quaternion.Euler(0f, spawnRot.eulerAngles.y, 0f);

        //	Reading component from gameobject. First, getting instance of RCCP_DemoVehicles. Also getting list.
        RCCP_DemoVehicles_Photon demoVehicles = RCCP_DemoVehicles_Photon.Instance;

        if (demoVehicles == null || demoVehicles.vehicles == null || demoVehicles.vehicles.Length == 0)
        {

            Debug.LogError("Photon vehicle registry not found or empty. Reimport the Photon integration package (Welcome Window > Addons).");
            return null;

        }

        int index = Mathf.Clamp(selectedVehicleIndex, 0, demoVehicles.vehicles.Length - 1);

        RCCP_CarController currentVehicle = RCCPSceneManager.activePlayerVehicle;

        //	If there's any player vehicle, de-register it and destroy.
        if (currentVehicle)
        {

            RCCP.DeRegisterPlayerVehicle();
            Photon.Pun.PhotonNetwork.Destroy(currentVehicle.gameObject);

        }

        //	Spawn selected demo vehicle by its prefab name.
        Photon.Pun.PhotonNetwork.Instantiate(demoVehicles.vehicles[index].transform.name, spawnPos, spawnRot).TryGetComponent<RCCP_CarController>(out RCCP_CarController spawnedVehicle);

        //	Register and handover ...
        RCCP.RegisterPlayerVehicle(spawnedVehicle, true, true);

        //	Setting lowbeam headlights ON since ths is night in this demo.
        if (isNight && spawnedVehicle && spawnedVehicle.Lights)
            spawnedVehicle.Lights.lowBeamHeadlights = true;

        return spawnedVehicle;

    }

    private void Update()
    {

        if (loadingOverlay != null && loadingOverlay.activeSelf && loadingSpinner != null)
            loadingSpinner.Rotate(0f, 0f, -270f * Time.unscaledDeltaTime);

    }

    #endregion

    #region Loading Indicator

    private void ShowLoadingIndicator()
    {

        if (loadingOverlay == null)
            CreateLoadingIndicator();

        loadingOverlay.SetActive(true);

    }

    private void HideLoadingIndicator()
    {

        if (loadingOverlay != null)
            loadingOverlay.SetActive(false);

    }

    /// <summary>
    /// Creates the loading overlay canvas and all its children at runtime from a Canvas,
    /// RectTransforms and TextMeshProUGUI labels.
    /// </summary>
    private void CreateLoadingIndicator()
    {

        Color accent = new Color(1f, 0.478f, 0f, 1f);

        loadingOverlay = new GameObject("RCCP_SpawnLoadingOverlay");
        // Layer 5 is Unity's built-in UI layer.
        loadingOverlay.layer = 5;

        Canvas canvas = loadingOverlay.AddComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        // A high sorting order draws this overlay above the scene's other screen-space canvases.
        canvas.sortingOrder = 500;

        UnityEngine.UI.CanvasScaler scaler = loadingOverlay.AddComponent<UnityEngine.UI.CanvasScaler>();
        scaler.uiScaleMode = UnityEngine.UI.CanvasScaler.ScaleMode.ScaleWithScreenSize;
        scaler.referenceResolution = new Vector2(1920f, 1080f);
        scaler.matchWidthOrHeight = 0.5f;

        loadingOverlay.AddComponent<UnityEngine.UI.GraphicRaycaster>();

        //	Full-screen dim that also swallows input while the overlay is up.
        GameObject dimObj = CreateUIElement("Dim", loadingOverlay.transform);
        UnityEngine.UI.Image dim = dimObj.AddComponent<UnityEngine.UI.Image>();
        dim.color = new Color(0.1f, 0.1f, 0.1f, 0.8f);
        // The dim image is a raycast target, so while the overlay is up clicks do not reach the
        // buttons behind it.
        dim.raycastTarget = true;
        FillParent(dim.rectTransform);

        //	Spinner: an annulus with a gradient-faded tail, rotated by Update.
        GameObject spinnerObj = CreateUIElement("Spinner", loadingOverlay.transform);
        UnityEngine.UI.Image spinner = spinnerObj.AddComponent<UnityEngine.UI.Image>();
        spinner.sprite = GetSpinnerSprite();
        spinner.color = accent;
        spinner.raycastTarget = false;
        loadingSpinner = spinner.rectTransform;
        loadingSpinner.sizeDelta = new Vector2(72f, 72f);
        loadingSpinner.anchoredPosition = new Vector2(0f, 52f);

        //	Main label.
        GameObject labelObj = CreateUIElement("Label", loadingOverlay.transform);
        TextMeshProUGUI label = labelObj.AddComponent<TextMeshProUGUI>();
        label.text = loadingIndicatorTextString;
        label.fontSize = 34f;
        label.color = new Color(0.92f, 0.92f, 0.95f, 1f);
        label.alignment = TextAlignmentOptions.Center;
        label.fontStyle = FontStyles.Bold;
        label.raycastTarget = false;
        label.rectTransform.sizeDelta = new Vector2(800f, 50f);
        label.rectTransform.anchoredPosition = new Vector2(0f, -18f);

        //	Sub-label under it; hidden when neither it nor pre-warm needs one.
        if (!string.IsNullOrEmpty(loadingIndicatorSubText) || (useVehiclePool && preWarmVehiclesOnStart))
        {

            GameObject subObj = CreateUIElement("SubLabel", loadingOverlay.transform);
            TextMeshProUGUI sub = subObj.AddComponent<TextMeshProUGUI>();
            sub.text = loadingIndicatorSubText;
            sub.fontSize = 17f;
            sub.color = new Color(0.62f, 0.64f, 0.70f, 1f);
            sub.alignment = TextAlignmentOptions.Center;
            sub.raycastTarget = false;
            sub.rectTransform.sizeDelta = new Vector2(800f, 30f);
            sub.rectTransform.anchoredPosition = new Vector2(0f, -52f);
            loadingSubLabel = sub;

        }

        // The overlay is created inactive; ShowLoadingIndicator turns it on.
        loadingOverlay.SetActive(false);

    }

    /// <summary>Creates a centered RectTransform UI child under the given transform.</summary>
    private GameObject CreateUIElement(string elementName, Transform parent)
    {

        GameObject obj = new GameObject(elementName, typeof(RectTransform));
        obj.layer = 5;

        RectTransform rt = (RectTransform)obj.transform;
        rt.SetParent(parent, false);
        rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);

        return obj;

    }

    /// <summary>Stretches a rect transform over its whole parent.</summary>
    private void FillParent(RectTransform rt)
    {

        rt.anchorMin = Vector2.zero;
        rt.anchorMax = Vector2.one;
        rt.offsetMin = Vector2.zero;
        rt.offsetMax = Vector2.zero;

    }

    /// <summary>Builds a spinner ring with a faded tail once; reused for the overlay's lifetime.</summary>
    private Sprite GetSpinnerSprite()
    {

        if (spinnerSprite != null)
            return spinnerSprite;

        const int size = 128;
        // The center lies between pixels, 63.5 for 128, so the ring is symmetric.
        float center = size / 2f - 0.5f;
        float outer = center - 2f;
        float inner = outer - 11f;

        Texture2D tex = new Texture2D(size, size, TextureFormat.RGBA32, false);
        tex.name = "RCCP_SpawnLoadingSpinner";
        // HideAndDontSave keeps the texture out of the scene and out of unloading, so OnDestroy
        // must destroy it explicitly.
        tex.hideFlags = HideFlags.HideAndDontSave;

        Color32[] pixels = new Color32[size * size];

        for (int y = 0; y < size; y++)
        {

            for (int x = 0; x < size; x++)
            {

                float dx = x - center;
                float dy = y - center;
                float dist = Mathf.Sqrt(dx * dx + dy * dy);

                //	Anti-aliased ring edges.
                float ring = Mathf.Clamp01(outer - dist) * Mathf.Clamp01(dist - inner);

                //	Angle-based opacity gives the tail its fade.
                float angle = Mathf.Atan2(dy, dx) / (Mathf.PI * 2f) + 0.5f;
                byte alpha = (byte)(255f * ring * angle);

                pixels[y * size + x] = new Color32(255, 255, 255, alpha);

            }

        }

        tex.SetPixels32(pixels);
        // A second argument of true makes the texture non-readable, which frees the CPU copy of
        // the pixels.
        tex.Apply(false, true);

        spinnerSprite = Sprite.Create(tex, new Rect(0f, 0f, size, size), new Vector2(0.5f, 0.5f), 100f);
        spinnerSprite.name = "RCCP_SpawnLoadingSpinner";
        spinnerSprite.hideFlags = HideFlags.HideAndDontSave;

        return spinnerSprite;

    }

    private void OnDisable()
    {

        // Stopping coroutines mid-spawn or mid-warm-up would otherwise leave the flags stuck and
        // every later Spawn ignored.
        StopAllCoroutines();
        HideLoadingIndicator();
        spawnInProgress = false;
        warmingUp = false;

    }

    private void OnDestroy()
    {

        if (loadingOverlay != null)
            Destroy(loadingOverlay);

        if (spinnerSprite != null)
        {

            if (spinnerSprite.texture != null)
                Destroy(spinnerSprite.texture);

            Destroy(spinnerSprite);

        }

    }

    #endregion

    #region Miscellaneous

    /// <summary>
    /// Restart current scene.
    /// </summary>
    public void RestartScene()
    {

        //This method will be used as UI Event.

        UnityEngine.SceneManagement.SceneManager.LoadScene(UnityEngine.SceneManagement.SceneManager.GetActiveScene().buildIndex);

    }

    /// <summary>
    /// Quit from application.
    /// </summary>
    public void Quit()
    {

        //This method will be used as UI Event.

        Application.Quit();

    }

    #endregion

}
