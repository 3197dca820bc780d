using System.Collections.Generic;
using QualeVo.CCDS;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// The city's tutorials: the tutorial manager with every tutorial data asset under Resources/Tutorials (what its
/// editor Reset gathers), the popup prefab in the game's settings, and a popup parent on a canvas of its own. The
/// popup pops its panel in and shows the tutorial's title and text; "Tutorial Close Button" closes it (and the next
/// queued one follows), "Tutorial Skip All Button" skips every tutorial for good.
/// </summary>
public static class CityTutorials
{
    /// <summary>Builds the tutorial objects inactive and adds them to the scene's roots, to be woken with the rest.</summary>
    public static void Build(List<GameObject> roots)
    {
        CCDS_Settings settings = CCDS_Settings.Instance;
        if (settings.tutorialPopupPrefab == null)
            settings.tutorialPopupPrefab = Popup();

        CCDS_TutorialManager tutorials = Scenes.Root(roots, "CCDS_TutorialManager").AddComponent<CCDS_TutorialManager>();
        tutorials.tutorialPopupPrefab = settings.tutorialPopupPrefab;
        tutorials.allTutorials = new List<CCDS_TutorialData>(Resources.LoadAll<CCDS_TutorialData>("Tutorials"));
        Scenes.Canvas(roots, "CCDS_Tutorial_Canvas").AddComponent<CCDS_TutorialPopupParent>();
    }

    /// <summary>The popup prefab: a dark overlay and a panel with the title, text, image and two buttons.</summary>
    private static CCDS_TutorialPopup Popup()
    {
        EngineHost.BuildingAssets = true;
        var root = new GameObject("CCDS_TutorialPopup", typeof(RectTransform));
        CCDS_TutorialPopup popup = root.AddComponent<CCDS_TutorialPopup>();

        RectTransform overlay = Scenes.Widget("Background Overlay", root.transform, Vector2.zero, Vector2.zero);
        overlay.anchorMin = Vector2.zero;
        overlay.anchorMax = Vector2.one;
        popup.backgroundOverlay = overlay.gameObject.AddComponent<Image>();
        popup.backgroundOverlay.color = new Color(0f, 0f, 0f, 0.6f);

        RectTransform panel = Scenes.Widget("Tutorial Panel", root.transform, Vector2.zero, new Vector2(600f, 360f));
        popup.popupPanel = panel.gameObject;
        panel.gameObject.AddComponent<Image>();
        CCDS_UI_PanelTransition transition = panel.gameObject.AddComponent<CCDS_UI_PanelTransition>();
        transition.transitionType = CCDS_UI_PanelTransition.TransitionType.FadeScale;

        popup.titleText = Label("Tutorial Title", panel, new Vector2(0f, 140f));
        popup.descriptionText = Label("Tutorial Description", panel, new Vector2(0f, 40f));
        popup.tutorialImage = Scenes.Widget("Tutorial Image", panel, new Vector2(0f, -60f), new Vector2(120f, 80f)).gameObject.AddComponent<Image>();

        RectTransform buttons = Scenes.Widget("Tutorial Buttons", panel, new Vector2(0f, -140f), new Vector2(560f, 50f));
        buttons.gameObject.AddComponent<CCDS_UI_LayoutGroupElementPopper>();
        popup.skipAllButton = Button("Tutorial Skip All Button", buttons, new Vector2(-140f, 0f), "Skip All");
        popup.skipMessageButton = Button("Tutorial Close Button", buttons, new Vector2(140f, 0f), "Got It");
        EngineHost.BuildingAssets = false;
        return popup;
    }

    private static Button Button(string name, RectTransform parent, Vector2 position, string text) => Scenes.Button(name, parent, position, new Vector2(240f, 50f), text);

    private static TextMeshProUGUI Label(string name, RectTransform parent, Vector2 position) => Scenes.Text(name, parent, position, new Vector2(560f, 60f));
}
