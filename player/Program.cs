using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;

/// <summary>
/// The start: builds the named scene in code, then runs its frames for the given simulated seconds.
/// Lines on standard input are host input, read between frames:
/// key KEY (press for one frame), hold KEY, release KEY, click NAME (a pointer click on the active GameObject of
/// that name), type NAME TEXT (text into that input field, then submit), wait SECONDS, remote ... (other players,
/// see CityMultiplayer.Remote).
/// </summary>
public static class Program
{
    public static int Main(string[] args)
    {
        if (args.Length < 1) {
            Console.Error.WriteLine("usage: Player <scene> [seconds]   scenes: " + string.Join(", ", Scenes.Names));
            return 2;
        }
        float seconds = args.Length > 1 ? float.Parse(args[1], CultureInfo.InvariantCulture) : 10f;
        Scenes.Register();
        if (!Array.Exists(Scenes.Names, n => n == args[0])) {
            Console.Error.WriteLine("unknown scene '" + args[0] + "'; scenes: " + string.Join(", ", Scenes.Names));
            return 2;
        }
        SceneManager.LoadScene(args[0]);

        var input = new Queue<string>();
        if (Console.IsInputRedirected) {
            string line;
            while ((line = Console.In.ReadLine()) != null)
                input.Enqueue(line.Trim());
        }
        while (input.Count > 0 && Time.unscaledTime < seconds && !Application.QuitRequested)
            Apply(input.Dequeue());
        EngineHost.Run(seconds - Time.unscaledTime);
        return 0;
    }

    /// <summary>Carries out one host command.</summary>
    private static void Apply(string line)
    {
        string[] parts = line.Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 0 || parts[0].StartsWith("#"))
            return;
        string argument = parts.Length > 1 ? parts[1] : "";
        switch (parts[0]) {
            case "key":
                Input.Press(Key(argument));
                EngineHost.Step();
                break;
            case "hold":
                Input.Hold(Key(argument));
                break;
            case "release":
                Input.Release(Key(argument));
                break;
            case "click":
                if (!PointerInput.Click(Target(argument)))
                    Console.Error.WriteLine("click: '" + argument + "' takes no clicks now");
                EngineHost.Step();
                break;
            case "type":
                string[] nameAndText = argument.Split(' ', 2);
                if (!PointerInput.Type(Target(nameAndText[0]), nameAndText.Length > 1 ? nameAndText[1] : ""))
                    Console.Error.WriteLine("type: '" + nameAndText[0] + "' takes no text now");
                EngineHost.Step();
                break;
            case "remote":
                CityMultiplayer.Remote(argument);
                EngineHost.Step();
                break;
            case "wait":
                EngineHost.Run(float.Parse(argument, CultureInfo.InvariantCulture));
                break;
            default:
                Console.Error.WriteLine("unknown command: " + line);
                break;
        }
    }

    /// <summary>The active GameObject of that name, else the active text (a button's label) that reads it.</summary>
    private static GameObject Target(string name)
    {
        GameObject target = Array.Find(UnityEngine.Object.FindObjectsByType<Transform>(FindObjectsInactive.Exclude), t => t.name == name)?.gameObject
            ?? Array.Find(UnityEngine.Object.FindObjectsByType<TMPro.TMP_Text>(FindObjectsInactive.Exclude), t => t.text == name)?.gameObject;
        if (target == null)
            throw new ArgumentException("no active GameObject named '" + name + "'");
        return target;
    }

    private static KeyCode Key(string name)
    {
        return (KeyCode)Enum.Parse(typeof(KeyCode), name, true);
    }
}
