using QualeVo.CCDS;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;

/// <summary>T2: the UI effects on enable and on text change, the drag input and the cart row.</summary>
public class UIEffectTests : EngineTest
{
    private static GameObject Widget(string name, Transform parent)
    {
        var go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(parent, false);
        return go;
    }

    [Fact]
    public void EffectsPlayOnEnableAndTextChangeDragMovesTheInputAndACartRowShowsItsItem()
    {
        var canvas = new GameObject("Canvas", typeof(RectTransform), typeof(Canvas));

        // A panel fades and pops in each time it is enabled; a layout's elements pop in one after another.
        GameObject panel = Widget("Panel", canvas.transform);
        panel.SetActive(false);
        var transition = panel.AddComponent<CCDS_UI_PanelTransition>();
        transition.transitionType = CCDS_UI_PanelTransition.TransitionType.FadeScale;
        GameObject buttons = Widget("Buttons", panel.transform);
        buttons.AddComponent<CCDS_UI_LayoutGroupElementPopper>();
        Transform button = Widget("Button", buttons.transform).transform;
        panel.SetActive(true);
        CanvasGroup group = panel.GetComponent<CanvasGroup>();
        Assert.Equal(0f, group.alpha);
        EngineHost.Run(0.1f);
        Assert.True(group.alpha > 0f && group.alpha < 1f);
        Assert.True(button.localScale.x > 1f);
        Assert.Equal(Vector3.one, buttons.transform.localScale);
        EngineHost.Run(2f);
        Assert.Equal(1f, group.alpha);
        Assert.Equal(Vector3.one, panel.transform.localScale);
        Assert.Equal(Vector3.one, button.localScale);

        // A label pops when its text changes; a watched text brings its panel in, which fades out once still.
        var label = Widget("Money", panel.transform).AddComponent<TextMeshProUGUI>();
        label.gameObject.AddComponent<CCDS_UI_TextPopperOnTextChange>();
        var enabler = label.gameObject.AddComponent<CCDS_UI_PanelEnablerOnTextChange>();
        enabler.targetPanel = Widget("Money Panel", panel.transform).AddComponent<CanvasGroup>();
        enabler.text = new[] { label };
        enabler.oldText = new string[0];
        EngineHost.Step();
        label.text = "$ 5000";
        EngineHost.Step();
        Assert.True(label.transform.localScale.x > 1.1f);
        EngineHost.Run(0.3f);
        Assert.True(enabler.targetPanel.alpha > 0.5f);
        EngineHost.Run(3f);
        Assert.Equal(Vector3.one, label.transform.localScale);
        Assert.True(enabler.targetPanel.alpha < 0.01f);

        // Paused at time scale 0, a change still pops and fades out again.
        Time.timeScale = 0f;
        label.text = "$ 6000";
        EngineHost.Run(3f);
        Assert.Equal(Vector3.one, label.transform.localScale);
        Assert.True(enabler.targetPanel.alpha < 0.01f);
        Time.timeScale = 1f;

        // Dragging the joystick adds up its input (50 px = 1, up is negative); disabling clears it.
        GameObject stick = Widget("Joystick", canvas.transform);
        stick.AddComponent<CCDS_UI_Drag>();
        Assert.True(PointerInput.Drag(stick, Vector2.zero, new Vector2(10f, 5f), 5));
        Assert.Equal(1f, CCDS_UI_Drag.dragInput.x, 4);
        Assert.Equal(-0.5f, CCDS_UI_Drag.dragInput.y, 4);
        stick.SetActive(false);
        Assert.Equal(Vector2.zero, CCDS_UI_Drag.dragInput);

        var cartRow = Widget("Cart Row", canvas.transform).AddComponent<CCDS_UI_CartItem>();
        cartRow.itemNameText = Widget("Name", cartRow.transform).AddComponent<TextMeshProUGUI>();
        cartRow.priceText = Widget("Price", cartRow.transform).AddComponent<TextMeshProUGUI>();
        cartRow.SetItem(new CCDS_CartItem { itemName = "Spoiler", price = 1500f });
        Assert.Equal("Spoiler", cartRow.itemNameText.text);
        Assert.Equal("$ 1500", cartRow.priceText.text);
    }
}
