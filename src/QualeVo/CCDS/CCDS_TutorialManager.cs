using System.Collections;
using System.Collections.Generic;
using QualeVo.CCDS;
using UnityEngine;

namespace QualeVo.CCDS
{

    [AddComponentMenu("ValvoLor Games/CCDS/Managers/CCDS Tutorial Manager")]
    public class CCDS_TutorialManager : ACCDS_Manager
    {
        private static CCDS_TutorialManager instance;

        public static CCDS_TutorialManager Instance
        {
            get
            {
                if (instance == null)
                    instance = FindAnyObjectByType<CCDS_TutorialManager>();
                return instance;
            }
        }

        [Header("Tutorial Settings")]
        [Tooltip("All tutorial data assets in the project.")]
        public List<CCDS_TutorialData> allTutorials = new List<CCDS_TutorialData>();

        [Tooltip("Reference to the tutorial popup prefab or scene instance.")]
        public CCDS_TutorialPopup tutorialPopupPrefab;

        [Tooltip("Enable tutorial system globally.")]
        public bool tutorialsEnabled = true;

        // Tutorial queue
        private Queue<CCDS_TutorialData> tutorialQueue = new Queue<CCDS_TutorialData>();
        private CCDS_TutorialPopup currentPopupInstance;
        private bool isShowingTutorial = false;
        private List<CCDS_TutorialData.TutorialID> completedThisSession = new List<CCDS_TutorialData.TutorialID>();


        
        private void Awake()
        {
            if (instance == null)
            {
                instance = this;
                DontDestroyOnLoad(gameObject);
            }
            else if (instance != this)
            {
                Destroy(gameObject);

                return;
            }
        }

        private void Start()
        {
            if (instance != this) return;

            if (tutorialPopupPrefab == null)
            {
                CCDS.DebugLogWarning("CCDS Tutorial Manager: Tutorial popup prefab is not assigned! Tutorials will not be displayed.");
            }

            LoadTutorialProgress();
        }

        private void OnDisable()
        {
            if (instance != this) return;

            if (tutorialQueue != null)
                tutorialQueue.Clear();

            isShowingTutorial = false;

            if (currentPopupInstance != null)
            {
                Destroy(currentPopupInstance.gameObject);
                currentPopupInstance = null;
            }
        }

        private void OnDestroy()
        {
            if (instance != this) return;

            if (tutorialQueue != null)
                tutorialQueue.Clear();

            if (currentPopupInstance != null)
            {
                Destroy(currentPopupInstance.gameObject);
                currentPopupInstance = null;
            }

            isShowingTutorial = false;
        }

        /// <summary>
        /// Show a tutorial by ID.
        /// </summary>
        public bool ShowTutorial(CCDS_TutorialData.TutorialID tutorialID)
        {
            // Check if tutorials are enabled
            if (!tutorialsEnabled)
                return false;

            // Check if popup prefab is assigned
            if (tutorialPopupPrefab == null)
            {
                CCDS.DebugLogError("CCDS Tutorial Manager: Cannot show tutorial - popup prefab is not assigned!");
                return false;
            }

            // Check if player has skipped all tutorials
            if (CCDS_SaveGameManager.saveData != null && CCDS_SaveGameManager.saveData.tutorialsSkipped)
                return false;

            // Check if tutorial was already completed
            if (IsTutorialCompleted(tutorialID))
                return false;

            // Find tutorial data
            CCDS_TutorialData tutorialData = GetTutorialData(tutorialID);
            if (tutorialData == null)
            {
                CCDS.DebugLogError("CCDS Tutorial Manager: Tutorial data not found for ID: " + tutorialID.ToString());
                return false;
            }

            // Add to queue
            tutorialQueue.Enqueue(tutorialData);

            // Start showing tutorials if not already
            if (!isShowingTutorial)
            {
                StartCoroutine(ProcessTutorialQueue());
            }

            return true;
        }

        /// <summary>
        /// Show multiple tutorials in sequence.
        /// </summary>
        public void ShowTutorialSequence(List<CCDS_TutorialData.TutorialID> tutorialIDs)
        {
            for (int i = 0; i < tutorialIDs.Count; i++)
            {
                ShowTutorial(tutorialIDs[i]);
            }
        }

        /// <summary>
        /// Mark a tutorial as completed.
        /// </summary>
        public void CompleteTutorial(CCDS_TutorialData.TutorialID tutorialID)
        {
            if (!completedThisSession.Contains(tutorialID))
                completedThisSession.Add(tutorialID);

            // Save progress
            SaveTutorialProgress(tutorialID);
        }

        /// <summary>
        /// Skip all remaining tutorials.
        /// </summary>
        public void SkipAllTutorials()
        {
            tutorialQueue.Clear();

            if (currentPopupInstance != null)
            {
                Destroy(currentPopupInstance.gameObject);
                currentPopupInstance = null;
            }

            isShowingTutorial = false;

            // Save that tutorials were skipped
            if (CCDS_SaveGameManager.Instance != null && CCDS_SaveGameManager.saveData != null)
            {
                CCDS_SaveGameManager.saveData.tutorialsSkipped = true;
                // Save() writes only data marked dirty.
                CCDS_SaveGameManager.MarkDirty();
                CCDS_SaveGameManager.Save();
            }
        }

        /// <summary>
        /// Check if a tutorial has been completed.
        /// </summary>
        public bool IsTutorialCompleted(CCDS_TutorialData.TutorialID tutorialID)
        {
            // Check session first
            if (completedThisSession.Contains(tutorialID))
                return true;

            // Check save data
            if (CCDS_SaveGameManager.saveData != null && CCDS_SaveGameManager.saveData.completedTutorials != null)
            {
                return CCDS_SaveGameManager.saveData.completedTutorials.Contains(tutorialID.ToString());
            }

            return false;
        }

        /// <summary>
        /// Check if all tutorials in a category are completed.
        /// </summary>
        public bool IsCategoryCompleted(CCDS_TutorialData.TutorialCategory category)
        {
            for (int i = 0; i < allTutorials.Count; i++)
            {
                if (allTutorials[i] != null && allTutorials[i].category == category)
                {
                    if (!IsTutorialCompleted(allTutorials[i].tutorialID))
                        return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Reset all tutorial progress.
        /// </summary>
        public void ResetAllTutorials()
        {
            completedThisSession.Clear();
            tutorialQueue.Clear();

            if (CCDS_SaveGameManager.saveData != null)
            {
                CCDS_SaveGameManager.saveData.completedTutorials.Clear();
                CCDS_SaveGameManager.saveData.tutorialsSkipped = false;
                // Save() writes only data marked dirty.
                CCDS_SaveGameManager.MarkDirty();
                CCDS_SaveGameManager.Save();
            }
        }

        /// <summary>
        /// Get tutorial completion percentage.
        /// </summary>
        public float GetCompletionPercentage()
        {
            if (allTutorials.Count == 0)
                return 0f;

            int completed = 0;
            for (int i = 0; i < allTutorials.Count; i++)
            {
                if (allTutorials[i] != null && IsTutorialCompleted(allTutorials[i].tutorialID))
                    completed++;
            }

            return (float)completed / allTutorials.Count * 100f;
        }

        // ===== INTERNAL METHODS =====

        private IEnumerator ProcessTutorialQueue()
        {
            isShowingTutorial = true;

            while (tutorialQueue.Count > 0)
            {
                CCDS_TutorialData tutorialData = tutorialQueue.Dequeue();

                if (tutorialData == null)
                    continue;

                // Get appropriate popup parent for current UI system
                Transform popupParent = GetPopupParent();
                if (popupParent == null)
                {
                    CCDS.DebugLogError("CCDS Tutorial Manager: No valid popup parent found for current scene! Skipping tutorial.");
                    continue;
                }

                // Instantiate popup in the correct parent
                currentPopupInstance = Instantiate(tutorialPopupPrefab, popupParent);
                
                // Ensure the popup is properly positioned and scaled
                RectTransform popupRect = currentPopupInstance.GetComponent<RectTransform>();
                if (popupRect != null)
                {
                    // Center it and make it fill the parent
                    popupRect.anchorMin = Vector2.zero;
                    popupRect.anchorMax = Vector2.one;
                    popupRect.offsetMin = Vector2.zero;
                    popupRect.offsetMax = Vector2.zero;
                    popupRect.localScale = Vector3.one;
                    popupRect.localPosition = Vector3.zero;
                }

                // Setup popup with tutorial data
                currentPopupInstance.SetupTutorial(tutorialData);

                // Wait until popup is dismissed (either by user or auto-dismiss)
                while (currentPopupInstance != null)
                {
                    yield return null;
                }

                // Mark as completed
                CompleteTutorial(tutorialData.tutorialID);

                // Small delay between tutorials
                yield return new WaitForSecondsRealtime(0.5f);
            }

            isShowingTutorial = false;
        }

        private CCDS_TutorialData GetTutorialData(CCDS_TutorialData.TutorialID tutorialID)
        {
            for (int i = 0; i < allTutorials.Count; i++)
            {
                if (allTutorials[i] != null && allTutorials[i].tutorialID == tutorialID)
                    return allTutorials[i];
            }
            return null;
        }

        private void LoadTutorialProgress()
        {
            if (CCDS_SaveGameManager.saveData == null)
                return;

            // Load completed tutorials from save data
            // Already handled by CCDS_SaveGameManager
        }

        private void SaveTutorialProgress(CCDS_TutorialData.TutorialID tutorialID)
        {
            if (CCDS_SaveGameManager.saveData == null)
                return;

            // Ensure completedTutorials list is initialized
            if (CCDS_SaveGameManager.saveData.completedTutorials == null)
                CCDS_SaveGameManager.saveData.completedTutorials = new List<string>();

            string tutorialKey = tutorialID.ToString();
            if (!CCDS_SaveGameManager.saveData.completedTutorials.Contains(tutorialKey))
            {
                CCDS_SaveGameManager.saveData.completedTutorials.Add(tutorialKey);
                // Save() writes only data marked dirty.
                CCDS_SaveGameManager.MarkDirty();
                CCDS_SaveGameManager.Save();
            }
        }

        /// <summary>
        /// Called when a tutorial popup is dismissed. Sets currentPopupInstance to null to unblock queue processing.
        /// </summary>
        public void OnPopupDismissed(CCDS_TutorialPopup popup)
        {
            if (currentPopupInstance == popup)
            {
                currentPopupInstance = null;
            }
        }

        /// <summary>
        /// Gets the appropriate popup parent for the current scene's UI system.
        /// Looks for CCDS_TutorialPopupParent marker in the scene.
        /// </summary>
        private Transform GetPopupParent()
        {
            // Look for the marker component in the scene
            CCDS_TutorialPopupParent markerParent = FindAnyObjectByType<CCDS_TutorialPopupParent>();
            
            if (markerParent != null)
            {
                return markerParent.transform;
            }

            // Fallback: try to find any Canvas in the scene
            // This shouldn't happen if users follow the integration guide
            Canvas fallbackCanvas = null;

            // Try MainMenu Canvas
            if (CCDS_UI_MainMenuManager.Instance != null)
            {
                fallbackCanvas = CCDS_UI_MainMenuManager.Instance.GetComponentInParent<Canvas>();
                if (fallbackCanvas == null)
                {
                    fallbackCanvas = CCDS_UI_MainMenuManager.Instance.GetComponentInChildren<Canvas>();
                }
            }

            // Try Gameplay Canvas
            if (fallbackCanvas == null && CCDS_UI_Manager.Instance != null)
            {
                fallbackCanvas = CCDS_UI_Manager.Instance.GetComponentInParent<Canvas>();
                if (fallbackCanvas == null)
                {
                    fallbackCanvas = CCDS_UI_Manager.Instance.GetComponentInChildren<Canvas>();
                }
            }

            // Try to find any Canvas in the scene
            if (fallbackCanvas == null)
            {
                fallbackCanvas = FindAnyObjectByType<Canvas>();
            }

            // Last resort: Create a temporary popup parent
            if (fallbackCanvas != null)
            {
                // Create a temporary child object to hold tutorial popups
                GameObject tutorialParent = new GameObject("CCDS_TutorialPopupParent");
                RectTransform parentRect = tutorialParent.AddComponent<RectTransform>();
                parentRect.SetParent(fallbackCanvas.transform, false);
                
                // Make it fill the canvas
                parentRect.anchorMin = Vector2.zero;
                parentRect.anchorMax = Vector2.one;
                parentRect.offsetMin = Vector2.zero;
                parentRect.offsetMax = Vector2.zero;
                parentRect.pivot = new Vector2(0.5f, 0.5f);
                parentRect.localScale = Vector3.one;
                parentRect.localRotation = Quaternion.identity;
                
                // Add the marker component
                tutorialParent.AddComponent<CCDS_TutorialPopupParent>();
                
                CCDS.DebugLogWarning("CCDS Tutorial Manager: Auto-created fallback tutorial popup parent. For better control, manually add CCDS_TutorialPopupParent component to your Canvas prefabs.");
                return parentRect;
            }

            CCDS.DebugLogError("CCDS Tutorial Manager: No Canvas found in the scene! Cannot create tutorial popup parent.");
            return null;
        }

        private void Reset()
        {
            if (tutorialPopupPrefab == null && CCDS_Settings.Instance != null && CCDS_Settings.Instance.tutorialPopupPrefab != null)
            {
                tutorialPopupPrefab = CCDS_Settings.Instance.tutorialPopupPrefab;
            }

            // Auto-load all CCDS_TutorialData assets from Resources/Tutorials
            var loadedTutorials = Resources.LoadAll<CCDS_TutorialData>("Tutorials");
            if (loadedTutorials != null && loadedTutorials.Length > 0)
            {
                allTutorials = new List<CCDS_TutorialData>(loadedTutorials);
            }
        }

        [Header("--- DO NOT TOUCH THIS! ---")]
        [Tooltip("When enabled, editor will always open the first tab instead of remembering last selection. Auto-resets to false after first use.")]
        public bool firstTimeUsed = true;
    }
}
