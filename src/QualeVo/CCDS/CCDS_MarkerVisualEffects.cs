/*
 * Tints a marker's renderers with one of five configurable colors chosen by its MarkerState. Awake
 * optionally moves the object onto the marker layer, gives each renderer its own material instance
 * and paints the current state's color. SetMarkerState then swaps the state and repaints. The
 * instances are kept in materialInstances so OnDestroy can destroy them, and ApplyCurrentColor
 * builds them lazily if it runs before they exist.
 */
using System;
using UnityEngine;

namespace QualeVo.CCDS
{
    [AddComponentMenu("BoneCracker Games/CCDS/Misc/CCDS Marker Visual Effects")]
    public class CCDS_MarkerVisualEffects : ACCDS_Component
    {
        [Space]
        [Tooltip("Color for available marker state")]
        public Color colorAvailable = new Color(0f, 1f, 1f, 1f);
        [Tooltip("Color for cooldown marker state")]
        public Color colorCooldown = new Color(1f, 0f, 0f, 1f);
        [Tooltip("Color for waiting players state")]
        public Color colorWaiting = new Color(1f, 0.67f, 0f, 1f);
        [Tooltip("Color for disabled state")]
        public Color colorDisabled = new Color(0.5f, 0.5f, 0.5f, 1f);
        [Tooltip("Color for mission in progress state")]
        public Color colorInProgress = new Color(0.6f, 0.2f, 0.8f, 1f);
        [Tooltip("Array of renderers to apply color effects to")]
        public Renderer[] renderers;
        /// <summary>
        /// Holds Available, the enum's first value, until SetMarkerState is called.
        /// </summary>
        private MarkerState currentState;
        private Material[] materialInstances;
        /// <summary>
        /// Stays false when renderers was empty or unassigned, so every ApplyCurrentColor call
        /// retries initialization.
        /// </summary>
        private bool initialized;

        private void Awake()
        {
            // Ensure layer is properly set on Awake
            if (CCDS_Settings.Instance != null && CCDS_Settings.Instance.enableAutoLayerManagement)
            {
                CCDS.EnsureLayer(gameObject, CCDS_Settings.Instance.layerCCDSMarker, true);
            }

            InitializeMaterials();
            ApplyCurrentColor();
        }

        private void OnDestroy()
        {
            CleanupMaterials();
        }

        public void SetMarkerState(MarkerState state)
        {
            currentState = state;
            ApplyCurrentColor();
        }

        private void InitializeMaterials()
        {
            // Returns without allocating when there is nothing to tint, which leaves
            // materialInstances null so ApplyCurrentColor stops early.
            if (initialized || renderers == null || renderers.Length == 0)
            {
                return;
            }

            materialInstances = new Material[renderers.Length];
            for (int i = 0; i < renderers.Length; i++)
            {
                if (renderers[i] != null)
                {
                    // Reading Renderer.material gives this renderer its own material instance, so
                    // tinting this marker leaves the shared asset and other objects untouched. A
                    // null slot in renderers leaves a null entry that later loops skip.
                    materialInstances[i] = renderers[i].material;
                    renderers[i].material = materialInstances[i];
                }
            }
            initialized = true;
        }

        private Color GetCurrentStateColor()
        {
            // Any value outside the five named states falls back to the available color.
            return currentState switch
            {
                MarkerState.Available => colorAvailable,
                MarkerState.Cooldown => colorCooldown,
                MarkerState.WaitingPlayers => colorWaiting,
                MarkerState.InProgress => colorInProgress,
                MarkerState.Disabled => colorDisabled,
                _ => colorAvailable,
            };
        }

        private void ApplyCurrentColor()
        {
            if (!initialized)
            {
                InitializeMaterials();
            }

            if (materialInstances == null)
            {
                return;
            }

            Color targetColor = GetCurrentStateColor();

            for (int i = 0; i < materialInstances.Length; i++)
            {
                if (materialInstances[i] != null)
                {
                    materialInstances[i].color = targetColor;

                    // Adjust emission for better visibility
                    if (materialInstances[i].HasProperty("_EmissionColor"))
                    {
                        // Doubling brightens the glow, so cooldown red (1,0,0,1) becomes (2,0,0,2)
                        // before alpha is reset to 1. Shaders without an _EmissionColor property
                        // only get the base color.
                        Color emissionColor = targetColor * 2f;
                        emissionColor.a = 1f;
                        materialInstances[i].SetColor("_EmissionColor", emissionColor);
                    }
                }
            }
        }

        private void CleanupMaterials()
        {
            if (materialInstances == null)
            {
                return;
            }

            foreach (var mat in materialInstances)
            {
                if (mat != null)
                {
                    Destroy(mat);
                }
            }

            // Clearing both the array and the flag makes a later ApplyCurrentColor build new
            // instances instead of writing to the destroyed materials.
            materialInstances = null;
            initialized = false;
        }

        public enum MarkerState
        {
            Available,
            Cooldown,
            WaitingPlayers,
            InProgress,
            Disabled
        }
    }
}
