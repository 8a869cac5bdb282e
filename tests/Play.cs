using System;
using System.IO;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>Drives the game as the host joins it, frame by frame with a fixed delta time.</summary>
static class Play
{
    public const float Frame = 1f / 60f;

    /// <summary>A fresh engine and cloud, PlayerPrefs in a new temporary file, then the launcher.</summary>
    public static void Launcher(Action prefs = null)
    {
        Game.Setup();
        Engine.Reset();
        PhotonCloud.Reset();
        PlayerPrefs.path = Path.Combine(Path.GetTempPath(), "prefs-" + Guid.NewGuid().ToString("N") + ".txt");
        prefs?.Invoke();
        SceneManager.LoadScene(Game.MasterScene);
        Frames(2);
    }

    public static void Frames(int count, float dt = Frame)
    {
        for (int i = 0; i < count; i++) Engine.Step(dt);
    }

    public static void Seconds(float seconds) { Frames(Mathf.CeilToInt(seconds / Frame)); }

    public static bool Until(Func<bool> done, int maxFrames = 3000)
    {
        for (int i = 0; i < maxFrames && !done(); i++) Engine.Step(Frame);
        return done();
    }

    /// <summary>Clicks a launcher button (in a fresh launcher unless again) and waits for the local hole in
    /// the generated city; tune sets the scene's GameManager before its first frame.</summary>
    public static PlayerController City(string command, Action<GameManager> tune = null, bool again = false)
    {
        if (!again) Launcher();
        Program.Command(command);
        Assert.True(Until(() => Engine.activeScene == Game.CityScene, 600));
        tune?.Invoke(GameObject.Find("Game Manager").GetComponent<GameManager>());
        Assert.True(Until(() => PlayerManager.LocalPlayerInstance != null), "the local player spawns");
        return PlayerManager.LocalPlayerInstance.playerController;
    }

    /// <summary>City(command), then presses Ready (play alone) and waits for the Playing state.</summary>
    public static PlayerController Playing(string command, Action<GameManager> tune = null, bool again = false)
    {
        PlayerController pc = City(command, tune, again);
        Program.Command("ready");
        Assert.True(Until(() => GameManager.Instance.gameState == GameManager.GameState.Playing));
        return pc;
    }

    public static string Text(string objectName)
    {
        return GameObject.Find(objectName).GetComponent<TextMeshProUGUI>().text;
    }

    /// <summary>What the game printed on the console screen while the action ran.</summary>
    public static string Screen(Action action)
    {
        TextWriter console = Console.Out;
        StringWriter shown = new StringWriter();
        Console.SetOut(shown);
        try
        {
            action();
        }
        finally
        {
            Console.SetOut(console);
        }
        return shown.ToString();
    }

    /// <summary>Holds the joystick toward a point until the hole is there.</summary>
    public static bool Steer(PlayerController pc, Func<Vector3> target, Func<bool> done, int maxFrames = 1200)
    {
        bool reached = Until(() =>
        {
            Vector3 d = target() - pc.transform.position;
            d.y = 0;
            if (d.magnitude < 0.3f) d = Vector3.zero;
            d.Normalize();
            SimpleInput.SetAxis("Horizontal", d.x);
            SimpleInput.SetAxis("Vertical", d.z);
            return done();
        }, maxFrames);
        SimpleInput.SetAxis("Horizontal", 0);
        SimpleInput.SetAxis("Vertical", 0);
        return reached;
    }

    /// <summary>The nearest standing map food that fits the hole, or that doesn't, found through the bots' tree.</summary>
    public static FoodShaderManager NearestFood(PlayerController pc, bool fits)
    {
        var found = new System.Collections.Generic.List<Kyle0654.Components.QuadTreePositionItem<FoodShaderManager>>();
        Vector3 p = pc.transform.position;
        FoodShaderManager.unitsSearch.GetItems(new Kyle0654.Components.FRect(p.x - 60, p.z + 60, p.x + 60, p.z - 60), ref found);
        FoodShaderManager best = null;
        foreach (var item in found)
        {
            FoodShaderManager food = item.Parent;
            if (food.gameObject.layer != FoodManager.foodObjectLayer || FoodManager.CheckFitsInHole(pc, food.boxCollider) != fits) continue;
            if (best == null || Distance(food, p) < Distance(best, p)) best = food;
        }
        return best;
    }

    static float Distance(FoodShaderManager food, Vector3 p)
    {
        Vector3 d = food.transform.position - p;
        d.y = 0;
        return d.magnitude;
    }
}
