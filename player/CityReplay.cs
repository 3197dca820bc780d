using System.Collections.Generic;
using QualeVo.CCDS;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// The city's replays: the replay manager, and the replay UI on a canvas of its own. The UI's panel (hidden until
/// R) holds the state and time texts, the record, play, pause, stop and rewind buttons, the progress slider, the
/// speed dropdown and the clip list, whose items are copies of a clip button prefab. F5, F6 and F7 work with the
/// panel hidden.
/// </summary>
public static class CityReplay
{
    /// <summary>Builds the replay objects inactive and adds them to the scene's roots, to be woken with the rest.</summary>
    public static void Build(List<GameObject> roots)
    {
        Scenes.Root(roots, "CCDS_ReplayManager").AddComponent<CCDS_ReplayManager>();
        GameObject canvas = Scenes.Canvas(roots, "CCDS_Replay_Canvas");

        RectTransform panel = Scenes.Widget("Replay Panel", canvas.transform, new Vector2(0f, -400f), new Vector2(900f, 220f));
        var ui = canvas.AddComponent<CCDS_ReplayUI>();
        ui.replayPanel = panel.gameObject;
        ui.stateText = Label("Replay State Text", panel, new Vector2(-300f, 80f), "READY");
        ui.timeText = Label("Replay Time Text", panel, new Vector2(0f, 80f), "");
        ui.recordingIndicator = Scenes.Widget("Recording Indicator", panel, new Vector2(420f, 80f), new Vector2(20f, 20f)).gameObject;
        ui.recordingIndicator.AddComponent<Image>().color = Color.red;

        ui.recordButton = Button("Button Record", panel, new Vector2(-320f, 30f), "Record", out ui.recordButtonText);
        ui.playButton = Button("Button Play", panel, new Vector2(-160f, 30f), "Play", out _);
        ui.pauseButton = Button("Button Pause", panel, new Vector2(0f, 30f), "Pause", out ui.pauseButtonText);
        ui.stopButton = Button("Button Stop", panel, new Vector2(160f, 30f), "Stop", out _);
        ui.rewindButton = Button("Button Rewind", panel, new Vector2(320f, 30f), "Rewind", out _);

        // The slider's fill stretches over a fill area; a press or drag along the area sets the value.
        RectTransform slider = Scenes.Widget("Replay Progress Slider", panel, new Vector2(0f, -20f), new Vector2(800f, 20f));
        RectTransform area = Scenes.Stretch(Scenes.Widget("Fill Area", slider, Vector2.zero, Vector2.zero));
        RectTransform fill = Scenes.Stretch(Scenes.Widget("Fill", area, Vector2.zero, Vector2.zero));
        ui.progressFill = fill.gameObject.AddComponent<Image>();
        ui.progressSlider = slider.gameObject.AddComponent<Slider>();
        ui.progressSlider.fillRect = fill;

        ui.speedDropdown = Scenes.Widget("Dropdown Replay Speed", panel, new Vector2(-320f, -70f), new Vector2(160f, 30f)).gameObject.AddComponent<TMP_Dropdown>();
        ui.clipListContainer = Scenes.Widget("Replay Clip List", panel, new Vector2(160f, -70f), new Vector2(480f, 30f));
        ui.clipItemPrefab = ClipItem();

        panel.gameObject.SetActive(false);
    }

    /// <summary>The clip list item: a button with its label.</summary>
    private static GameObject ClipItem()
    {
        var item = new GameObject("Replay Clip Item", typeof(RectTransform));
        EngineHost.MakeAsset(item);
        ((RectTransform)item.transform).sizeDelta = new Vector2(480f, 30f);
        item.AddComponent<Image>();
        item.AddComponent<Button>();
        var label = new GameObject("Label", typeof(RectTransform));
        label.transform.SetParent(item.transform, false);
        EngineHost.MakeAsset(label);
        label.AddComponent<TextMeshProUGUI>().raycastTarget = false;
        return item;
    }

    private static Button Button(string name, RectTransform parent, Vector2 position, string text, out TextMeshProUGUI label)
    {
        Button button = Scenes.Button(name, parent, position, new Vector2(140f, 40f), text);
        label = button.GetComponentInChildren<TextMeshProUGUI>(true);
        return button;
    }

    private static TextMeshProUGUI Label(string name, RectTransform parent, Vector2 position, string text) => Scenes.Text(name, parent, position, new Vector2(280f, 30f), text);
}
