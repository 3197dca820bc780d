/*
 * Drives a debug panel that shows live frame-rate, memory, rendering, physics and object-count
 * readouts, and exposes controls for quality, VSync, target frame rate, shadows, post-processing,
 * traffic and memory cleanup. OnInitialize wires each assigned UI element to a listener once.
 * While the module is active, OnModuleUpdate smooths frame time every frame, appends to a rolling
 * FPS history, and refreshes the text blocks every half second of unscaled time. A coroutine
 * started on activation and stopped on deactivation appends a one-line snapshot each second to an
 * in-memory log, which the export button writes to disk with a device header.
 */
using System.Collections;
using System;
using System.Collections.Generic;
using System.Text;

using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using UnityEngine.SceneManagement;
using UnityEngine.Profiling;

using TMPro;

namespace QualeVo.CCDS
{
    [AddComponentMenu("BoneCracker Games/CCDS/Debug/CCDS Debug Module - Performance")]
    public class CCDS_DebugModule_Performance : CCDS_DebugModule
    {
        #region Inspector

        [Tooltip("Text displaying detailed FPS statistics.")]
        public TextMeshProUGUI fpsStatsText;
        [Tooltip("Text displaying memory usage information.")]
        public TextMeshProUGUI memoryStatsText;
        [Tooltip("Text displaying rendering performance data.")]
        public TextMeshProUGUI renderStatsText;
        [Tooltip("Text displaying physics performance data.")]
        public TextMeshProUGUI physicsStatsText;
        [Tooltip("Text displaying counts of active objects.")]
        public TextMeshProUGUI objectCountsText;
        [Tooltip("Dropdown to select quality level.")]
        public TMP_Dropdown qualityDropdown;
        [Tooltip("Toggle to enable/disable VSync.")]
        public Toggle vsyncToggle;
        [Tooltip("Slider to set target framerate.")]
        public Slider targetFPSSlider;
        [Tooltip("Text displaying target FPS value.")]
        public TextMeshProUGUI targetFPSText;
        [Tooltip("Toggle to enable/disable shadows.")]
        public Toggle shadowsToggle;
        [Tooltip("Toggle to enable/disable post-processing.")]
        public Toggle postProcessToggle;
        [Tooltip("Toggle to enable/disable traffic vehicles.")]
        public Toggle trafficToggle;
        [Tooltip("Slider to adjust traffic density.")]
        public Slider trafficDensitySlider;
        [Tooltip("Text displaying traffic density percentage.")]
        public TextMeshProUGUI trafficDensityText;
        [Tooltip("Button to manually trigger garbage collection.")]
        public Button gcButton;
        [Tooltip("Button to clear various caches.")]
        public Button clearCacheButton;
        [Tooltip("Toggle to show/hide performance overlay.")]
        public Toggle profilerOverlayToggle;
        [Tooltip("Button to export performance data to file.")]
        public Button exportLogButton;

        #endregion

        #region Private Variables
        
        private const int maxHistorySize = 300; // 5 seconds at 60fps
        /// <summary>
        /// Per-frame FPS samples, oldest first, capped at maxHistorySize; feeds both the running
        /// average and the percentile lows. The cap counts frames, not seconds.
        /// </summary>
        private List<float> fpsHistory = new List<float>();
        /// <summary>
        /// Exponentially smoothed frame duration in seconds; every FPS figure in this class is its
        /// reciprocal.
        /// </summary>
        private float deltaTime = 0.0f;
        private float frameTime = 0f;
        /// <summary>
        /// Unscaled seconds since the last text refresh; reset to zero once it reaches 0.5.
        /// </summary>
        private float updateTimer = 0f;
        
        // Performance tracking
        private float minFPS = 999f;
        /// <summary>
        /// Mean of fpsHistory, recomputed every frame by TrackFPSHistory.
        /// </summary>
        private float averageFPS = 0f;
        private float maxFPS = 0f;
        /// <summary>
        /// Sample at the 1% position of the sorted history; stays 0 until at least 10 samples
        /// exist.
        /// </summary>
        private float fps1Percent;
        private float fpsPoint1Percent;
        /// <summary>
        /// Largest managed-heap reading seen by UpdateMemoryStats. It only advances while
        /// memoryStatsText is assigned, since that method returns early otherwise.
        /// </summary>
        private long peakMemory = 0;
        /// <summary>
        /// Cached by UpdateObjectCounts and also read by the logger, so both counts stay 0 in log
        /// entries unless objectCountsText is assigned.
        /// </summary>
        private int vehicleCount;
        private int trafficCount;
        
        // Logging
        private StringBuilder performanceLog = new StringBuilder();
        /// <summary>
        /// Handle to the running PerformanceLogger; null means no logger is running, which lets
        /// activation skip starting a second one.
        /// </summary>
        private Coroutine performanceLoggerCoroutine;
        
        #endregion

        #region Module Lifecycle
        
        protected override void OnInitialize()
        {
            moduleName = "Performance";
            
            // Each setup method null-checks its own controls, so any subset of the inspector
            // fields may be left unassigned.
            SetupDropdowns();
            SetupSliders();
            SetupToggles();
            SetupButtons();
        }
		
        #endregion

        #region Setup Methods
        
        private void SetupDropdowns()
        {
            if (qualityDropdown != null)
            {
                qualityDropdown.ClearOptions();
                // The options are built from QualitySettings.names in order, so a dropdown index
                // equals a quality level index and can be passed straight to SetQualityLevel.
                List<string> options = new List<string>(QualitySettings.names);
                qualityDropdown.AddOptions(options);
                // The initial value is set before the listener is attached, so syncing the
                // dropdown to the current level does not re-apply it or log.
                qualityDropdown.value = QualitySettings.GetQualityLevel();
                
                qualityDropdown.onValueChanged.AddListener((int value) =>
                {
                    QualitySettings.SetQualityLevel(value);
                    CCDS.DebugLog($"Quality level set to: {QualitySettings.names[value]}");
                });
            }
        }
        
        private void SetupSliders()
        {
            if (targetFPSSlider != null)
            {
                targetFPSSlider.minValue = 20;
                targetFPSSlider.maxValue = 320;
                // The value is assigned before the listener exists, so no callback runs here. A
                // current target outside 20–320 is clamped by the slider without changing
                // Application.targetFrameRate.
                targetFPSSlider.value = Application.targetFrameRate;
                
                targetFPSSlider.onValueChanged.AddListener((float value) =>
                {
                    // Truncates the slider value, e.g. 59.8 becomes 59.
                    int fpsValue = (int)value;
                    Application.targetFrameRate = fpsValue;
                    
                    if (targetFPSText != null)
                    {
                        targetFPSText.text = fpsValue == -1 ? "Target FPS: Unlimited" : $"Target FPS: {fpsValue}";
                    }
                });
            }
            
            if (trafficDensitySlider != null)
            {
                trafficDensitySlider.minValue = 0;
                trafficDensitySlider.maxValue = 200;
                // 100 means 100%, the baseline multiplier of 1.0 in SetTrafficDensity; because the
                // listener is added afterwards, this default is not pushed to the spawner.
                trafficDensitySlider.value = 100;
                
                trafficDensitySlider.onValueChanged.AddListener((float value) =>
                {
                    // Converts the percentage to a multiplier, e.g. 150 becomes 1.5.
                    SetTrafficDensity(value / 100f);
                    
                    if (trafficDensityText != null)
                    {
                        trafficDensityText.text = $"Density: {(int)value}%";
                    }
                });
            }
        }
		
        private void SetupToggles()
        {
            // VSync
            if(vsyncToggle != null)
            {
                // Any vSyncCount above zero shows as on; turning it back on always writes 1.
                vsyncToggle.isOn = QualitySettings.vSyncCount > 0;
                vsyncToggle.onValueChanged.AddListener(value =>
                {
                    QualitySettings.vSyncCount = value ? 1 : 0;
                    CCDS.DebugLog($"VSync: {value}");
                });
            }
            
            // Shadows
            if(shadowsToggle != null)
            {
                shadowsToggle.isOn = CCDS.GetShadows();
                shadowsToggle.onValueChanged.AddListener(value =>
                {
                    // Stores the preference through CCDS first, then applies it to the cameras in
                    // the scene.
                    CCDS.SetShadows(value);
                    UpdateShadowSettings(value);
                });
            }
            
            // Post Processing
            if(postProcessToggle != null)
            {
                postProcessToggle.isOn = CCDS.GetImageEffects();
                postProcessToggle.onValueChanged.AddListener(value =>
                {
                    CCDS.SetImageEffects(value);
                    UpdatePostProcessing(value);
                });
            }
            
            // Traffic
            if(trafficToggle != null)
            {
                trafficToggle.onValueChanged.AddListener(value =>
                {
                    CCDS.ToggleTrafficPermanently(value);
                    
                    if (trafficDensitySlider != null)
                    {
                        // The density slider is only usable while traffic is enabled.
                        trafficDensitySlider.interactable = value;
                    }
                });
            }
            
            // Profiler Overlay
            if(profilerOverlayToggle != null)
            {
                profilerOverlayToggle.onValueChanged.AddListener(value =>
                {
                    CCDS.DebugLog($"Profiler overlay: {value}");
                });
            }
        }
        
        private void SetupButtons()
        {
            if(gcButton != null)
            {
                gcButton.onClick.AddListener(() =>
                {
                    // The second Collect reclaims objects whose finalizers ran during
                    // WaitForPendingFinalizers.
                    System.GC.Collect();
                    System.GC.WaitForPendingFinalizers();
                    System.GC.Collect();
                    CCDS.DebugLog("Garbage collection forced");
                });
            }
            
            if(clearCacheButton != null)
            {
                clearCacheButton.onClick.AddListener(() =>
                {
                    // Unity performs this unload asynchronously, so the log line can appear before
                    // memory is actually freed.
                    Resources.UnloadUnusedAssets();
                    CCDS.DebugLog("Cache cleared");
                });
            }

            if (exportLogButton != null)
            {
                exportLogButton.onClick.AddListener(() =>
                {
                    ExportPerformanceLog();
                });
            }
        }
        
        #endregion

        #region Performance Monitoring
        
        protected override void OnModuleActivated()
        {
            // The null guard keeps repeated activations from starting parallel loggers.
            if (performanceLoggerCoroutine == null)
            {
                performanceLoggerCoroutine = StartCoroutine(PerformanceLogger());
            }
        }
        
        protected override void OnModuleDeactivated()
        {
            if (performanceLoggerCoroutine != null)
            {
                StopCoroutine(performanceLoggerCoroutine);
                // Clearing the handle lets the next activation start a fresh logger.
                performanceLoggerCoroutine = null;
            }
        }
        
        protected override void OnModuleUpdate()
        {
            // Update FPS
            deltaTime += (Time.unscaledDeltaTime - deltaTime) * 0.1f;
            frameTime = deltaTime * 1000.0f;
            
            updateTimer += Time.unscaledDeltaTime;
            
            // Rebuilding the text blocks every half second instead of every frame limits string
            // allocation and the object searches below.
            if (updateTimer >= 0.5f)
            {
                UpdatePerformanceStats();
                UpdateMemoryStats();
                UpdateRenderStats();
                UpdatePhysicsStats();
                UpdateObjectCounts();
                
                // Resetting to zero rather than subtracting 0.5 discards any overshoot, so
                // refreshes drift slightly later than every 0.5 s.
                updateTimer = 0;
            }
            
            // Track FPS history
            TrackFPSHistory();
        }
        
        private void UpdatePerformanceStats()
        {
            if (fpsStatsText == null) return;
            
            // Min and max start at 999 and 0, so the first refresh sets both; they are sampled
            // only on refreshes and never reset while the component lives.
            float fps = 1.0f / deltaTime;
            
            // Track min/max
            if (fps < minFPS) minFPS = fps;
            if (fps > maxFPS) maxFPS = fps;
            
            // Calculate percentiles
            CalculatePercentiles();
            
            string fpsInfo = $"FPS Statistics:\n" +
                            $"Current: {fps:F1} FPS ({frameTime:F1}ms)\n" +
                            $"Average: {averageFPS:F1} FPS\n" +
                            $"Min/Max: {minFPS:F1} / {maxFPS:F1}\n" +
                            $"1% Low: {fps1Percent:F1} FPS\n" +
                            $"0.1% Low: {fpsPoint1Percent:F1} FPS";
            
            // Add color coding
            if (fps < 30)
                fpsInfo = "<color=red>" + fpsInfo + "</color>";
            else if (fps < 60)
                fpsInfo = "<color=yellow>" + fpsInfo + "</color>";
            else
                fpsInfo = "<color=green>" + fpsInfo + "</color>";
            
            fpsStatsText.text = fpsInfo;
        }
        
        private void UpdateMemoryStats()
        {
            if (memoryStatsText == null) return;
            
            // Passing false reads the managed heap size without forcing a collection first.
            long memUsed = System.GC.GetTotalMemory(false);
            long memAlloc = Profiler.GetTotalAllocatedMemoryLong();
            long memReserved = Profiler.GetTotalReservedMemoryLong();
            
            if (memUsed > peakMemory) peakMemory = memUsed;
            
            string memInfo = $"Memory Usage:\n" +
                            $"Managed: {memUsed / 1048576f:F1} MB\n" +
                            $"Allocated: {memAlloc / 1048576f:F1} MB\n" +
                            $"Reserved: {memReserved / 1048576f:F1} MB\n" +
                            $"Peak: {peakMemory / 1048576f:F1} MB\n" +
                            $"GC Collections: {System.GC.CollectionCount(0)}";
            
            memoryStatsText.text = memInfo;
        }
        
        private void UpdateRenderStats()
        {
            if (renderStatsText == null) return;
            
            string renderInfo = $"Rendering:\n" +
                               $"Batches: " + (RenderPipelineManager.currentPipeline != null ? "N/A" : "N/A") + "\n" +
                               $"SetPass Calls: " + (RenderPipelineManager.currentPipeline != null ? "N/A" : "N/A") + "\n" +
                               $"Shadow Cascades: {QualitySettings.shadowCascades}\n" +
                               $"Resolution: {Screen.width}x{Screen.height}\n" +
                               $"Quality: {QualitySettings.names[QualitySettings.GetQualityLevel()]}";
            
            renderStatsText.text = renderInfo;
        }
        
        private void UpdatePhysicsStats()
        {
            if (physicsStatsText == null) return;
            
            string physicsInfo = $"Physics:\n" +
                                $"Fixed Delta: {Time.fixedDeltaTime:F3}s\n" +
                                $"Solver Iterations: {Physics.defaultSolverIterations}\n" +
                                $"Active Rigidbodies: {GameObject.FindObjectsByType<Rigidbody>().Length}\n" +
                                $"Active Colliders: {GameObject.FindObjectsByType<Collider>().Length}";
            
            physicsStatsText.text = physicsInfo;
        }
        
        private void UpdateObjectCounts()
        {
            if (objectCountsText == null) return;
            
            vehicleCount = GameObject.FindObjectsByType<RCCP_CarController>().Length;
            trafficCount = GameObject.FindObjectsByType<RTC_CarController>().Length;
            
            string countsInfo = $"Active Objects:\n" +
                               $"Player Vehicles: {vehicleCount}\n" +
                               $"Traffic Vehicles: {trafficCount}\n" +
                               $"Total GameObjects: {GameObject.FindObjectsByType<GameObject>().Length}\n" +
                               $"Active Cameras: {Camera.allCamerasCount}";
            
            objectCountsText.text = countsInfo;
        }
        
        private void TrackFPSHistory()
        {
            // Uses the same smoothed deltaTime as the display, so history holds smoothed rather
            // than raw frame rates.
            float currentFPS = 1.0f / deltaTime;
            
            fpsHistory.Add(currentFPS);
            // Drops the oldest sample once the list passes 300, keeping it a sliding window of the
            // most recent frames.
            if (fpsHistory.Count > maxHistorySize)
            {
                fpsHistory.RemoveAt(0);
            }
            
            // Calculate average
            if (fpsHistory.Count > 0)
            {
                // The sum is rebuilt over the whole window every frame, so the average always
                // matches the current contents exactly.
                float sum = 0;
                foreach (float fps in fpsHistory)
                {
                    sum += fps;
                }
                averageFPS = sum / fpsHistory.Count;
            }
        }
        
        private void CalculatePercentiles()
        {
            // Below 10 samples the previous percentile values are kept, which are 0 at start.
            if (fpsHistory.Count < 10) return;
            
            // Sorts a copy so fpsHistory keeps its arrival order for the sliding window.
            List<float> sortedFPS = new List<float>(fpsHistory);
            sortedFPS.Sort();
            
            int index1Percent = Mathf.Max(0, (int)(sortedFPS.Count * 0.01f));
            // Ascending sort puts the slowest frames first. With 300 samples, the 1% index is
            // (int)3.0 = 3 and the 0.1% index is (int)0.3 = 0, so the 0.1% low equals the window
            // minimum until the history holds 1000 or more samples.
            int index0_1Percent = Mathf.Max(0, (int)(sortedFPS.Count * 0.001f));
            
            fps1Percent = sortedFPS[index1Percent];
            fpsPoint1Percent = sortedFPS[index0_1Percent];
        }
        
        #endregion

        #region Performance Logging
        
        private IEnumerator PerformanceLogger()
        {
            while (true)
            {
                // WaitForSeconds uses scaled time, so the logger slows with Time.timeScale and
                // stops while it is zero, unlike the unscaled display refresh.
                yield return new WaitForSeconds(1f);
                
                if (isActive)
                {
                    // Vehicle and traffic counts come from the last UpdateObjectCounts run, not a
                    // fresh search.
                    string logEntry = $"[{DateTime.Now:HH:mm:ss}] " +
                                     $"FPS: {(1.0f / deltaTime):F1}, " +
                                     $"Memory: {(System.GC.GetTotalMemory(false) / 1048576f):F1}MB, " +
                                     $"Vehicles: {vehicleCount}, " +
                                     $"Traffic: {trafficCount}\n";
                    
                    performanceLog.Append(logEntry);
                    
                    // Limit log size
                    if (performanceLog.Length > 10000)
                    {
                        // Once the buffer exceeds 10000 characters, the oldest 5000 are dropped;
                        // the cut falls on a character count, so the buffer can begin partway
                        // through an entry.
                        performanceLog.Remove(0, 5000);
                    }
                }
            }
        }
        
        #endregion

        #region Performance Actions

        private void UpdateShadowSettings(bool enabled)
        {
            // Update shadow settings for all cameras
            UniversalAdditionalCameraData[] cameraDatas = GameObject.FindObjectsByType<UniversalAdditionalCameraData>(FindObjectsInactive.Include);
            foreach (UniversalAdditionalCameraData camData in cameraDatas)
            {
                camData.renderShadows = enabled;
            }
            
            // Raised after all cameras are updated, so listeners see the final state.
            CCDS_Events.Event_OnQualityChanged();
        }
        
        private void UpdatePostProcessing(bool enabled)
        {
            // Enable/disable post-processing volumes
            Volume[] volumes = GameObject.FindObjectsByType<Volume>(FindObjectsSortMode.None);
            foreach (Volume vol in volumes)
            {
                vol.enabled = enabled;
            }
        }
        
        private void SetTrafficDensity(float density)
        {
            // Does nothing when no traffic manager or spawner exists, apart from the slider's own
            // label change.
            RTC_SceneManager rtcManager = RTC_SceneManager.Instance;
            
            if (rtcManager != null && rtcManager.spawner != null)
            {
                // Scales a baseline of 26 vehicles by the multiplier, then clamps to 18–50: 100%
                // gives 26, 0% rounds to 0 and clamps to 18, and 200% gives 52, clamped to 50.
                int maxVehicles = Mathf.RoundToInt(26 * density);
                maxVehicles = Mathf.Clamp(maxVehicles, 18, 50);

                rtcManager.spawner.maximumActiveVehicles = maxVehicles;
                CCDS.DebugLog($"Traffic density adjusted: {(int)(density * 100)}% ({maxVehicles} vehicles)");
            }
        }

        private void ExportPerformanceLog()
        {
            // A timestamp down to the second makes each export a new file, so earlier exports are
            // not overwritten unless two happen within the same second.
            string filename = $"CCDS_Performance_{DateTime.Now:yyyy-MM-dd_HH-mm-ss}.txt";
            string path = System.IO.Path.Combine(Application.persistentDataPath, filename);
            
            StringBuilder report = new StringBuilder();
            report.AppendLine("CCDS Performance Log");
            report.AppendLine("====================");
            report.AppendLine($"Date: {DateTime.Now}");
            report.AppendLine($"Unity Version: {Application.unityVersion}");
            report.AppendLine($"Platform: {Application.platform}");
            report.AppendLine($"Device: {SystemInfo.deviceModel}");
            report.AppendLine($"GPU: {SystemInfo.graphicsDeviceName}");
            report.AppendLine($"CPU: {SystemInfo.processorType}");
            report.AppendLine($"RAM: {SystemInfo.systemMemorySize} MB");
            report.AppendLine("====================");
            report.AppendLine();
            // Appends the rolling buffer as-is, so the export holds only the entries still inside
            // the 10000-character limit.
            report.Append(performanceLog.ToString());
            
            // Writes synchronously on the click; any I/O exception is not caught here and
            // propagates out of the button listener.
            System.IO.File.WriteAllText(path, report.ToString());
            CCDS.DebugLog($"Performance log exported: {path}");
        }
        
        #endregion
    }
}
