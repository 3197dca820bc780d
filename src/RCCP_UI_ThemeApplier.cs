using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Switches the sprites of every Image in the canvas between the default look and the
/// selected theme. Place this Component on the root canvas GameObject.
/// </summary>
[AddComponentMenu("BoneCracker Games/Realistic Car Controller Pro/UI/RCCP UI Theme Applier")]
public class RCCP_UI_ThemeApplier : MonoBehaviour
{

    [Tooltip("Available themes. Index 0 in the selector is the default look; themes start at index 1.")]
    public RCCP_UI_Theme[] themes;

    [Tooltip("Active selection. 0 is default, 1..n maps to the themes array.")]
    [Min(0f)] public int activeTheme;

    [Tooltip("Optional settings dropdown displaying the current theme.")]
    public TMP_Dropdown themeDropdown;

    /// <summary>
    /// The saved selection persists across sessions and overrides the serialized activeTheme on
    /// enable.
    /// </summary>
    private const string themePrefKey = "RCCP_ModernUITheme";

    /// <summary>
    /// Holds each Image's sprite from before its first swap, so every theme switch starts from the
    /// default look instead of chaining replacements.
    /// </summary>
    private readonly Dictionary<Image, Sprite> defaultSprites = new Dictionary<Image, Sprite>();

    private void OnEnable()
    {
        if (PlayerPrefs.HasKey(themePrefKey))
            activeTheme = PlayerPrefs.GetInt(themePrefKey, activeTheme);

        ApplyTheme();
    }

    /// <summary>
    /// Sets the active theme. This method can be called from a dropdown or button OnValueChanged event (0 - Default, 1..n - Themes).
    /// </summary>
    public void SetTheme(int themeIndex)
    {
        // The upper bound is themes.Length because 0 is reserved for the default look; with 3
        // themes, 7 becomes 3.
        activeTheme = Mathf.Clamp(themeIndex, 0, themes != null ? themes.Length : 0);
        PlayerPrefs.SetInt(themePrefKey, activeTheme);
        ApplyTheme();
    }

    /// <summary>
    /// Applies the active theme by replacing matching sprites on all Images.
    /// </summary>
    public void ApplyTheme()
    {
        // Restore the default sprites first.
        foreach (KeyValuePair<Image, Sprite> pair in defaultSprites)
        {
            // Destroyed Images remain as keys but are skipped.
            if (pair.Key)
                pair.Key.sprite = pair.Value;
        }

        // Selection 1 maps to themes[0]; 0 or an out-of-range value gives no theme, leaving only
        // the restored defaults.
        RCCP_UI_Theme theme = activeTheme > 0 && themes != null && activeTheme <= themes.Length ? themes[activeTheme - 1] : null;

        if (theme != null && theme.spritePairs != null)
        {
            Dictionary<Sprite, Sprite> map = new Dictionary<Sprite, Sprite>();

            for (int i = 0; i < theme.spritePairs.Length; i++)
            {
                RCCP_UI_Theme.SpritePair pair = theme.spritePairs[i];
                // The first pair for an original wins.
                if (pair != null && pair.original && pair.themed && !map.ContainsKey(pair.original))
                    map.Add(pair.original, pair.themed);
            }

            // Includes inactive children so hidden panels are themed too.
            Image[] images = GetComponentsInChildren<Image>(true);

            for (int i = 0; i < images.Length; i++)
            {
                Image image = images[i];

                if (!image || !image.sprite)
                    continue;

                if (map.TryGetValue(image.sprite, out Sprite replacement))
                {
                    // Only the first capture is kept, which is the default sprite because defaults
                    // are restored before each pass.
                    if (!defaultSprites.ContainsKey(image))
                        defaultSprites.Add(image, image.sprite);

                    image.sprite = replacement;
                }
            }
        }

        if (themeDropdown)
            themeDropdown.SetValueWithoutNotify(activeTheme);
    }

}
