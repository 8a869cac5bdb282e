/*
 * Drives the game scene by scene through Play's helpers and Program.Command console commands, then
 * checks the city built from a seed, the match's Waiting, Starting, Playing and Finished states,
 * scoring, scoreboards, high-score tables, online players, lost connections and leaving. Most
 * tests begin with a fresh launcher, engine, cloud and PlayerPrefs file; again: true skips that
 * reset so saved seeds and scores carry over. Time moves only in fixed 1/60 s frames, so a frame
 * limit in Play.Until is a time limit of 60 frames to the second.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

public class CityTests
{
    /// <summary>
    /// Puts the street cells and then, after a "|", every block's start cell, prefab and rotation
    /// into one string, so two generated cities compare with one equality.
    /// </summary>
    static string Grid(ProceduralGenerator generator)
    {
        return string.Join(";", generator.streets.Select(c => c.x + "," + c.y)) + "|" +
            string.Join(";", generator.cityBlocks.Select(b => b.startX + "," + b.startY + "," + b.prefabName + "," + b.rotation));
    }

    /// <summary>Generates the city of a seed offline and gives its grid and the finished events' counts.</summary>
    static string Generate(string seed, out int finished, out int finishedPost)
    {
        // A new launcher per call gives every seed a fresh engine and PlayerPrefs, so an earlier
        // city can't leak into the next grid.
        Play.Launcher();
        Program.Command("seed " + seed);
        Program.Command("timetrial");
        Assert.True(Play.Until(() => Engine.activeScene == Game.CityScene, 10));
        ProceduralGenerator generator = ProceduralGenerator.Instance;
        int done = 0, post = 0;
        // The listeners are attached only after the city scene is active, so they count events
        // raised from here on; post > 0 below marks the end of generation.
        generator.eventGenerateFinished.AddListener(() => done++);
        generator.eventGenerateFinishedPost.AddListener(() => post++);
        Assert.True(Play.Until(() => post > 0));
        // One more second of frames gives a repeated firing of either event time to appear in the
        // counts.
        Play.Seconds(1);
        finished = done;
        finishedPost = post;
        Assert.Equal("Loading...\n100%", GameManager.Instance.uiLoadingText.text);
        Assert.False(GameManager.Instance.uiLoadingPanel.activeSelf);
        // Every asset the generator started creating has finished loading.
        Assert.Equal(generator.assetsCreating, generator.assetsLoaded);
        // Each city block stands as exactly one root object whose name starts with "block".
        int placed = Object.FindObjectsOfType<Transform>().Count(t => t.parent == null && t.name.StartsWith("block"));
        Assert.Equal(generator.cityBlocks.Count, placed);
        return Grid(generator);
    }

    [Fact]
    public void TheCityComesFromTheSeedAndTheFinishedEventsFireOnce()
    {
        int finished, post;
        string tiger = Generate("tiger", out finished, out post);
        Assert.Equal(1, finished);
        Assert.Equal(1, post);
        // The same seed again gives an identical grid and fires the finished event once more, not
        // twice; another seed gives a different grid.
        Assert.Equal(tiger, Generate("tiger", out finished, out post));
        Assert.Equal(1, finished);
        Assert.NotEqual(tiger, Generate("rabbit", out finished, out post));
    }

    [Fact]
    public void TheLocalPlayerSpawnsWhenTheCityIsReadyAndTheGameIsCounted()
    {
        PlayerController pc = Play.City("timetrial");
        // A city load from a fresh PlayerPrefs file counts the first game played.
        Assert.Equal(1, PlayerPrefs.GetInt("gamesPlayed"));
        Assert.Same(pc, Camera.main.GetComponent<FollowPlayer>().playerController);
        Assert.Same(pc, GameManager.Instance.localController);

        // The city scene started alone makes an offline room itself.
        Play.Launcher();
        // Loading the city scene straight from the launcher skips every launcher button.
        SceneManager.LoadScene(Game.CityScene);
        Assert.True(Play.Until(() => PlayerManager.LocalPlayerInstance != null));
        Assert.True(PhotonNetwork.offlineMode && PhotonNetwork.inRoom);
        // With no mode chosen by a button, the match runs as TimeTrial.
        Assert.Equal(GameMode.Mode.TimeTrial, GameMode.mode);
    }

    /// <summary>When each state began, by the scene's own clock.</summary>
    static Dictionary<GameManager.GameState, float> Record(GameManager gm)
    {
        // Keeps one start time per state from Time.time; a state entered twice keeps only its
        // latest time.
        var began = new Dictionary<GameManager.GameState, float>();
        gm.eventBeginWaiting.AddListener(() => began[GameManager.GameState.Waiting] = Time.time);
        gm.eventBeginStarting.AddListener(() => began[GameManager.GameState.Starting] = Time.time);
        gm.eventBeginGame.AddListener(() => began[GameManager.GameState.Playing] = Time.time);
        gm.eventBeginFinished.AddListener(() => began[GameManager.GameState.Finished] = Time.time);
        return began;
    }

    [Fact]
    public void MatchWaitsStartsPlaysAndFinishesWithTheLastTenSecondsCountedDown()
    {
        Dictionary<GameManager.GameState, float> began = null;
        int intervals = 0;
        Play.City("bots", gm =>
        {
            began = Record(gm);
            // The tune callback runs before the scene's first frame, so the whole match uses the
            // 14-second length.
            gm.maxGameTime = 14;
            gm.eventGameInterval.AddListener(() => intervals++);
        });
        var shown = new List<string>();
        Assert.True(Play.Until(() =>
        {
            // The countdown text is recorded only while its object is active and only when it
            // differs from the last recorded value, so each shown number appears once.
            TMPro.TextMeshProUGUI countdown = GameManager.Instance.countdownText;
            if (countdown.gameObject.activeInHierarchy && (shown.Count == 0 || shown.Last() != countdown.text)) shown.Add(countdown.text);
            return began.ContainsKey(GameManager.GameState.Finished);
        }, 3000));
        // Waiting lasts maxWaitTime, Starting three seconds and Playing maxGameTime, each compared
        // to one decimal place.
        Assert.Equal(GameManager.Instance.maxWaitTime, began[GameManager.GameState.Starting] - began[GameManager.GameState.Waiting], 1);
        Assert.Equal(3f, began[GameManager.GameState.Playing] - began[GameManager.GameState.Starting], 1);
        Assert.Equal(14f, began[GameManager.GameState.Finished] - began[GameManager.GameState.Playing], 1);
        Assert.Equal(new[] { "11", "10", "9", "8", "7", "6", "5", "4", "3", "2", "1" }, shown.Take(11));
        // Interval events come about once per second of the 14-second match, so 14 to 16 are
        // accepted.
        Assert.InRange(intervals, 14, 16);
        Play.Frames(1);
        // One frame after Finished the bots match titles the panel GAME OVER and has left its
        // offline room.
        Assert.Equal("GAME OVER", Play.Text("Game Over"));
        Assert.False(PhotonNetwork.inRoom);
    }

    [Fact]
    public void OnlineTheMatchRunsThroughRoomPropertiesAndTheRoomIsLockedAtStart()
    {
        Dictionary<GameManager.GameState, float> began = null;
        Play.City("online", gm => began = Record(gm));
        Room room = PhotonNetwork.room;
        Assert.True(Play.Until(() => GameManager.Instance.gameState == GameManager.GameState.Playing));
        // The room carries the state by name and the same countdown end time the manager holds, in
        // server milliseconds.
        Assert.Equal("Playing", room.CustomProperties["gameState"]);
        Assert.Equal(GameManager.Instance.countdownEndTime, room.CustomProperties["countdownEndTime"]);
        // Just after Playing begins, the end lies 179 to 180 seconds of server time ahead.
        Assert.InRange(GameManager.Instance.countdownEndTime - PhotonNetwork.ServerTimestamp, 179000, 180000);
        // Once playing, the room is neither open nor visible, so no one else can find or join it.
        Assert.False(room.IsOpen || room.IsVisible);
        Assert.Equal(3f, began[GameManager.GameState.Playing] - began[GameManager.GameState.Starting], 1);
    }

    [Fact]
    public void ReadyTogglesAndEveryoneReadyStartsTheGameInThreeSeconds()
    {
        // A 60-second wait keeps the wait timer from starting the match during the test.
        Play.City("timetrial", gm => gm.maxWaitTime = 60);
        // Two presses toggle ready on and off; the label names the state the next press gives, so
        // it reads Ready while the player isn't ready.
        Program.Command("ready");
        Program.Command("ready");
        Assert.Equal("Ready", Play.Text("Ready Button Text"));
        Assert.False(GameManager.Instance.players["Local"].ready);
        Program.Command("ready");
        Assert.Equal("Not Ready", Play.Text("Ready Button Text"));
        // With the only player ready the match moves to Starting within two frames and to Playing
        // three seconds later.
        Play.Frames(2);
        Assert.Equal(GameManager.GameState.Starting, GameManager.Instance.gameState);
        Play.Seconds(3.1f);
        Assert.Equal(GameManager.GameState.Playing, GameManager.Instance.gameState);
    }

    [Fact]
    public void BotsScoreboardRanksByPointsAndTheLeaderWearsTheHeadPiece()
    {
        PlayerController pc = Play.Playing("bots", gm => gm.maxGameTime = 5);
        // The third bot, named Bot3, gets 500 points and outranks the local player's 20.
        PlayerController leader = PlayerManager.LocalPlayerInstance.bots[2];
        leader.AddPoints(500);
        pc.AddPoints(20);
        Play.Frames(2);
        // The ranking holds the local player and all seven bots.
        Assert.Equal(8, GameManager.Instance.rankedPlayerList.Count);
        // Rows are rich text, the rank in yellow with a sized suffix.
        Assert.StartsWith("<color=yellow>1<size=16>st", Play.Text("Player 1"));
        Assert.Contains("Bot3", Play.Text("Player 1"));
        Assert.Contains(">Player<", Play.Text("Player 2"));
        // Only the leader wears the head piece, while Points shows the local player's own score.
        Assert.True(leader.headPiece.activeSelf);
        Assert.False(pc.headPiece.activeSelf);
        Assert.Equal("Score: 20", Play.Text("Points"));

        Assert.True(Play.Until(() => GameObject.Find("Finished Panel") != null, 400));
        GameManager.PlayerRank first = GameManager.Instance.rankedPlayerList[0];
        // The finished table's first row shows the place, the leader's nickname and its points
        // rounded down.
        Assert.Equal(new[] { "1st", first.nickname, Mathf.FloorToInt(first.totalPoints).ToString() }, new[] { Play.Text("Rank 1 Place"), Play.Text("Rank 1 Name"), Play.Text("Rank 1 Points") });
    }

    [Fact]
    public void SpeedGrowShowsScoreAndBestAndSavesTheHighScores()
    {
        // The score and the match run before the local player has spawned.
        Play.Launcher();
        // Without Play.City this run doesn't wait for the local player, so the state right after
        // the scene switch can be checked.
        Program.Command("speedgrow");
        Assert.True(Play.Until(() => Engine.activeScene == Game.CityScene, 600));
        Play.Frames(2);
        Assert.Null(PlayerManager.LocalPlayerInstance);
        Assert.Equal("Score: 0", Play.Text("Points"));
        Assert.Equal(GameManager.GameState.Waiting, GameManager.Instance.gameState);
        // The score text and the countdown end time are already set while Waiting, before the hole
        // spawns.
        Assert.NotEqual(0, GameManager.Instance.countdownEndTime);

        // Play.Playing starts a fresh launcher here, so the high-score table below starts empty.
        PlayerController pc = Play.Playing("speedgrow", gm => gm.maxGameTime = 2);
        pc.AddPoints(12);
        Play.Frames(1);
        Assert.Equal("Score: 12", Play.Text("Points"));
        Assert.True(Play.Until(() => GameObject.Find("Finished Panel") != null, 400));
        Assert.Equal("HIGH SCORES", Play.Text("Game Over"));
        // The entry joins the nickname and the score with a comma, and the finished list shows the
        // same 12.
        Assert.Equal("Player,12", PlayerPrefs.GetString("SpeedGrow0"));
        Assert.Equal("12", Play.Text("Rank 1 Points"));

        SceneManager.LoadScene(Game.MasterScene);
        Play.Frames(2);
        // Reopening with again: true keeps this PlayerPrefs file, so the saved 12 shows as the
        // best.
        Play.City("speedgrow", again: true);
        Play.Frames(1);
        Assert.Contains("Best: 12", Play.Text("Points"));
    }

    [Fact]
    public void TimeTrialCountsTheEatenPercentageAndEndsWhenAllFoodIsEaten()
    {
        PlayerController pc = Play.Playing("timetrial");
        GameManager gm = GameManager.Instance;
        int eaten = gm.foodEaten; // what fell in where the hole spawned
        FoodShaderManager food = Play.NearestFood(pc, true);
        Assert.True(Play.Steer(pc, () => food.transform.position, () => gm.foodEaten > eaten));
        Play.Frames(1);
        // The percentage rounds up: 1 piece of 300 eaten is 0.33%, shown as 1.
        Assert.Equal(Mathf.CeilToInt(100f * gm.foodEaten / gm.totalFoodCount), gm.foodEatenPercent);
        Assert.StartsWith("Eaten: " + gm.foodEatenPercent + "%", Play.Text("Points"));

        // One piece short of all the food, the next piece eaten ends the match.
        gm.foodEaten = gm.totalFoodCount - 1;
        food = Play.NearestFood(pc, true);
        Assert.True(Play.Steer(pc, () => food.transform.position, () => gm.gameState == GameManager.GameState.Finished));
        Play.Frames(1);
        Assert.Equal("HIGH SCORES", Play.Text("Game Over"));
        // A time trial's score is the seconds it took, saved as name,score and shown as Time.
        Assert.Equal("Player," + gm.elapsedSeconds, PlayerPrefs.GetString("TimeTrial0"));
        Assert.Equal("Time: " + gm.elapsedSeconds, Play.Text("Time"));
    }

    [Fact]
    public void HighScoreTablesSortCutToEightRanksAndSkipAnIdenticalEntry()
    {
        Play.Launcher(() =>
        {
            // Eight old entries fill the table; one name holds a comma, and Player,12 matches the
            // score this run will make.
            string[] old = { "Zed, Jr,50", "Amy,50", "Player,12", "Bob,90", "Cat,5", "Dan,7", "Eve,8", "Fay,9" };
            for (int i = 0; i < old.Length; i++) PlayerPrefs.SetString("SpeedGrow" + i, old[i]);
        });
        // again: true keeps the PlayerPrefs written by the launcher callback above.
        PlayerController pc = Play.Playing("speedgrow", gm => gm.maxGameTime = 1, again: true);
        pc.AddPoints(12);
        Assert.True(Play.Until(() => GameManager.Instance.isFinished, 200));
        string[] table = Enumerable.Range(0, 9).Select(i => PlayerPrefs.GetString("SpeedGrow" + i)).ToArray();
        // Sorted by score from high to low and cut to eight: the comma in "Zed, Jr" doesn't break
        // its score, the identical Player,12 isn't added twice, and a ninth key stays empty.
        Assert.Equal(new[] { "Bob,90", "Amy,50", "Zed, Jr,50", "Player,12", "Fay,9", "Eve,8", "Dan,7", "Cat,5", "" }, table);

        Play.Launcher(() =>
        {
            PlayerPrefs.SetString("TimeTrial0", "Amy, Jr,40");
            PlayerPrefs.SetString("TimeTrial1", "Bob,900");
        });
        pc = Play.Playing("timetrial", again: true);
        GameManager.Instance.foodEaten = GameManager.Instance.totalFoodCount;
        Assert.True(Play.Until(() => GameManager.Instance.isFinished, 10));
        // Time trial scores rank from low to high, so the few seconds just played go ahead of 40
        // and 900.
        Assert.Equal("Player," + GameManager.Instance.elapsedSeconds, PlayerPrefs.GetString("TimeTrial0"));
        Assert.Equal("Amy, Jr,40", PlayerPrefs.GetString("TimeTrial1"));
        Assert.Equal("Bob,900", PlayerPrefs.GetString("TimeTrial2"));
    }

    [Fact]
    public void ArrowsPointToOffScreenPlayersAndIconsShowKilledPlayers()
    {
        PlayerController pc = Play.Playing("bots");
        Play.Frames(2);
        GameManager gm = GameManager.Instance;
        // Right after the start some player is off screen, so at least one arrow shows.
        Assert.Contains(gm.playerArrows, a => a.gameObject.activeSelf);
        int slot = gm.rankedPlayerList.FindIndex(r => r.playerController != pc);
        gm.rankedPlayerList[slot].playerController.KillPlayer();
        Play.Frames(1);
        // The slot is looked up again after the kill, since the ranking can reorder.
        slot = gm.rankedPlayerList.FindIndex(r => !r.playerController.isAlive);
        Assert.Same(gm.iconKilled, gm.playerIcons[slot].sprite);
    }

    [Fact]
    public void PlayersJoiningShowAsJoiningThenRegisterAndLeavingUnregisters()
    {
        Play.City("online", scene => scene.maxWaitTime = 60);
        GameManager gm = GameManager.Instance;
        // A player who has joined the room but has no player object yet is listed as JOINING.
        PhotonPlayer amy = PhotonCloud.AddRemotePlayer("Amy");
        Play.Frames(1);
        Assert.Contains(gm.playersText, t => t.text.Contains("Amy") && t.text.Contains("JOINING"));
        // Once its object arrives the player is listed as NOT READY and registered under its
        // UserId.
        GameObject copy = PhotonCloud.InstantiateRemote(amy, "PhotonPlayer", new Vector3(5, 0, 5));
        Play.Frames(1);
        Assert.Contains(gm.playersText, t => t.text.StartsWith("Amy") && t.text.Contains("NOT READY"));
        Assert.True(gm.players.ContainsKey(amy.UserId));
        PhotonCloud.RemoveRemotePlayer(amy);
        Play.Frames(1);
        Assert.False(gm.players.ContainsKey(amy.UserId));
        Assert.Single(gm.rankedPlayerList);
        // Leaving removes the entry and the rank and destroys the object, which then compares
        // equal to null.
        Assert.True(copy == null);

        // One who leaves while playing keeps the rank with the disconnected icon.
        PhotonPlayer bob = PhotonCloud.AddRemotePlayer("Bob");
        PhotonView bobView = PhotonCloud.InstantiateRemote(bob, "PhotonPlayer", new Vector3(300, 0, 0)).GetComponent<PhotonView>();
        Play.Frames(1);
        // The copy receives position, alive, points, level and ready, the order Serialize gives in
        // PlayerTests; Bob is ready, so the local ready below makes everyone ready.
        bobView.Deserialize(new object[] { new Vector3(300, 0, 0), true, 5f, 2f, true });
        Program.Command("ready");
        Assert.True(Play.Until(() => gm.gameState == GameManager.GameState.Playing, 400));
        PhotonCloud.RemoveRemotePlayer(bob);
        Play.Frames(2);
        int slot = gm.rankedPlayerList.FindIndex(r => r.nickname == "Bob");
        Assert.Same(gm.iconDisconnected, gm.playerIcons[slot].sprite);
    }

    [Fact]
    public void ALostConnectionRejoinsTheRoomElseStoresTheErrorAndReturnsToTheMenu()
    {
        PlayerController pc = Play.City("online", gm => gm.maxGameTime = 10);
        PhotonPlayer amy = PhotonCloud.AddRemotePlayer("Amy");
        PhotonCloud.InstantiateRemote(amy, "PhotonPlayer", new Vector3(40, 0, 0));
        Assert.True(Play.Until(() => GameManager.Instance.gameState == GameManager.GameState.Playing));
        Room room = PhotonNetwork.room;
        // With the cloud reachable, a dropped connection rejoins the same room within two seconds
        // with the same local controller, and the match runs on to Finished.
        PhotonCloud.DropConnection();
        Assert.True(Play.Until(() => PhotonNetwork.inRoom, 120));
        Assert.Same(room, PhotonNetwork.room);
        Assert.Same(pc, PlayerManager.LocalPlayerInstance.playerController);
        Assert.True(Play.Until(() => GameManager.Instance.gameState == GameManager.GameState.Finished, 700));
        Assert.Same(pc, PlayerManager.LocalPlayerInstance.playerController);

        Play.City("online");
        PhotonCloud.reachable = false;
        // With the cloud unreachable, the drop sends the game back to the launcher, which reports
        // the lost connection.
        PhotonCloud.DropConnection();
        Assert.True(Play.Until(() => Engine.activeScene == Game.MasterScene, 10));
        Play.Frames(1);
        Assert.Contains("Connection to server was lost.", Play.Text("Feedback"));

        // Lost as the time runs out, it isn't rejoined: after 15 s the game returns to the menu.
        Play.Playing("online", gm => gm.maxGameTime = 2);
        // Server time is in milliseconds, so this waits until at most 17 ms, about one frame,
        // remain.
        Assert.True(Play.Until(() => GameManager.Instance.countdownEndTime - PhotonNetwork.ServerTimestamp <= 17, 200));
        PhotonCloud.DropConnection();
        // After 14 seconds the city is still loaded; the launcher follows within the next two
        // seconds.
        Play.Seconds(14);
        Assert.Equal(Game.CityScene, Engine.activeScene);
        Assert.True(Play.Until(() => Engine.activeScene == Game.MasterScene, 120));
        Play.Frames(1);
        Assert.Contains("Lost Connection", Play.Text("Feedback"));
    }

    [Fact]
    public void LeaveAndMenuReturnToTheLauncherAndEscapeQuits()
    {
        Play.City("timetrial");
        Program.Command("leave");
        Assert.True(Play.Until(() => Engine.activeScene == Game.MasterScene, 10));

        Play.Playing("speedgrow", gm => gm.maxGameTime = 1, again: true);
        // A one-second match ends on the Menu Button, which the menu command presses.
        Assert.True(Play.Until(() => GameObject.Find("Menu Button") != null, 200));
        Program.Command("menu");
        Assert.True(Play.Until(() => Engine.activeScene == Game.MasterScene, 10));

        Play.City("timetrial", again: true);
        // Escape in the city quits the application after one frame.
        Program.Command("esc");
        Play.Frames(1);
        Assert.True(Application.isQuitting);
    }
}
