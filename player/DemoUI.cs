using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

/// <summary>
/// The demo scene's UI, as the scene file would hold it: the demo manager with its vehicle buttons, the dashboard
/// with its readouts, the settings and customization panels, the damage HUD, the mobile controls with their layout
/// editor, and the camera drag area. Every button and dropdown is wired to the method the inspector would call on
/// it, and every widget has a name of its own, so that the host's click and type commands reach it. No art: the
/// images have no sprites, except the panel backgrounds that the theme swaps.
/// </summary>
public static class DemoUI
{
    /// <summary>The sprite of the panel backgrounds in the default look.</summary>
    private static Sprite panelSprite;

    /// <summary>The sprite that the "Dark" theme puts in place of the panel sprite.</summary>
    private static Sprite darkPanelSprite;

    /// <summary>
    /// Builds the demo manager and the UI. The canvas is built inactive and woken at the end, so that every
    /// component wakes with its fields set, as when a scene loads.
    /// </summary>
    public static void Build()
    {
        panelSprite = PlaceholderSprite("Panel");
        darkPanelSprite = PlaceholderSprite("Panel Dark");

        new GameObject("EventSystem").AddComponent<EventSystem>();
        RCCP_Demo demo = new GameObject("RCCP_Demo").AddComponent<RCCP_Demo>();

        GameObject canvas = new GameObject("UI Canvas", typeof(RectTransform));
        canvas.SetActive(false);
        canvas.AddComponent<Canvas>();
        CanvasScaler scaler = canvas.AddComponent<CanvasScaler>();
        scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
        scaler.referenceResolution = new Vector2(1920f, 1080f);
        canvas.AddComponent<GraphicRaycaster>();

        GameObject drag = Scenes.Stretch(Widget("Camera Drag Area", canvas)).gameObject;
        drag.AddComponent<Image>().color = new Color(0f, 0f, 0f, 0f);
        drag.AddComponent<RCCP_UI_Drag>();

        RCCP_UI_ModernDashboard dashboard = Dashboard(canvas, demo);
        GameObject settings = Settings(canvas, dashboard);
        GameObject customization = Customization(canvas, dashboard);
        dashboard.settings = settings;
        dashboard.customization = customization;
        DamageHUD(canvas);
        MobileControls(canvas, settings, dashboard);

        RCCP_UI_ThemeApplier themes = canvas.AddComponent<RCCP_UI_ThemeApplier>();
        RCCP_UI_Theme dark = ScriptableObject.CreateInstance<RCCP_UI_Theme>();
        dark.themeName = "Dark";
        dark.spritePairs = new[] { new RCCP_UI_Theme.SpritePair { original = panelSprite, themed = darkPanelSprite } };
        themes.themes = new[] { dark };
        themes.themeDropdown = settings.transform.Find("Dropdown Theme").GetComponent<TMP_Dropdown>();
        themes.themeDropdown.onValueChanged.AddListener(themes.SetTheme);

        canvas.AddComponent<RCCP_UI_ButtonTransition>();
        canvas.SetActive(true);
    }

    /// <summary>
    /// The "selection" scene: a showroom that warms up the demo vehicles behind a loading panel with a progress
    /// bar, and a camera orbiting the shown vehicle on its own, turned further by dragging on the screen.
    /// </summary>
    public static void BuildSelection()
    {
        new GameObject("RCCP_SceneManager").AddComponent<RCCP_SceneManager>();
        Scenes.Box("Ground", new Vector3(0f, -0.5f, 0f), new Vector3(40f, 1f, 40f));
        var showroom = new GameObject("Showroom");
        showroom.transform.position = new Vector3(0f, 0.6f, 0f);
        showroom.AddComponent<RCCP_CarSelectionExample>();
        var lens = new GameObject("Showroom Camera");
        lens.tag = "MainCamera";
        lens.AddComponent<Camera>();
        lens.AddComponent<RCCP_CameraCarSelection>().target = showroom.transform;
        lens.AddComponent<RCCP_ShowroomCamera>().target = showroom.transform;

        GameObject canvas = new GameObject("Selection Canvas", typeof(RectTransform));
        canvas.SetActive(false);
        canvas.AddComponent<Canvas>();
        canvas.AddComponent<GraphicRaycaster>();
        GameObject drag = Scenes.Stretch(Widget("Showroom Drag Area", canvas)).gameObject;
        drag.AddComponent<Image>().color = new Color(0f, 0f, 0f, 0f);
        drag.AddComponent<RCCP_UI_MobileDrag>();
        RCCP_UI_VehicleSelectionLoading loading = Scenes.Stretch(Widget("Vehicle Selection Loading", canvas)).gameObject.AddComponent<RCCP_UI_VehicleSelectionLoading>();
        loading.loadingPanel = Scenes.Stretch(Widget("Loading Panel", loading.gameObject)).gameObject;
        loading.progressFill = Picture("Loading Progress Fill", loading.loadingPanel);
        loading.progressLabel = Label("Loading Progress Label", loading.loadingPanel, "");
        canvas.SetActive(true);
    }

    /// <summary>
    /// The dashboard: the four gauge styles with their needles, fills and ticks, the speed, gear and system readouts,
    /// the meters, and the buttons that open the panels, pick and spawn a vehicle, restart and quit.
    /// </summary>
    private static RCCP_UI_ModernDashboard Dashboard(GameObject canvas, RCCP_Demo demo)
    {
        GameObject root = Scenes.Stretch(Widget("Dashboard", canvas)).gameObject;
        RCCP_UI_ModernDashboard dashboard = root.AddComponent<RCCP_UI_ModernDashboard>();

        GameObject gauges = Place(Widget("Gauges", root), new Vector2(1f, 0f), new Vector2(-260f, 260f), new Vector2(400f, 400f));
        GameObject radial = Scenes.Stretch(Widget("Gauge Radial", gauges)).gameObject;
        dashboard.rpmFill = Picture("RPM Fill", radial);
        dashboard.needlePivot = Widget("Needle Radial", radial);
        Tick("Tick_0", radial, 150f);
        GameObject analog = Scenes.Stretch(Widget("Gauge Analog", gauges)).gameObject;
        dashboard.analogNeedlePivot = Widget("Needle Analog", analog);
        Tick("Tick_0", analog, 170f);
        GameObject digital = Scenes.Stretch(Widget("Gauge Digital", gauges)).gameObject;
        dashboard.digitalRpmFill = Picture("Digital RPM Fill", digital);
        dashboard.digitalRpmText = Label("Digital RPM Text", digital, "0");
        GameObject minimal = Scenes.Stretch(Widget("Gauge Minimal", gauges)).gameObject;
        dashboard.gaugeStyleRoots = new[] { radial, analog, digital, minimal };

        dashboard.speedText = Label("Speed Text", gauges, "0");
        dashboard.speedUnitText = Label("Speed Unit Text", gauges, "KM/H");
        dashboard.gearText = Label("Gear Text", gauges, "N");
        dashboard.absIndicator = new Graphic[] { Picture("ABS Indicator", gauges) };
        dashboard.espIndicator = new Graphic[] { Picture("ESP Indicator", gauges) };
        dashboard.tcsIndicator = new Graphic[] { Picture("TCS Indicator", gauges) };
        dashboard.leftIndicatorImage = Picture("Left Signal Icon", gauges);
        dashboard.rightIndicatorImage = Picture("Right Signal Icon", gauges);
        dashboard.headlightImage = Picture("Headlight Icon", gauges);
        dashboard.damageFill = Picture("Damage Fill", gauges);
        dashboard.fuelFill = Picture("Fuel Fill", gauges);
        dashboard.nosFill = Picture("NOS Fill", gauges);
        dashboard.hudRoots = new[] { gauges };

        GameObject menu = Place(Widget("Menu Buttons", root), new Vector2(1f, 1f), new Vector2(-200f, -60f), new Vector2(360f, 80f));
        Button("Button Settings", menu, dashboard.ToggleSettings);
        Button("Button Customization", menu, dashboard.OpenCustomization);
        Button("Button Restart", menu, demo.RestartScene);
        Button("Button Quit", menu, demo.Quit);

        GameObject vehicles = Place(Widget("Vehicle Buttons", root), new Vector2(0f, 1f), new Vector2(200f, -60f), new Vector2(360f, 80f));
        RCCP_DemoVehicles registry = RCCP_DemoVehicles.Instance;
        for (int i = 0; i < registry.vehicles.Length; i++) {
            int index = i;
            Button("Button Vehicle " + (i + 1), vehicles, () => demo.SelectVehicle(index)).onClick.AddListener(demo.Spawn);
        }
        Button("Button Spawn Online", vehicles, demo.SpawnPhoton);
        return dashboard;
    }

    /// <summary>
    /// The settings panel (hidden at first, fading in): gauge style, theme, mobile controller and quality
    /// dropdowns, the layout editor's button, the credits, and its close button.
    /// </summary>
    private static GameObject Settings(GameObject canvas, RCCP_UI_ModernDashboard dashboard)
    {
        GameObject panel = Panel("Settings Panel", canvas);

        TMP_Dropdown gaugeStyle = Dropdown("Dropdown Gauge Style", panel, "Radial", "Analog", "Digital", "Minimal");
        gaugeStyle.onValueChanged.AddListener(dashboard.SetGaugeStyle);
        dashboard.gaugeStyleDropdown = gaugeStyle;

        Dropdown("Dropdown Theme", panel, "Default", "Dark");

        TMP_Dropdown controller = Dropdown("Dropdown Mobile Controller", panel, "Touch Screen", "Gyro", "Steering Wheel", "Joystick");
        controller.onValueChanged.AddListener(controller.gameObject.AddComponent<RCCP_UI_SetMobileController>().SetMobileController);

        TMP_Dropdown quality = Dropdown("Dropdown Quality", panel, QualitySettings.names);
        RCCP_UI_SetQuality setQuality = quality.gameObject.AddComponent<RCCP_UI_SetQuality>();
        quality.onValueChanged.AddListener(_ => setQuality.SetQualityLevel(quality));

        Label("Text Credits", panel, "").gameObject.AddComponent<RCCP_UI_CreditsText>();
        Button("Button Close Settings", panel, dashboard.CloseSettings);
        panel.SetActive(false);
        return panel;
    }

    /// <summary>
    /// The customization panel (hidden at first, fading in): decal locations and decals, neons, sirens, spoilers,
    /// wheels, the four upgrades with their level, bar and stat readouts, delete, and its close button.
    /// The materials are named as the cars' own, which the managers match by name.
    /// </summary>
    private static GameObject Customization(GameObject canvas, RCCP_UI_ModernDashboard dashboard)
    {
        GameObject panel = Panel("Customization Panel", canvas);

        string[] locations = { "Front", "Back", "Left", "Right" };
        for (int i = 0; i < locations.Length; i++) {
            RCCP_UI_DecalSetLocation location = Button("Button Decal " + locations[i], panel, null).gameObject.AddComponent<RCCP_UI_DecalSetLocation>();
            location.location = i;
            location.GetComponent<Button>().onClick.AddListener(location.Upgrade);
        }
        for (int i = 1; i <= 3; i++) {
            RCCP_UI_Decal decal = Button("Button Decal " + i, panel, null).gameObject.AddComponent<RCCP_UI_Decal>();
            decal.material = new Material(Shader.Find("Standard")) { name = "Decal " + i };
            decal.GetComponent<Button>().onClick.AddListener(decal.Upgrade);
        }
        foreach (string colour in new[] { "Blue", "Red", "Green" }) {
            RCCP_UI_Neon neon = Button("Button Neon " + colour, panel, null).gameObject.AddComponent<RCCP_UI_Neon>();
            neon.material = new Material(Shader.Find("Standard")) { name = "Neon " + colour };
            neon.GetComponent<Button>().onClick.AddListener(neon.Upgrade);
        }
        for (int i = 0; i < 2; i++) {
            RCCP_UI_Siren siren = Button("Button Siren " + (i + 1), panel, null).gameObject.AddComponent<RCCP_UI_Siren>();
            siren.index = i;
            siren.GetComponent<Button>().onClick.AddListener(siren.Upgrade);
            RCCP_UI_Spoiler spoiler = Button("Button Spoiler " + (i + 1), panel, null).gameObject.AddComponent<RCCP_UI_Spoiler>();
            spoiler.index = i;
            spoiler.GetComponent<Button>().onClick.AddListener(spoiler.OnClick);
            RCCP_UI_Wheel wheel = Button("Button Wheel " + (i + 1), panel, null).gameObject.AddComponent<RCCP_UI_Wheel>();
            wheel.wheelIndex = i;
            wheel.GetComponent<Button>().onClick.AddListener(wheel.OnClick);
        }
        foreach (RCCP_UI_Upgrade.UpgradeClass stat in System.Enum.GetValues(typeof(RCCP_UI_Upgrade.UpgradeClass))) {
            Button button = Button("Button Upgrade " + stat, panel, null);
            RCCP_UI_Upgrade upgrade = button.gameObject.AddComponent<RCCP_UI_Upgrade>();
            upgrade.upgradeClass = stat;
            upgrade.levelText = Widget(stat + " Level Text", button.gameObject).gameObject.AddComponent<Text>();
            upgrade.levelSlider = Widget(stat + " Level Slider", button.gameObject).gameObject.AddComponent<Slider>();
            upgrade.previewFill = Picture(stat + " Preview Fill", button.gameObject);
            upgrade.statText = Label(stat + " Stat Text", button.gameObject, "");
            button.onClick.AddListener(upgrade.OnClick);
        }
        Button delete = Button("Button Delete Customization", panel, null);
        delete.onClick.AddListener(delete.gameObject.AddComponent<RCCP_UI_DeleteCustomization>().OnClick);
        Button("Button Close Customization", panel, dashboard.CloseCustomization);
        panel.SetActive(false);
        return panel;
    }

    /// <summary>
    /// The damage HUD. Its canvas group sits on a child: the HUD hides that child, and would stop itself if the
    /// group were on its own object.
    /// </summary>
    private static void DamageHUD(GameObject canvas)
    {
        GameObject root = Place(Widget("Damage HUD", canvas), new Vector2(0f, 0f), new Vector2(200f, 200f), new Vector2(300f, 300f));
        RCCP_SportyDamageUI hud = root.AddComponent<RCCP_SportyDamageUI>();
        GameObject group = Scenes.Stretch(Widget("Damage HUD Group", root)).gameObject;
        hud.canvasGroup = group.AddComponent<CanvasGroup>();
        hud.frontZoneGlow = Picture("Front Zone Glow", group);
        hud.rearZoneGlow = Picture("Rear Zone Glow", group);
        hud.leftZoneGlow = Picture("Left Zone Glow", group);
        hud.rightZoneGlow = Picture("Right Zone Glow", group);
        hud.wheelFlatIcons = new Image[4];
        string[] wheels = { "FL", "FR", "RL", "RR" };
        for (int i = 0; i < 4; i++) {
            hud.wheelFlatIcons[i] = Picture("Flat Tyre " + wheels[i], group);
            hud.wheelFlatIcons[i].gameObject.SetActive(false);
        }
        hud.tempSlider = Widget("Engine Heat Slider", group).gameObject.AddComponent<Slider>();
        hud.tempGaugeFill = Picture("Engine Heat Fill", hud.tempSlider.gameObject);
        hud.fireWarningBadge = Picture("Fire Warning Badge", group).gameObject;
        hud.fireWarningBadge.SetActive(false);
        hud.fireIntensitySlider = Widget("Fire Intensity Slider", group).gameObject.AddComponent<Slider>();
    }

    /// <summary>
    /// The mobile controls inside a safe-area fitter (which stays active while the controls are hidden), and their
    /// layout editor: the manager, its overlay with the
    /// done, cancel and restore buttons, and the settings button that opens it.
    /// </summary>
    private static void MobileControls(GameObject canvas, GameObject settings, RCCP_UI_ModernDashboard dashboard)
    {
        RectTransform safeArea = Scenes.Stretch(Widget("Mobile Safe Area", canvas));
        safeArea.gameObject.AddComponent<RCCP_UI_MobileSafeArea>();
        RectTransform container = Scenes.Stretch(Widget("Mobile Controls", safeArea));
        RCCP_MobileInputs inputs = Widget("Mobile Inputs", canvas).gameObject.AddComponent<RCCP_MobileInputs>();
        inputs.mobileCanvas = container.gameObject;
        inputs.gas = Pedal("Gas Pedal", container, new Vector2(1f, 0f), new Vector2(-120f, 120f));
        inputs.brake = Pedal("Brake Pedal", container, new Vector2(1f, 0f), new Vector2(-300f, 120f));
        inputs.left = Pedal("Steer Left", container, new Vector2(0f, 0f), new Vector2(120f, 120f));
        inputs.right = Pedal("Steer Right", container, new Vector2(0f, 0f), new Vector2(300f, 120f));
        inputs.handbrake = Pedal("Handbrake", container, new Vector2(1f, 0f), new Vector2(-480f, 120f));
        inputs.nos = Pedal("NOS", container, new Vector2(1f, 0f), new Vector2(-120f, 300f));
        GameObject wheel = Place(Widget("Steering Wheel", container), new Vector2(0f, 0f), new Vector2(220f, 220f), new Vector2(300f, 300f));
        wheel.AddComponent<Image>();
        inputs.steeringWheel = wheel.AddComponent<RCCP_UI_SteeringWheelController>();
        GameObject stick = Place(Widget("Joystick", container), new Vector2(0f, 0f), new Vector2(220f, 220f), new Vector2(240f, 240f));
        stick.AddComponent<Image>();
        inputs.joystick = stick.AddComponent<RCCP_UI_Joystick>();
        inputs.joystick.handle = Widget("Joystick Handle", stick);

        GameObject overlay = Scenes.Stretch(Widget("Layout Editor Overlay", canvas)).gameObject;
        Label("Layout Editor Hint", overlay, "Drag the controls, then press Done.");
        RCCP_UI_MobileLayoutManager layout = Widget("Mobile Layout Manager", canvas).gameObject.AddComponent<RCCP_UI_MobileLayoutManager>();
        layout.controlsContainer = container;
        layout.editorOverlay = overlay;
        layout.hideWhileEditing = new[] { settings, dashboard.transform.Find("Menu Buttons").gameObject };
        Button("Button Layout Done", overlay, layout.ExitEditMode);
        Button("Button Layout Cancel", overlay, layout.CancelEditMode);
        Button("Button Layout Restore", overlay, layout.RestoreDefaults);
        Button("Button Edit Layout", settings, layout.EnterEditMode);
    }

    /// <summary>An on-screen button that eases its input while held, anchored at a corner of the controls.</summary>
    private static RCCP_UIController Pedal(string name, RectTransform container, Vector2 anchor, Vector2 position)
    {
        GameObject go = Place(Widget(name, container), anchor, position, new Vector2(150f, 150f));
        go.AddComponent<Image>();
        go.AddComponent<Button>().transition = Selectable.Transition.None;
        return go.AddComponent<RCCP_UIController>();
    }

    /// <summary>A panel: a background with the theme's sprite and a fader that fades it in when it opens.</summary>
    private static GameObject Panel(string name, GameObject parent)
    {
        GameObject panel = Place(Widget(name, parent), new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(900f, 700f));
        panel.AddComponent<Image>().sprite = panelSprite;
        panel.AddComponent<RCCP_UI_PageFader>();
        return panel;
    }

    /// <summary>A button with a label, calling the action (if any) on click.</summary>
    private static Button Button(string name, GameObject parent, UnityAction onClick)
    {
        GameObject go = Place(Widget(name, parent), new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(160f, 40f));
        Button button = go.AddComponent<Button>();
        button.targetGraphic = go.AddComponent<Image>();
        Label(name + " Label", go, name.Replace("Button ", ""));
        if (onClick != null)
            button.onClick.AddListener(onClick);
        return button;
    }

    /// <summary>A dropdown with the options, its first one chosen.</summary>
    private static TMP_Dropdown Dropdown(string name, GameObject parent, params string[] options)
    {
        TMP_Dropdown dropdown = Place(Widget(name, parent), new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(240f, 40f)).AddComponent<TMP_Dropdown>();
        dropdown.AddOptions(new List<string>(options));
        return dropdown;
    }

    /// <summary>A gauge tick: a label at that distance above the gauge's centre, which the dashboard clones.</summary>
    private static void Tick(string name, GameObject gauge, float radius)
    {
        Label(name, gauge, "0").rectTransform.anchoredPosition = new Vector2(0f, radius);
    }

    private static TextMeshProUGUI Label(string name, GameObject parent, string text)
    {
        TextMeshProUGUI label = Widget(name, parent).gameObject.AddComponent<TextMeshProUGUI>();
        label.text = text;
        label.raycastTarget = false;
        return label;
    }

    private static Image Picture(string name, GameObject parent)
    {
        return Widget(name, parent).gameObject.AddComponent<Image>();
    }

    /// <summary>A UI object under the parent, centred in it.</summary>
    private static RectTransform Widget(string name, GameObject parent)
    {
        var go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(parent.transform, false);
        return (RectTransform)go.transform;
    }

    private static RectTransform Widget(string name, RectTransform parent)
    {
        return Widget(name, parent.gameObject);
    }

    /// <summary>Anchors the rect at a point of its parent's, with an offset and a size.</summary>
    private static GameObject Place(RectTransform rect, Vector2 anchor, Vector2 position, Vector2 size)
    {
        rect.anchorMin = anchor;
        rect.anchorMax = anchor;
        rect.anchoredPosition = position;
        rect.sizeDelta = size;
        return rect.gameObject;
    }

    /// <summary>A one-pixel sprite: a stand-in for a panel's art, only there for the theme to swap.</summary>
    private static Sprite PlaceholderSprite(string name)
    {
        Sprite sprite = Sprite.Create(new Texture2D(1, 1), new Rect(0f, 0f, 1f, 1f), new Vector2(0.5f, 0.5f), 100f);
        sprite.name = name;
        return sprite;
    }
}
