using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;

/// <summary>
/// The start: builds the named scene in code, then runs its frames for the given simulated seconds.
/// Lines on standard input are host input, read between frames from the first frame on:
/// key KEY (press for one frame), hold KEY, release KEY, click NAME (a pointer click on the active GameObject of
/// that name), press NAME / lift NAME (a pointer held down on it across frames, then let go), drag NAME DX DY
/// (a pointer drag from its centre), pick NAME INDEX (an option of that dropdown), type NAME TEXT (text into that
/// input field, then submit), wait SECONDS, remote ... (other players, see CityMultiplayer.Remote).
/// </summary>
public static class Program
{
    /// <summary>The moves a host drag is made of.</summary>
    private const int DragSteps = 10;

    public static int Main(string[] args)
    {
        var input = new Queue<string>();
        if (Console.IsInputRedirected) {
            string line;
            while ((line = Console.In.ReadLine()) != null)
                input.Enqueue(line.Trim());
        }
        return Run(args, input);
    }

    /// <summary>
    /// Builds the scene named in the arguments (a third argument "mobile": as on a touch-screen device, with the
    /// mobile controller on), then runs its first frame, the host commands and the frames left of the seconds.
    /// </summary>
    public static int Run(string[] args, Queue<string> input)
    {
        if (args.Length < 1) {
            Console.Error.WriteLine("usage: Player <scene> [seconds] [mobile]   scenes: " + string.Join(", ", Scenes.Names));
            return 2;
        }
        float seconds = args.Length > 1 ? float.Parse(args[1], CultureInfo.InvariantCulture) : 10f;
        Scenes.Register();
        if (!Array.Exists(Scenes.Names, n => n == args[0])) {
            Console.Error.WriteLine("unknown scene '" + args[0] + "'; scenes: " + string.Join(", ", Scenes.Names));
            return 2;
        }
        RCCP_Settings.Instance.mobileControllerEnabled = args.Length > 2 && args[2] == "mobile";
        SceneManager.LoadScene(args[0]);

        // A player's input comes no sooner than the first frame.
        EngineHost.Step();
        while (input.Count > 0 && Time.unscaledTime < seconds && !Application.QuitRequested)
            Apply(input.Dequeue());
        EngineHost.Run(seconds - Time.unscaledTime);
        return 0;
    }

    /// <summary>
    /// Carries out one host command. A command on an object names it (in double quotes when the name has spaces and
    /// more words follow); a name that no active object has, or an object that takes no such input, prints an
    /// error line.
    /// </summary>
    public static void Apply(string line)
    {
        string[] parts = line.Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 0 || parts[0].StartsWith("#"))
            return;
        string argument = parts.Length > 1 ? parts[1] : "";
        string[] words;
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
                Report(PointerInput.Click(Target(argument, 0, out _)), line);
                EngineHost.Step();
                break;
            case "press":
                Report(PointerInput.PointerDown(Target(argument, 0, out _)), line);
                EngineHost.Step();
                break;
            case "lift":
                Report(PointerInput.PointerUp(Target(argument, 0, out _)), line);
                EngineHost.Step();
                break;
            case "type":
                GameObject field = Target(argument, -1, out words);
                Report(PointerInput.Type(field, words[0]), line);
                EngineHost.Step();
                break;
            case "pick":
                GameObject dropdown = Target(argument, 1, out words);
                Report(PointerInput.Pick(dropdown, int.Parse(words[0], CultureInfo.InvariantCulture)), line);
                EngineHost.Step();
                break;
            case "drag":
                GameObject dragged = Target(argument, 2, out words);
                var delta = new Vector2(float.Parse(words[0], CultureInfo.InvariantCulture), float.Parse(words[1], CultureInfo.InvariantCulture));
                Report(PointerInput.Drag(dragged, delta / DragSteps, DragSteps), line);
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

    /// <summary>Prints the error line of a command whose input no active object took.</summary>
    private static void Report(bool done, string line)
    {
        if (!done)
            Console.Error.WriteLine("no active object takes this input now: " + line);
    }

    /// <summary>
    /// The object named at the start of the argument, the other words after it: a name in double quotes, else the
    /// argument but its last <paramref name="count"/> words (for typed text, count -1: the first word, the text
    /// after it as one). The active GameObject of that name, else the active text (a button's label) that reads
    /// it; null when there is none.
    /// </summary>
    private static GameObject Target(string argument, int count, out string[] words)
    {
        string name;
        int end = argument.StartsWith("\"") ? argument.IndexOf('"', 1) : -1;
        if (end > 0) {
            name = argument.Substring(1, end - 1);
            string rest = argument.Substring(end + 1).Trim();
            words = count < 0 ? new[] { rest } : rest.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        } else if (count < 0) {
            string[] nameAndText = argument.Split(' ', 2);
            name = nameAndText[0];
            words = new[] { nameAndText.Length > 1 ? nameAndText[1] : "" };
        } else {
            string[] all = argument.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            int split = Math.Max(0, all.Length - count);
            name = string.Join(" ", all, 0, split);
            words = all[split..];
        }
        return Array.Find(UnityEngine.Object.FindObjectsByType<Transform>(FindObjectsInactive.Exclude), t => t.name == name)?.gameObject
            ?? Array.Find(UnityEngine.Object.FindObjectsByType<TMPro.TMP_Text>(FindObjectsInactive.Exclude), t => t.text == name)?.gameObject;
    }

    private static KeyCode Key(string name)
    {
        return (KeyCode)Enum.Parse(typeof(KeyCode), name, true);
    }
}
