using UnityEngine;
using UnityEngine.SceneManagement;

/// <summary>The scenes the start can build, registered with the scene manager in build order.</summary>
public static class Scenes
{
    public static readonly string[] Names = { "menu", "city", "demo", "selection", "prototype" };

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
}
