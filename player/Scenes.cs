using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

/// <summary>The scenes the start can build, registered with the scene manager in build order.</summary>
public static class Scenes
{
    public static readonly string[] Names = { "menu", "city", "demo", "selection", "prototype", "chat" };

    /// <summary>Registers the settings assets and the scene builders.</summary>
    public static void Register()
    {
        DemoScene.RegisterAssets();
        CityScene.RegisterAssets();
        SceneManager.RegisterScene("menu", CityScene.BuildMenu);
        SceneManager.RegisterScene("city", CityScene.Build);
        SceneManager.RegisterScene("demo", DemoScene.Build);
        SceneManager.RegisterScene("selection", DemoUI.BuildSelection);
        SceneManager.RegisterScene("prototype", PrototypeScene.Build);
        SceneManager.RegisterScene("chat", ChatScene.Build);
    }

    /// <summary>
    /// A scene root, built inactive and added to the roots, so that it wakes with its fields set when the scene's
    /// builder wakes the roots in order.
    /// </summary>
    public static GameObject Root(List<GameObject> roots, string name, params System.Type[] components)
    {
        var go = new GameObject(name, components);
        go.SetActive(false);
        roots.Add(go);
        return go;
    }

    /// <summary>An inactive root canvas, with its scaler and raycaster.</summary>
    public static GameObject Canvas(List<GameObject> roots, string name)
    {
        GameObject canvas = Root(roots, name, typeof(RectTransform));
        canvas.AddComponent<Canvas>();
        canvas.AddComponent<CanvasScaler>();
        canvas.AddComponent<GraphicRaycaster>();
        return canvas;
    }

    /// <summary>A solid box: a cube primitive scaled to size and placed.</summary>
    public static GameObject Box(string name, Vector3 position, Vector3 size, Transform parent = null)
    {
        GameObject box = GameObject.CreatePrimitive(PrimitiveType.Cube);
        box.name = name;
        box.transform.SetParent(parent, false);
        box.transform.localPosition = position;
        box.transform.localScale = size;
        return box;
    }

    /// <summary>A UI object centred in the parent, at the offset, of the size.</summary>
    public static RectTransform Widget(string name, Transform parent, Vector2 position, Vector2 size)
    {
        var go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(parent, false);
        var rect = (RectTransform)go.transform;
        rect.anchoredPosition = position;
        rect.sizeDelta = size;
        return rect;
    }

    /// <summary>A text that takes no pointer input, at the offset, of the size.</summary>
    public static TextMeshProUGUI Text(string name, Transform parent, Vector2 position, Vector2 size, string text = "")
    {
        TextMeshProUGUI label = Widget(name, parent, position, size).gameObject.AddComponent<TextMeshProUGUI>();
        label.text = text;
        label.raycastTarget = false;
        return label;
    }

    /// <summary>A button: an image with its label (named after it, with " Text"), at the offset, of the size.</summary>
    public static Button Button(string name, Transform parent, Vector2 position, Vector2 size, string text)
    {
        RectTransform rect = Widget(name, parent, position, size);
        rect.gameObject.AddComponent<Image>();
        Button button = rect.gameObject.AddComponent<Button>();
        Text(name + " Text", rect, Vector2.zero, size, text);
        return button;
    }

    /// <summary>Stretches the rect over its parent's.</summary>
    public static RectTransform Stretch(RectTransform rect)
    {
        rect.anchorMin = Vector2.zero;
        rect.anchorMax = Vector2.one;
        rect.sizeDelta = Vector2.zero;
        return rect;
    }
}
