using System;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Xunit;

/// <summary>U1-U8: the demo's manager and UI as the start builds them, used through clicks, drags, keys and frames.</summary>
public class DemoUITests : DemoTest, IDisposable
{
    public new void Dispose()
    {
        RCCP_Settings.Instance.mobileControllerEnabled = false;
        RCCP_Settings.Instance.mobileController = RCCP_Settings.MobileController.TouchScreen;
        // The highest quality level is the last name's index.
        QualitySettings.SetQualityLevel(QualitySettings.names.Length - 1);
        Screen.SetStandIn(1920, 1080);
        base.Dispose();
    }

    /// <summary>The first object of that name, inactive ones included.</summary>
    private static GameObject Named(string name)
    {
        // A name with no match fails with a null reference when .gameObject is read.
        return Array.Find(UnityEngine.Object.FindObjectsByType<Transform>(FindObjectsInactive.Include), t => t.name == name).gameObject;
    }

    private static void Click(string name)
    {
        Assert.True(PointerInput.Click(Named(name)), name);
        EngineHost.Step();
    }

    /// <summary>
    /// Read on every access, so after a car swap it returns the new car.
    /// </summary>
    private static RCCP_CarController Player { get { return RCCP_SceneManager.Instance.activePlayerVehicle; } }

    private static void RunUntil(Func<bool> done, float seconds)
    {
        // The limit is seconds × 60 frames, for example 300 frames for 5 s; the loop stops early
        // once done holds.
        for (int i = 0; i < seconds * 60f && !done(); i++)
            EngineHost.Step();
        Assert.True(done());
    }

    [Fact]
    public void RestartWarmsThePoolBehindTheOverlayIgnoringSpawnsThenVehicleButtonsSwapCarsAndQuitEnds()
    {
        Click("Button Restart");
        RCCP_Demo demo = UnityEngine.Object.FindAnyObjectByType<RCCP_Demo>();
        RCCP_CarController first = Player;
        // Restart shows the overlay while the pool warms up.
        Assert.True(demo.IsWarmingUp && Named("RCCP_SpawnLoadingOverlay").activeSelf);
        Click("Button Vehicle 2");
        // A vehicle click during the warm-up is ignored, so the same car stays in use.
        Assert.Same(first, Player);
        RunUntil(() => !demo.IsWarmingUp, 5f);
        Assert.False(Named("RCCP_SpawnLoadingOverlay").activeSelf);

        Vector3 at = first.transform.position;
        Click("Button Vehicle 2");
        RCCP_CarController sports = Player;
        // After the warm-up the swap destroys the first car, which then compares equal to null,
        // and the sports car takes control.
        Assert.True(sports.name.StartsWith("Demo Sports Car") && first == null && sports.canControl);
        // The new car is placed 0.5 m above where the old one stood.
        Assert.True(Vector3.Distance(at + Vector3.up * 0.5f, sports.transform.position) < 0.05f);
        Click("Button Vehicle 1");
        // Swapping back keeps the sports car but deactivates it.
        Assert.True(Player.name.StartsWith("Demo Car") && sports != null && !sports.gameObject.activeSelf);

        Click("Button Quit");
        // Quit records a quit request.
        Assert.True(Application.QuitRequested);
    }

    [Fact]
    public void DamageHUDShowsOnHitsWithZoneGlowHeatFlatTyresAndFireThenFades()
    {
        // Auto-triggering is off so no slow-motion shot changes the timing, and low thresholds let
        // two hits start a fire.
        RCCP_CrashCamera.Instance.autoTrigger = false;
        car.DamageMechanics.leakThreshold = 0.25f;
        car.DamageMechanics.fireIgnitionDelay = 1f;
        CanvasGroup hud = Named("Damage HUD Group").GetComponent<CanvasGroup>();
        // The HUD starts hidden.
        Assert.Equal(0f, hud.alpha);

        Input.Hold(KeyCode.UpArrow);
        RunUntil(() => hud.alpha == 1f, 10f);
        Input.Release(KeyCode.UpArrow);
        // The first hit lights the front zone glow and raises the heat slider.
        Assert.True(Named("Front Zone Glow").GetComponent<Image>().color.a > 0.15f && Named("Engine Heat Slider").GetComponent<Slider>().value > 0f);
        // One hit is not enough for flat tyres or the fire badge.
        Assert.False(Named("Flat Tyre FL").activeSelf || Named("Fire Warning Badge").activeSelf);
        EngineHost.Run(6f);
        // Six seconds with no new hit fade the HUD out.
        Assert.Equal(0f, hud.alpha);

        RCCP.Transport(car, new Vector3(0f, 0.55f, 45f), Quaternion.identity, false);
        Input.Hold(KeyCode.UpArrow);
        RunUntil(() => hud.alpha == 1f, 5f);
        Input.Release(KeyCode.UpArrow);
        // The second hit starts a fire within three seconds, past the one second ignition delay.
        RunUntil(() => Named("Fire Warning Badge").activeSelf, 3f);
        // Both front tyres show flat and the rear left does not.
        Assert.True(Named("Flat Tyre FL").activeSelf && Named("Flat Tyre FR").activeSelf && !Named("Flat Tyre RL").activeSelf);
        EngineHost.Run(8f);
        // While the car burns the HUD stays fully shown, unlike after the first hit.
        Assert.Equal(1f, hud.alpha);
    }

    [Fact]
    public void DashboardReadsTheCarKeepsTheChosenGaugeStyleAndOpensPanelsByButtonsAndTheOptionsKey()
    {
        Input.Hold(KeyCode.UpArrow);
        EngineHost.Run(2f);
        // Speed is shown with no decimals.
        Assert.Equal(car.absoluteSpeed.ToString("F0"), Named("Speed Text").GetComponent<TMP_Text>().text);
        // The gear text is "D" followed by the gear index plus one.
        Assert.Equal("D" + (car.currentGear + 1), Named("Gear Text").GetComponent<TMP_Text>().text);
        // After two seconds of throttle the RPM fill is past 60 degrees of a full circle.
        Assert.True(Named("RPM Fill").GetComponent<Image>().fillAmount > 60f / 360f);

        Click("Button Settings");
        GameObject settings = Named("Settings Panel");
        // Right after the click the panel is active but still fading in.
        Assert.True(settings.activeSelf && settings.GetComponent<CanvasGroup>().alpha < 1f);
        // Style 2 shows the digital gauge and hides the radial one.
        Named("Dropdown Gauge Style").GetComponent<TMP_Dropdown>().value = 2;
        Assert.True(Named("Gauge Digital").activeSelf && !Named("Gauge Radial").activeSelf);
        Input.Press(KeyCode.O);
        EngineHost.Run(0.5f);
        // The O key closes the settings panel.
        Assert.False(settings.activeSelf);
        Click("Button Settings");
        Click("Button Customization");
        EngineHost.Run(0.5f);
        // Opening customization closes settings.
        Assert.True(Named("Customization Panel").activeSelf && !settings.activeSelf);

        Click("Button Restart");
        // The chosen style and the dropdown value outlive a restart.
        Assert.True(Named("Gauge Digital").activeSelf && !Named("Gauge Radial").activeSelf);
        Assert.Equal(2, Named("Dropdown Gauge Style").GetComponent<TMP_Dropdown>().value);
    }

    [Fact]
    public void MobilePedalsDriveTheCarAndTheLayoutEditorDragsSavesCancelsAndRestores()
    {
        RCCP_Settings.Instance.mobileControllerEnabled = true;
        EngineHost.Step();
        RCCP_UIController gas = Named("Gas Pedal").GetComponent<RCCP_UIController>();
        gas.OnPointerDown(new PointerEventData(EventSystem.current));
        EngineHost.Run(0.1f);
        // A tenth of a second after the press the pedal's input is about halfway.
        Assert.InRange(gas.input, 0.4f, 0.6f);
        EngineHost.Run(2f);
        gas.OnPointerUp(new PointerEventData(EventSystem.current));
        // Two seconds of gas move the car faster than 5.
        Assert.True(car.speed > 5f);

        RectTransform rect = (RectTransform)gas.transform;
        Vector2 factory = rect.anchoredPosition;
        Click("Button Settings");
        Click("Button Edit Layout");
        // In the editor the overlay replaces the settings panel, and both the car and the pedal's
        // own input are off.
        Assert.True(Named("Layout Editor Overlay").activeSelf && !Named("Settings Panel").activeSelf && !car.canControl && !gas.enabled);
        // The drag starts at (1800, 120) and moves by (−100, 50) over 9 steps.
        Assert.True(PointerInput.Drag(gas.gameObject, new Vector2(1800f, 120f), new Vector2(-100f, 50f), 9));
        // A dragged control is re-anchored to the centre.
        Assert.Equal(new Vector2(0.5f, 0.5f), rect.anchorMin);
        Click("Button Layout Done");
        Assert.True(Named("Settings Panel").activeSelf && car.canControl && gas.enabled);
        // Done restores control and saves x as a fraction of screen width, here 1000/1920.
        Assert.Equal(1000f / 1920f, PlayerPrefs.GetFloat("RCCP_MobileLayout_Gas Pedal_x"), 4);
        Vector2 saved = rect.anchoredPosition;

        Click("Button Edit Layout");
        PointerInput.Drag(gas.gameObject, new Vector2(900f, 200f), new Vector2(0f, 100f), 3);
        Click("Button Layout Cancel");
        // Cancel discards the new drag and returns to the last saved position.
        Assert.Equal(saved, rect.anchoredPosition);

        Click("Button Edit Layout");
        Click("Button Layout Restore");
        Click("Button Layout Done");
        // Restore followed by Done puts back the original position and the (1, 0) anchor.
        Assert.True(rect.anchoredPosition == factory && rect.anchorMin == new Vector2(1f, 0f));
        // Restoring deletes both the version key and the control's saved keys.
        Assert.False(PlayerPrefs.HasKey("RCCP_MobileLayout_Version") || PlayerPrefs.HasKey("RCCP_MobileLayout_Gas Pedal_x"));
    }

    [Fact]
    public void ButtonsScaleOnHoverAndPressTheSafeAreaFitsTheControlsAndPanelsFade()
    {
        Transform settings = Named("Button Settings").transform;
        Click("Button Settings");
        // Right after the click the panel is less than half faded in.
        Assert.True(Named("Settings Panel").GetComponent<CanvasGroup>().alpha < 0.5f);
        EngineHost.Run(0.5f);
        // Half a second later the hovered button has scaled to 1.02 and the panel is opaque.
        Assert.Equal(1.02f, settings.localScale.x, 3);
        Assert.Equal(1f, Named("Settings Panel").GetComponent<CanvasGroup>().alpha);
        var handler = settings.GetComponent<RCCP_UI_ButtonTransitionHandler>();
        handler.OnPointerDown(new PointerEventData(EventSystem.current) { button = PointerEventData.InputButton.Left });
        EngineHost.Run(0.5f);
        // Holding the left button down shrinks it to 0.97.
        Assert.Equal(0.97f, settings.localScale.x, 3);
        Click("Button Close Settings");
        EngineHost.Run(0.5f);
        // After closing, the button is back at scale 1 and the panel is inactive.
        Assert.True(settings.localScale.x == 1f && !Named("Settings Panel").activeSelf);

        // The safe area starts 132 px in and is 2136 px wide on a 2400 × 1080 screen.
        Screen.SetStandIn(2400, 1080, new Rect(132f, 0f, 2136f, 1080f));
        EngineHost.Step();
        RectTransform safeArea = (RectTransform)Named("Mobile Safe Area").transform;
        // 132 / 2400 = 0.055 on the left and (132 + 2136) / 2400 = 0.945 on the right.
        Assert.Equal(0.055f, safeArea.anchorMin.x, 3);
        Assert.Equal(0.945f, safeArea.anchorMax.x, 3);
        // The controls fill the safe width of 2136 px.
        Assert.Equal(2136f, ((RectTransform)Named("Mobile Controls").transform).rect.width, 1);
    }

    [Fact]
    public void SettingsDropdownsPickTheMobileControllerQualityAndThemeWhichIsKept()
    {
        Click("Button Settings");
        Named("Dropdown Mobile Controller").GetComponent<TMP_Dropdown>().value = 3;
        Named("Dropdown Quality").GetComponent<TMP_Dropdown>().value = 1;
        Named("Dropdown Theme").GetComponent<TMP_Dropdown>().value = 1;
        // Option 3 is the joystick controller.
        Assert.Equal(RCCP_Settings.MobileController.Joystick, RCCP_Settings.Instance.mobileController);
        Assert.Equal(1, QualitySettings.GetQualityLevel());
        // Theme 1 swaps the panel sprites to the dark set.
        Assert.Equal("Panel Dark", Named("Settings Panel").GetComponent<Image>().sprite.name);

        Click("Button Restart");
        // The theme outlives a restart and reaches the other panels too.
        Assert.Equal("Panel Dark", Named("Customization Panel").GetComponent<Image>().sprite.name);
        Click("Button Settings");
        Assert.Equal(3, Named("Dropdown Mobile Controller").GetComponent<TMP_Dropdown>().value);
        // The mobile controller and quality choices are shown again after the restart.
        Assert.Equal(1, Named("Dropdown Quality").GetComponent<TMP_Dropdown>().value);
    }

    [Fact]
    public void CustomizationButtonsDressAndUpgradeThePlayersCarAndDeleteUndoesIt()
    {
        Click("Button Customization");
        foreach (string button in new[] { "Button Decal Left", "Button Decal 2", "Button Neon Red", "Button Siren 2", "Button Spoiler 1", "Button Wheel 2", "Button Upgrade Engine" })
            Click(button);
        RCCP_Customizer.Loadout loadout = car.Customizer.loadout;
        Assert.Equal(new[] { "", "", "Decal 2", "" }, loadout.decals);
        // Buttons count from 1 while the loadout stores indices from 0: Siren 2 is 1, Spoiler 1 is
        // 0, Wheel 2 is 1.
        Assert.True(loadout.neon == "Neon Red" && loadout.siren == 1 && loadout.spoiler == 0 && loadout.wheel == 1 && loadout.engineLevel == 1);
        Assert.True(car.transform.Find("Customizer/Decals/Decal_Left").gameObject.activeSelf && car.transform.Find("Customizer/Sirens/Siren_1").gameObject.activeSelf);
        // Engine level 1 raises 300 Nm to 330, so each level adds 30 Nm.
        Assert.Equal(330f, car.Engine.maximumTorqueAsNM, 2);
        Assert.Equal("1", Named("Engine Level Text").GetComponent<Text>().text);
        // The stat shows the current value, then the next level's.
        Assert.Equal("330 > 360 Nm", Named("Engine Stat Text").GetComponent<TMP_Text>().text);

        Click("Button Delete Customization");
        // Delete resets the engine level to 0, removes the spoiler (−1) and puts torque back to
        // 300.
        Assert.True(car.Customizer.loadout.engineLevel == 0 && car.Customizer.loadout.spoiler == -1 && car.Engine.maximumTorqueAsNM == 300f);
        Assert.False(car.transform.Find("Customizer/Decals/Decal_Left").gameObject.activeSelf);
    }

    [Fact]
    public void DragsTurnTheCamerasTheSelectionLoadingPanelFollowsTheWarmUpAndCreditsShow()
    {
        Transform pivot = RCCP_SceneManager.Instance.activePlayerCamera.pivot.transform;
        Vector3 before = pivot.position;
        // A 40 px drag over 5 steps on the drag area.
        Assert.True(PointerInput.Drag(Named("Camera Drag Area"), new Vector2(960f, 540f), new Vector2(40f, 0f), 5));
        EngineHost.Run(0.2f);
        // The pivot moves more than half a metre, and orbit holding is released after the drag.
        Assert.True(Vector3.Distance(before, pivot.position) > 0.5f && !RCCP_SceneManager.Instance.activePlayerCamera.orbitHolding);
        Click("Button Settings");
        Assert.Contains("V3.3.0", Named("Text Credits").GetComponent<TMP_Text>().text);

        SceneManager.LoadScene("selection");
        EngineHost.Step();
        Assert.True(Named("Loading Panel").activeSelf);
        // The selection scene's loading panel tracks the warm-up, with the label matching the 0.5
        // fill.
        RunUntil(() => Named("Loading Progress Fill").GetComponent<Image>().fillAmount == 0.5f, 3f);
        Assert.Equal("Preparing vehicles...  50%", Named("Loading Progress Label").GetComponent<TMP_Text>().text);
        RunUntil(() => !Named("Loading Panel").activeSelf, 3f);
        Transform showroom = Named("Showroom Camera").transform;
        before = showroom.position;
        PointerInput.Drag(Named("Showroom Drag Area"), new Vector2(960f, 540f), new Vector2(40f, 0f), 5);
        EngineHost.Step();
        // A drag in the showroom moves its camera more than a metre.
        Assert.True(Vector3.Distance(before, showroom.position) > 1f);
    }

    [Fact]
    public void GaugeScaleTakesTheFinestStepWithinTenDivisionsAndAtLeastFour()
    {
        Transform gauge = Named("Gauge Radial").transform;
        // Labels are in thousands of RPM: 5200 gives 6 ticks up to 6, 2400 gives 10 up to 2.5, 500
        // is raised to 4 ticks up to 1, and 60000 gives 12 up to 60.
        foreach (var (maxRPM, divisions, last) in new[] { (5200f, 6, "6"), (2400f, 10, "2.5"), (500f, 4, "1"), (60000f, 12, "60") }) {
            car.Engine.maxEngineRPM = maxRPM;
            EngineHost.Step();
            Transform tick = gauge.Find("Tick_" + divisions), next = gauge.Find("Tick_" + (divisions + 1));
            // The tick after the last one is missing or inactive.
            Assert.True(tick.gameObject.activeSelf && (next == null || !next.gameObject.activeSelf));
            Assert.Equal(last, tick.GetComponent<TMP_Text>().text);
            // Whatever the count, the last tick sits at the same end of the arc.
            Assert.True((new Vector2(129.9f, -75f) - ((RectTransform)tick).anchoredPosition).magnitude < 0.1f);
        }
    }

    [Fact]
    public void SavedLayoutLoadsOnlyControlsWithBothKeysAndAnotherVersionIsWiped()
    {
        // Gas gets both keys, brake only its x key, with version 1 stored.
        PlayerPrefs.SetFloat("RCCP_MobileLayout_Gas Pedal_x", 0.5f);
        PlayerPrefs.SetFloat("RCCP_MobileLayout_Gas Pedal_y", 0.5f);
        PlayerPrefs.SetFloat("RCCP_MobileLayout_Brake Pedal_x", 0.5f);
        PlayerPrefs.SetInt("RCCP_MobileLayout_Version", 1);
        Click("Button Restart");
        RectTransform gas = (RectTransform)Named("Gas Pedal").transform, brake = (RectTransform)Named("Brake Pedal").transform;
        // Gas loads at the centre from its 0.5 fractions.
        Assert.True(gas.anchorMin == new Vector2(0.5f, 0.5f) && gas.anchoredPosition == Vector2.zero);
        // With only one key, brake keeps its default anchor and position.
        Assert.True(brake.anchorMin == new Vector2(1f, 0f) && brake.anchoredPosition == new Vector2(-300f, 120f));

        // Any other stored version wipes every saved key on the next restart.
        PlayerPrefs.SetInt("RCCP_MobileLayout_Version", 2);
        Click("Button Restart");
        Assert.Equal(new Vector2(1f, 0f), ((RectTransform)Named("Gas Pedal").transform).anchorMin);
        Assert.False(PlayerPrefs.HasKey("RCCP_MobileLayout_Gas Pedal_x") || PlayerPrefs.HasKey("RCCP_MobileLayout_Version"));
    }

    [Fact]
    public void UpgradeStatsShowCurrentAndNextValuesAsPercentForHandlingAndNoNextAtTheTop()
    {
        Click("Button Customization");
        Click("Button Upgrade Handling");
        Click("Button Upgrade Speed");
        for (int i = 0; i < 6; i++)
            Click("Button Upgrade Brake");
        // One handling upgrade shows 110 now and 120 next, as percentages.
        Assert.Equal("110 > 120%", Named("Handling Stat Text").GetComponent<TMP_Text>().text);
        Assert.Equal("250 > 259 km/h", Named("Speed Stat Text").GetComponent<TMP_Text>().text);
        // Six brake clicks stop at level 5, the top, where no next value is shown.
        Assert.Equal("4500 Nm", Named("Brake Stat Text").GetComponent<TMP_Text>().text);
        // At the top the slider reads 5 and the preview fill is hidden.
        Assert.True(Named("Brake Level Slider").GetComponent<Slider>().value == 5f && !Named("Brake Preview Fill").GetComponent<Image>().enabled);
        Assert.Equal(0.4f, Named("Speed Preview Fill").GetComponent<Image>().fillAmount, 4);
    }

    [Fact]
    public void SafeAreaAddsPaddingOnTheChosenAxesAndFallsBackToTheWholeScreen()
    {
        RCCP_UI_MobileSafeArea fitter = Named("Mobile Safe Area").GetComponent<RCCP_UI_MobileSafeArea>();
        // Sixty pixels of extra padding, applied only horizontally.
        fitter.extraPadding = 60f;
        fitter.applyVertical = false;
        Screen.SetStandIn(2400, 1080, new Rect(132f, 40f, 2136f, 1000f));
        EngineHost.Step();
        RectTransform rect = (RectTransform)fitter.transform;
        // (132 + 60) / 2400 = 0.08 and (2268 − 60) / 2400 = 0.92, while the vertical anchors stay
        // 0 and 1.
        Assert.True((new Vector2(0.08f, 0f) - rect.anchorMin).magnitude < 1e-4f && (new Vector2(0.92f, 1f) - rect.anchorMax).magnitude < 1e-4f);
        // Offsets stay zero, so the anchors alone place the area.
        Assert.True(rect.offsetMin == Vector2.zero && rect.offsetMax == Vector2.zero);

        fitter.extraPadding = 0f;
        fitter.applyVertical = true;
        // A safe area of zero size falls back to the whole screen.
        Screen.SetStandIn(1280, 720, new Rect(0f, 0f, 0f, 0f));
        EngineHost.Step();
        Assert.True(rect.anchorMin == Vector2.zero && rect.anchorMax == Vector2.one);
    }
}

/// <summary>U1: the demo's online spawn, in the scene as the start builds it, whose Photon manager joins a room on start.</summary>
public class DemoOnlineTests : EngineTest
{
    [Fact]
    public void SpawnOnlineIsRefusedBeforeTheRoomIsJoinedThenPutsTheChosenCarOnTheNetwork()
    {
        // The program runs the demo scene with a queue of host commands and exits with 0.
        Assert.Equal(0, Program.Run(new[] { "demo", "1" }, new System.Collections.Generic.Queue<string>(new[] { "click Button Spawn Online" })));
        // The start's queue clicked Spawn Online before the room was joined, so the car in use
        // carries no network view id.
        Assert.True(Photon.Pun.PhotonNetwork.InRoom);
        Assert.Equal(0, RCCP_SceneManager.Instance.activePlayerVehicle.GetComponent<Photon.Pun.PhotonView>().ViewID);

        Program.Apply("click Button Vehicle 2");
        Program.Apply("click Button Spawn Online");
        // Half a second for the networked spawn.
        Program.Apply("wait 0.5");
        RCCP_CarController networked = RCCP_SceneManager.Instance.activePlayerVehicle;
        Assert.StartsWith("Demo Sports Car", networked.name);
        // The networked car is owned by the local player.
        Assert.Equal(Photon.Pun.PhotonNetwork.LocalPlayer, networked.GetComponent<Photon.Pun.PhotonView>().Owner);
    }
}
