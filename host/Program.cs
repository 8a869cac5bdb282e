/*
 * Runs the game in a console. Main builds everything through Game.Setup, loads the launcher scene
 * and starts a background thread that feeds console lines into a concurrent queue. The queue is
 * the only state the two threads share. On each frame, Engine.Run's callback drains it on the game
 * thread and passes each line to Command. Command splits a line into a lowercase verb and its
 * argument. It then clicks a button found by name, sets a SimpleInput axis or button, acts on the
 * local hole, or hands "cloud" lines to Cloud, which adds and removes remote players and sets
 * PhotonCloud's flags.
 */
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
    /// <summary>
    /// Printed at start and appended to each unknown-command message.
    /// </summary>
    public const string Help = "Commands: seed TEXT, online, bots, timetrial, speedgrow, cancel | ready, up, down, left, right, stop, fire, ball, leave, menu, esc"
        + " | cloud join NAME, cloud hole NAME, cloud part NAME, cloud drop, cloud down, cloud full, cloud up | quit";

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
            // The end of input becomes "quit", so piped input ends the run.
            typed.Enqueue("quit");
        });
        // As a background thread, a reader blocked in ReadLine does not keep the process alive
        // after the game quits.
        reader.IsBackground = true;
        reader.Start();

        Engine.Run(() =>
        {
            // The launcher loads at the end of the first frame and its scripts start in the second.
            if (Time.frameCount < 2) return;
            string line;
            // Drains every line queued since the last frame, so "up" and "fire" typed together act
            // in the same frame.
            while (typed.TryDequeue(out line))
            {
                // As the engine does for a click's handler, an exception is logged and the game goes on.
                try
                {
                    Command(line);
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                }
            }
        });
    }

    /// <summary>Carries out one typed command; says so when it is unknown or can't be done now.</summary>
    public static void Command(string line)
    {
        // Only the verb is lowercased. "Seed My Map" gives verb "seed" and argument "My Map", case
        // kept.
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
                // LocalPlayerInstance is null before the hole spawns and after it is destroyed.
                if (PlayerManager.LocalPlayerInstance == null) Console.WriteLine("No hole to turn into a ball yet.");
                else PlayerManager.LocalPlayerInstance.playerController.MorphToBall();
                break;
            case "esc": Input.PressKey(KeyCode.Escape); break;
            case "cloud": Cloud(argument); break;
            case "quit": Application.Quit(); break;
            default: Console.WriteLine("Unknown command '" + verb + "'. " + Help); break;
        }
    }

    static void Click(string buttonName)
    {
        // GameObject.Find skips inactive objects, so a hidden button reports as not on screen.
        GameObject go = GameObject.Find(buttonName);
        Button button = go == null ? null : go.GetComponent<Button>();
        if (button == null) Console.WriteLine("There is no " + buttonName + " on screen.");
        else button.onClick.Invoke();
    }

    /// <summary>Plays the stand-in cloud's part: its other clients (they run no game of their own) and its failures.</summary>
    static void Cloud(string argument)
    {
        // Splits into at most two parts, so a NAME may hold spaces: "hole Big Bob" gives verb
        // "hole" and name "Big Bob".
        string[] words = argument.Split(new[] { ' ' }, 2, StringSplitOptions.RemoveEmptyEntries);
        string verb = words.Length > 0 ? words[0].ToLowerInvariant() : string.Empty;
        string name = words.Length > 1 ? words[1].Trim() : string.Empty;
        bool online = PhotonNetwork.inRoom && !PhotonNetwork.offlineMode;
        // Matches only other players, by nickname, first match first; it is null outside an online
        // room, which makes "hole" and "part" report no such player.
        PhotonPlayer other = online ? Array.Find(PhotonNetwork.playerList, p => !p.IsLocal && p.NickName == name) : null;
        switch (verb)
        {
            case "join":
                if (!online) Console.WriteLine("There is no online room for " + name + " to enter.");
                else if (name.Length == 0) Console.WriteLine("cloud join needs a NAME.");
                else if (PhotonCloud.AddRemotePlayer(name) == null) Console.WriteLine(name + " can't enter: the room is closed or full.");
                break;
            case "hole":
            case "part":
                if (other == null) Console.WriteLine("No other player named '" + name + "' is in the room.");
                else if (verb == "part") PhotonCloud.RemoveRemotePlayer(other);
                else
                {
                    PlayerManager local = PlayerManager.LocalPlayerInstance;
                    // Spawns 40 units along x from the local hole, or from the origin if there is
                    // none: a local hole at (10, 0, 5) gives (50, 0, 5).
                    Vector3 at = (local == null ? Vector3.zero : local.transform.position) + new Vector3(40, 0, 0);
                    PhotonCloud.InstantiateRemote(other, "PhotonPlayer", at);
                }
                break;
            case "drop":
                if (!PhotonCloud.DropConnection()) Console.WriteLine("There is no connection to the server to lose.");
                break;
            case "down": PhotonCloud.reachable = false; break;
            case "full":
                // "full" sets both flags, and "up" sets reachable and clears ccuFull; "down"
                // changes only reachable.
                PhotonCloud.reachable = true;
                PhotonCloud.ccuFull = true;
                break;
            case "up":
                PhotonCloud.reachable = true;
                PhotonCloud.ccuFull = false;
                break;
            default: Console.WriteLine("Unknown cloud command '" + verb + "'. " + Help); break;
        }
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
        // Setting the text alone does not reach the launcher, so onEndEdit is raised by hand to
        // pass the seed to MapSeedInputField.SetMapSeed.
        field.text = seed;
        field.onEndEdit.Invoke(seed);
    }
}
