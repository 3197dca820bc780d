using System;
using UnityEngine;

/// <summary>
/// Defines a UI theme as a set of sprite replacements for the canvas.
/// </summary>
[CreateAssetMenu(fileName = "RCCP_UI_Theme", menuName = "BoneCracker Games/Realistic Car Controller Pro/UI/UI Theme")]
public class RCCP_UI_Theme : ScriptableObject
{

    /// <summary>
    /// Matched by sprite reference, so any canvas Image showing original switches to themed.
    /// </summary>
    [Serializable]
    public class SpritePair
    {
        [Tooltip("Default sprite used by the canvas.")]
        public Sprite original;

        [Tooltip("Themed sprite that replaces it.")]
        public Sprite themed;
    }

    [Tooltip("Display name of the theme.")]
    public string themeName = "New Theme";

    /// <summary>
    /// The applier skips pairs missing either sprite, and pairs repeating an earlier original.
    /// </summary>
    [Tooltip("Sprite replacements of this theme.")]
    public SpritePair[] spritePairs;

}
