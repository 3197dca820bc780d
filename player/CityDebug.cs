using System.Collections.Generic;
using System.Reflection;
using System.Text.RegularExpressions;
using QualeVo.CCDS;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

/// <summary>
/// The city's debug tools: the debug console on a canvas of its own (F9 shows it; "Console Clear Button",
/// "Console Close Button"), the debug panel (F12) with its UI and its four modules (Performance, Vehicle,
/// Missions, Multiplayer), the enhanced camera effects on the player camera and a minimap camera high above.
/// Every widget a module or the panel UI takes is built under the panel, named after its field with the
/// module's word in front ("Vehicle Repair Button", "Missions Start Mission Button", "Debug Pause Button"...);
/// the tab buttons are copies of one prefab and are clicked by their labels (the module names).
/// </summary>
public static class CityDebug
{
    /// <summary>
    /// Builds the debug objects inactive and wakes them once the scene is loaded: in a loaded scene every object
    /// is active before any wakes, and the panel's modules look the managers up as they start. The enhanced
    /// camera goes on the player camera among the scene's roots.
    /// </summary>
    public static void Build(List<GameObject> roots)
    {
        var debug = new List<GameObject>();
        void Wake(Scene scene, LoadSceneMode mode)
        {
            SceneManager.sceneLoaded -= Wake;
            foreach (GameObject go in debug)
                go.SetActive(true);
        }
        SceneManager.sceneLoaded += Wake;

        GameObject consoleCanvas = Scenes.Canvas(debug, "CCDS_DebugConsole");
        CCDS_DebugConsole console = consoleCanvas.AddComponent<CCDS_DebugConsole>();
        RectTransform consolePanel = Scenes.Widget("Debug Console Panel", consoleCanvas.transform, new Vector2(0f, 300f), new Vector2(900f, 400f));
        console.panelObject = consolePanel.gameObject;
        console.canvasGroup = console.panelObject.AddComponent<CanvasGroup>();
        console.scrollRect = console.panelObject.AddComponent<ScrollRect>();
        Fill(console, "Console", consolePanel);

        // The panel's canvas group sits on a child, so that hiding it leaves the panel (and F12) running.
        GameObject canvas = Scenes.Canvas(debug, "CCDS_DebugPanel");
        CCDS_DebugPanel panel = canvas.AddComponent<CCDS_DebugPanel>();
        panel.debugConsole = console;
        RectTransform group = Scenes.Widget("Debug Panel", canvas.transform, Vector2.zero, new Vector2(1000f, 800f));
        panel.canvasGroup = group.gameObject.AddComponent<CanvasGroup>();
        panel.uiController = group.gameObject.AddComponent<CCDS_DebugPanelUI>();
        panel.uiController.debugPanel = panel;
        panel.uiController.tabButtonContainer = Scenes.Widget("Debug Tabs", group, new Vector2(0f, 370f), new Vector2(1000f, 40f));
        panel.uiController.tabContentContainer = Scenes.Widget("Debug Tab Content", group, new Vector2(0f, -40f), new Vector2(1000f, 600f));
        panel.uiController.quickActionsContainer = Scenes.Widget("Debug Quick Actions", group, new Vector2(0f, -370f), new Vector2(1000f, 40f));
        panel.uiController.tabButtonPrefab = TabButton();
        Fill(panel.uiController, "Debug", (RectTransform)panel.uiController.quickActionsContainer);
        panel.uiController.titleText.text = "CCDS Debug Panel";

        // Each module sits on a child of the panel that stays active; its content is a tab under the panel.
        Module<CCDS_DebugModule_Performance>(panel, "Performance");
        Module<CCDS_DebugModule_Vehicle>(panel, "Vehicle");
        Module<CCDS_DebugModule_Mission>(panel, "Missions");
        Module<CCDS_DebugModule_Multiplayer>(panel, "Multiplayer");

        roots.Find(r => r.name == "CCDS_Camera").GetComponentInChildren<RCCP_Camera>(true).gameObject.AddComponent<CCDS_Camera_Enhanced>();
        GameObject minimap = Scenes.Root(debug, "CCDS_Minimap_Camera");
        minimap.transform.SetPositionAndRotation(new Vector3(0f, 150f, 0f), Quaternion.Euler(90f, 0f, 0f));
        minimap.AddComponent<CCDS_Minimap_Camera>();
    }

    private static void Module<T>(CCDS_DebugPanel panel, string word) where T : CCDS_DebugModule
    {
        T module = Vehicles.Child(panel.gameObject, "Debug Module " + word).AddComponent<T>();
        RectTransform content = Scenes.Widget(word + " Tab", panel.uiController.tabContentContainer, Vector2.zero, new Vector2(1000f, 600f));
        module.contentPanel = content.gameObject;
        Fill(module, word, content);
    }

    /// <summary>The tab button prefab: a button with its label.</summary>
    private static GameObject TabButton()
    {
        EngineHost.BuildingAssets = true;
        var button = new GameObject("Debug Tab Button", typeof(RectTransform));
        ((RectTransform)button.transform).sizeDelta = new Vector2(200f, 36f);
        button.AddComponent<Image>();
        button.AddComponent<Button>();
        Scenes.Text("Label", button.transform, Vector2.zero, new Vector2(200f, 36f));
        EngineHost.BuildingAssets = false;
        return button;
    }

    /// <summary>
    /// Builds a widget for every empty button, toggle, slider, dropdown, input field and text field of the
    /// component, in rows of four under the parent, named by the word and the field's name in words. A
    /// button's label is the text field named after the button, when there is one.
    /// </summary>
    private static void Fill(Component owner, string word, RectTransform parent)
    {
        int i = 0;
        foreach (FieldInfo field in owner.GetType().GetFields(BindingFlags.Public | BindingFlags.Instance)) {
            System.Type type = field.FieldType;
            if (field.GetValue(owner) as Object != null || !(type == typeof(Button) || type == typeof(Toggle) || type == typeof(Slider)
                || type == typeof(TMP_Dropdown) || type == typeof(TMP_InputField) || type == typeof(TextMeshProUGUI)))
                continue;
            string name = word + " " + Regex.Replace(field.Name, "(?<=[a-z])(?=[A-Z])|(?<=[A-Z])(?=[A-Z][a-z])", " ");
            name = char.ToUpperInvariant(name[0]) + name.Substring(1);
            name = Regex.Replace(name, " [a-z]", m => m.Value.ToUpperInvariant());
            Vector2 position = new Vector2(-375f + 250f * (i % 4), 260f - 40f * (i / 4));
            i++;
            FieldInfo button = owner.GetType().GetField(field.Name.Replace("ButtonText", "Button"));
            if (type == typeof(TextMeshProUGUI) && button != field && button?.GetValue(owner) is Button b) {
                field.SetValue(owner, b.GetComponentInChildren<TextMeshProUGUI>(true));
                continue;
            }
            GameObject go = Scenes.Widget(name, parent, position, new Vector2(240f, 34f)).gameObject;
            if (type == typeof(Button) || type == typeof(Toggle))
                go.AddComponent<Image>();
            Component widget = go.AddComponent(type);
            field.SetValue(owner, widget);
            if (widget is Button)
                Scenes.Text(name + " Text", go.transform, Vector2.zero, new Vector2(240f, 34f));
            if (widget is TextMeshProUGUI text)
                text.raycastTarget = false;
        }
    }
}
