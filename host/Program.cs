using System;
using System.Collections.Concurrent;
using System.Threading;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

/// <summary>
/// The start: sets up the game, loads the launcher and runs frames in real time, taking one typed
/// command a line as the player's input device and UI clicks.
/// </summary>
public static class Program
{
    public const string Help = "Commands: seed TEXT, online, bots, timetrial, speedgrow, cancel | ready, up, down, left, right, stop, fire, ball, leave, menu, esc | quit";

    public static void Main()
    {
        Game.Setup();
        SceneManager.LoadScene(Game.MasterScene);
        Console.WriteLine(Help);

        ConcurrentQueue<string> typed = new ConcurrentQueue<string>();
        Thread reader = new Thread(() =>
        {
            string line;
            while ((line = Console.ReadLine()) != null) typed.Enqueue(line);
            typed.Enqueue("quit");
        });
        reader.IsBackground = true;
        reader.Start();

        Engine.Run(() =>
        {
            string line;
            while (typed.TryDequeue(out line)) Command(line);
        });
    }

    /// <summary>Carries out one typed command; says so when it is unknown or can't be done now.</summary>
    public static void Command(string line)
    {
        line = line.Trim();
        int space = line.IndexOf(' ');
        string verb = (space < 0 ? line : line.Substring(0, space)).ToLowerInvariant();
        string argument = space < 0 ? string.Empty : line.Substring(space + 1);
        switch (verb)
        {
            case "": break;
            case "seed": EditSeed(argument); break;
            case "online": Click("Online Button"); break;
            case "bots": Click("Bots Button"); break;
            case "timetrial": Click("Time Trial Button"); break;
            case "speedgrow": Click("Speed Grow Button"); break;
            case "cancel": Click("Cancel Button"); break;
            case "ready": Click("Ready Button"); break;
            case "leave": Click("Leave Button"); break;
            case "menu": Click("Menu Button"); break;
            case "up": SimpleInput.SetAxis("Vertical", 1); break;
            case "down": SimpleInput.SetAxis("Vertical", -1); break;
            case "right": SimpleInput.SetAxis("Horizontal", 1); break;
            case "left": SimpleInput.SetAxis("Horizontal", -1); break;
            case "stop":
                SimpleInput.SetAxis("Vertical", 0);
                SimpleInput.SetAxis("Horizontal", 0);
                break;
            case "fire": SimpleInput.PressButton("Fire1"); break;
            case "ball":
                if (PlayerManager.LocalPlayerInstance == null) Console.WriteLine("No hole to turn into a ball yet.");
                else PlayerManager.LocalPlayerInstance.playerController.MorphToBall();
                break;
            case "esc": Input.PressKey(KeyCode.Escape); break;
            case "quit": Application.Quit(); break;
            default: Console.WriteLine("Unknown command '" + verb + "'. " + Help); break;
        }
    }

    static void Click(string buttonName)
    {
        GameObject go = GameObject.Find(buttonName);
        Button button = go == null ? null : go.GetComponent<Button>();
        if (button == null) Console.WriteLine("There is no " + buttonName + " on screen.");
        else button.onClick.Invoke();
    }

    static void EditSeed(string seed)
    {
        GameObject go = GameObject.Find("Map Seed");
        if (go == null)
        {
            Console.WriteLine("There is no Map Seed field on screen.");
            return;
        }
        InputField field = go.GetComponent<InputField>();
        field.text = seed;
        field.onEndEdit.Invoke(seed);
    }
}
