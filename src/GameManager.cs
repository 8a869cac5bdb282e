/*
 * Runs one round of the game over Photon: once the procedural level is generated, it counts the
 * game in PlayerPrefs, creates an offline single-player TimeTrial room when not connected, and
 * spawns the local player. Each frame, Update drives a state machine that runs Waiting, then
 * Starting, then Playing, then Finished. The state and a countdown end time in server milliseconds
 * are kept in the room's custom properties, so online changes come back through the room-property
 * callback, while offline changes are applied directly. Registered players live in a dictionary
 * and a ranked list that feed the ready list, the live scoreboard, the off-screen arrows and the
 * end-of-game rank rows. Finishing fills in mode-specific results, saves local high scores, leaves
 * the room and halts most of Update.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.SceneManagement;
using TMPro;
using Guirao.UltimateTextDamage;
using ExitGames.Client.Photon;
using UnityEngine.UI;
using UnityEngine.Events;
using Hashtable = ExitGames.Client.Photon.Hashtable;

/// <summary>
/// Game manager.
/// Reconnects and watches Photon Status, Instantiates Player
/// Deals with quiting the room and the game
/// </summary>
public class GameManager : Photon.PunBehaviour 
{
	#region Public Properties

    /// <summary>
    /// Current phase of the round; only changed by Update's first-frame step or by
    /// UpdateRoomProperties parsing the "gameState" room property.
    /// </summary>
    public GameState gameState;
    /// <summary>
    /// Length of the waiting-for-players countdown in seconds; multiplied by 1000 in StartWait
    /// because all countdowns are kept in milliseconds.
    /// </summary>
    public int maxWaitTime = 5;
    /// <summary>
    /// Seconds of the "Starting Game" countdown, used both when the wait runs out and when every
    /// player is ready.
    /// </summary>
    public int maxStartTime = 3;
    /// <summary>
    /// Seconds a timed round lasts; TimeTrial ignores it and counts elapsed time upward instead.
    /// </summary>
    public int maxGameTime = 180;
    /// <summary>
    /// Server-timestamp in milliseconds at which the current countdown ends; 0 means no countdown
    /// has been set yet, which WaitingForPlayers uses to start the wait. In TimeTrial Playing it
    /// holds the start time instead, and elapsed time is measured from it.
    /// </summary>
    public int countdownEndTime;
    public GameObject androidControls;
    public Button playAloneButton;
    public TextMeshProUGUI statusText;
    public TextMeshProUGUI gameTimeText;
    public TextMeshProUGUI pointsText;
    public TextMeshProUGUI countdownText;
    public TextMeshProUGUI gameOverText;
    public UltimateTextDamageManager ultimateTextManager;

    //tweens
    public EasyTween countdownTween;
    public EasyTween finishedUITween;
    
    /// <summary>
    /// Scoreboard rows, one per player slot; rows past the registered players are blanked or show
    /// joining players.
    /// </summary>
    public List<TextMeshProUGUI> playersText = new List<TextMeshProUGUI>();
    /// <summary>
    /// End-of-game rank rows; each needs three TextMeshProUGUI children in order rank, name,
    /// points, plus an Image for the row background.
    /// </summary>
    public List<GameObject> endGameRanks = new List<GameObject>();
    
    /// <summary>
    /// Set in Start, so other components can only reach the manager after this object has started.
    /// </summary>
    public static GameManager Instance;

    [Tooltip("The prefab to use for representing the player")]
    public GameObject playerPrefab;

    /// <summary>
    /// The time at which Update may run again.
    /// </summary>
    public double lastUpdatePlayerTime = 0;

    /// <summary>
    /// The number of seconds to wait before running Update the next time.
    /// </summary>
    public double lastUpdatePlayerInterval = 0.1f;

    #endregion

    #region Private Properties

    /// <summary>
    /// Not read anywhere in this class.
    /// </summary>
    GameObject instance;

    /// <summary>
    /// Determine if the player is inside the Room.
    /// </summary>
    public bool isInRoom;

    /// <summary>
    /// Detect when the user is exiting the level.
    /// So it doesn't try to join room again.
    /// </summary>
    public bool isExiting;

    /// <summary>
    /// The foodType shader.
    /// </summary>
    public Shader foodTypeShader;

    /// <summary>
    /// The disolveTexture used to determine when food disappears.
    /// </summary>
    public Texture disolveTexture;

    /// <summary>
    /// Loading panel references, not used by this class's own methods.
    /// </summary>
    public GameObject uiLoadingPanel;
    public TextMeshProUGUI uiLoadingText;

    #endregion

    /// <summary>
    /// Stored in room properties as the enum name string and parsed back with Enum.Parse, so
    /// renaming a member changes what is sent to other clients.
    /// </summary>
    public enum GameState
    {
        None = 0,
        Waiting = 1,
        Starting = 2,
        Playing = 3,
        Finished = 4
    }

    #region MonoBehaviour CallBacks

    /// <summary>
    /// ProceduralGenerator.Instance must already exist here; the player is only spawned after its
    /// finish event fires.
    /// </summary>
    void Start()
    {
        Instance = this;
        ProceduralGenerator.Instance.eventGenerateFinished.AddListener(OnGeneratorFinished);
    }

    /// <summary>
    /// Runs once the level is generated: bumps the "gamesPlayed" counter, then makes sure a room
    /// exists before spawning the player.
    /// </summary>
    void OnGeneratorFinished() 
    {
        // A missing key starts the count at 0, so the first game stores 1.
        int i = 0;
        if(PlayerPrefs.HasKey("gamesPlayed")) 
        {
            i = PlayerPrefs.GetInt("gamesPlayed");
        }
        PlayerPrefs.SetInt("gamesPlayed", i + 1);
        PlayerPrefs.Save();

        //if not connected create offline room
        if (PhotonNetwork.connected == false) 
        {
            // With no connection, PUN's offline mode lets CreateRoom succeed locally, and the rest
            // of the code runs as in a one-player room; the mode is forced to TimeTrial.
            PhotonNetwork.offlineMode = true;
            RoomOptions options = new RoomOptions();
            options.MaxPlayers = 1;
            options.PlayerTtl = 10000; //used for reconnect
            options.EmptyRoomTtl = 0;
            options.PublishUserId = true;
            PhotonNetwork.CreateRoom(null, options, null);
            GameMode.mode = GameMode.Mode.TimeTrial;
        }
		if ( playerPrefab == null)
		{
			Debug.LogError("<Color=Red><b>Missing</b></Color> playerPrefab Reference. Please set it up in GameObject 'Game Manager'",this);
		}
        else 
        {
            // LocalPlayerInstance is only null before this client's player exists, which keeps a
            // second load of the scene from spawning a duplicate.
            if (PlayerManager.LocalPlayerInstance == null)
		    {
			    Debug.Log("We are Instantiating LocalPlayer from " + SceneManagerHelper.ActiveSceneName);
			    // we're in a room. spawn a character for the local player. it gets synced by using PhotonNetwork.Instantiate
			    PhotonNetwork.Instantiate(this.playerPrefab.name, new Vector3(0f,0f,0f), Quaternion.identity, 0);
		    }
		    else
		    {
			    Debug.Log("Ignoring scene load for " + SceneManagerHelper.ActiveSceneName);
		    }
        }
	}
    
    /// <summary>
    /// The local, non-bot player's controller, set by RegisterPlayer; high scores and the solo
    /// score text read it.
    /// </summary>
    public PlayerController localController;

    public Sprite otherRankBG;
    public Sprite myRankBG;

    public Color redColor;
    public bool toggleColor;

    /// <summary>
    /// Last whole-second value shown by the countdown displays; shared by the waiting, starting and
    /// playing displays so an interval event fires when the shown second changes.
    /// </summary>
    public int prevSimpleTimeLeft = 0;
    /// <summary>
    /// Refreshed at the start of each Update; every countdown comparison uses this value.
    /// </summary>
    public int currentServerTimestamp = 0;
    /// <summary>
    /// TimeTrial clock in whole seconds since the round started, set by Playing and stored as the
    /// high-score value.
    /// </summary>
    public int elapsedSeconds = 0;
    public int foodEaten;
    public int totalFoodCount;
    /// <summary>
    /// Rounded up in Playing, and the TimeTrial round finishes when it reaches 100.
    /// </summary>
    public int foodEatenPercent;

    /// <summary>
    /// One entry per registered player; totalPoints is copied from the controller each frame while
    /// playing, so a player whose manager is gone keeps the last copied score.
    /// </summary>
    public class PlayerRank 
    {
        public string userID = "";
        public string nickname = "";
        public bool ready = false;
        public float totalPoints = 0;
        public bool isLocal = false;
        public PlayerManager playerManager = null;
        public PlayerController playerController = null;
    }

    public class TimeTrialHighScore 
    {
        public string playerName;
        public int seconds;
    }

    public class SpeedGrowHighScore 
    {
        public string playerName;
        public int points;
    }

    /// <summary>
    /// Orders by userID ascending and gives a fixed order for the lobby ready list; it returns 1
    /// when the IDs are equal.
    /// </summary>
    class IdComparer : IComparer<PlayerRank>
    {
        public int Compare(PlayerRank left, PlayerRank right)
        {
             return left.userID.CompareTo(right.userID) < 0 ? -1 : 1;
        }
    }
    
    /// <summary>
    /// Higher points first and equal points by nickname, e.g. 30 "Bob" ranks before 30 "Cat", and
    /// both come after 45 "Ann".
    /// </summary>
    class PointsComparer : IComparer<PlayerRank>
    {
        public int Compare(PlayerRank left, PlayerRank right)
        {
            if(left.totalPoints == right.totalPoints) 
            {
                return left.nickname.CompareTo(right.nickname);
            }
			return left.totalPoints > right.totalPoints ? -1 : 1;
        }
    }

    /// <summary>
    /// Same ordering as PointsComparer for saved SpeedGrow scores: most points first, ties by name.
    /// </summary>
    class HighScoreComparer : IComparer<SpeedGrowHighScore>
    {
        public int Compare(SpeedGrowHighScore left, SpeedGrowHighScore right)
        {
            if(left.points == right.points) 
            {
                return left.playerName.CompareTo(right.playerName);
            }
			return left.points > right.points ? -1 : 1;
        }
    }
    
    /// <summary>
    /// Fewer seconds rank first, because a faster TimeTrial clear is better; ties are ordered by
    /// name.
    /// </summary>
    class HighScoreTimeComparer : IComparer<TimeTrialHighScore>
    {
        public int Compare(TimeTrialHighScore left, TimeTrialHighScore right)
        {
            if(left.seconds == right.seconds) 
            {
                return left.playerName.CompareTo(right.playerName);
            }
			return left.seconds < right.seconds ? -1 : 1;
        }
    }
    
    /// <summary>
    /// Ordinal suffix per zero-based rank, so index 0 gives "1st" and index 2 gives "3rd"; it
    /// covers ranks 1 to 8.
    /// </summary>
    public static string[] numerics = new string[]
    {
        "st",
        "nd",
        "rd",
        "th",
        "th",
        "th",
        "th",
        "th"
    };

    readonly IdComparer idComparer = new IdComparer();
    readonly PointsComparer pointsComparer = new PointsComparer();
    readonly HighScoreTimeComparer highScoreTimeComparer = new HighScoreTimeComparer();
    readonly HighScoreComparer highScoreComparer = new HighScoreComparer();

    /// <summary>
    /// Keyed by controller userID, with bots given a numeric suffix by RegisterPlayer; entries are
    /// removed on disconnect.
    /// </summary>
    public Dictionary<string, PlayerRank> players = new Dictionary<string, PlayerRank>();
    /// <summary>
    /// Same PlayerRank objects as players, but re-sorted in place: by ID during Waiting, by points
    /// during Playing. UpdateEndGameRank and the arrows index it by row.
    /// </summary>
    public List<PlayerRank> rankedPlayerList = new List<PlayerRank>();

    public List<Image> playerIcons = new List<Image>();
    public List<RectTransform> playerArrows = new List<RectTransform>();
    public float playerArrowPosSpeed = 10f;
    public float playerArrowAngSpeed = 10f;
    /// <summary>
    /// Cached quarter turn in radians, used to rotate the arrow angle in UpdatePlayerArrows.
    /// </summary>
    public float halfpi = Mathf.PI * 0.5f;

    public Sprite iconDisconnected;
    public Sprite iconKilled;

    /// <summary>
    /// Half the screen diagonal, computed on the first arrow update; every arrow is placed this far
    /// from the screen center, and then clamped to the edges.
    /// </summary>
    public float screenDiagonal = 0f;

    /// <summary>
    /// Makes Finished run its body only once, although Update calls it every frame in the Finished
    /// state.
    /// </summary>
    public bool isFinished = false;

    public UnityEvent eventBeginWaiting;
    public UnityEvent eventBeginStarting;
    public UnityEvent eventBeginGame;
    public UnityEvent eventBeginGameEnding;
    public UnityEvent eventBeginFinished;
    public UnityEvent eventWaitInterval;
    public UnityEvent eventStartInterval;
    public UnityEvent eventGameInterval;
    public UnityEvent eventGameEndingInterval;

    /// <summary>
    /// For each ranked slot, it sets a status icon (disconnected, killed or none) and, when that
    /// player is off screen, shows an arrow on the screen edge pointing toward them and tinted in
    /// their color. It needs the local player instance, so Update only calls it when that exists.
    /// </summary>
    public void UpdatePlayerArrows() 
    {
        int halfw = Screen.width / 2;
        int halfh = Screen.height / 2;
        Vector3 localPos = PlayerManager.LocalPlayerInstance.playerController.transform.position;
        if(screenDiagonal == 0f) 
        {
            screenDiagonal = Mathf.Sqrt(halfw * halfw + halfh * halfh);
        }
        // Every arrow is hidden first and only turned back on for an off-screen live player, so
        // slots that hit a continue stay hidden.
        for(int i = 0; i < playerArrows.Count; i++) 
        {
            playerArrows[i].gameObject.SetActive(false);
            
            //don't update until player joins
            if(i >= rankedPlayerList.Count) 
            {
                playerIcons[i].color = Color.clear;
                playerIcons[i].sprite = null;
                continue;
            }

            if(rankedPlayerList[i] == null) continue;

            // A null playerManager marks a player who left mid-game and was kept in the ranked
            // list; they get the disconnected icon and no arrow.
            if(rankedPlayerList[i].playerManager == null) 
            {
                playerIcons[i].color = rankedPlayerList[i].playerController.playerColor;
                playerIcons[i].sprite = iconDisconnected;
            }
            else 
            {
                if(rankedPlayerList[i].playerController.isAlive == false) 
                {
                    playerIcons[i].color = rankedPlayerList[i].playerController.playerColor;
                    playerIcons[i].sprite = iconKilled;
                }
                else 
                {
                    playerIcons[i].color = Color.clear;
                    playerIcons[i].sprite = null;
                }
                
                Vector3 playerPos = rankedPlayerList[i].playerController.transform.position;
                Vector2 screenPoint = Camera.main.WorldToScreenPoint(playerPos);
                
                // Any part of the projected point outside 0..Screen.width or 0..Screen.height
                // counts as off screen.
                if(screenPoint.x < 0 || screenPoint.x > Screen.width || screenPoint.y < 0 || screenPoint.y > Screen.height) 
                {
                    playerArrows[i].gameObject.SetActive(true);
                    playerArrows[i].GetComponent<Image>().color = rankedPlayerList[i].playerController.playerColor;

                    // target points from the other player toward the local player, and Atan2 on
                    // its x/z gives its angle on the ground plane.
                    Vector3 target = localPos - playerPos;
                    target.Normalize();
                    float angle = Mathf.Atan2(target.z, target.x);

                    //offset below so it is positoned relative to center
                    float arrowAng = angle - halfpi;  //subtract pi/2

                    // sin(angle − π/2) = −cos(angle) and −cos(angle − π/2) = −sin(angle), so the
                    // point sits opposite target, in the direction from local toward the other
                    // player. Example: other player on +x, target = (−1,0,0), angle = π, giving x
                    // = +diagonal, y = 0, so after centering and clamping it lands at the right
                    // edge, mid-height.
                    screenPoint.x = Mathf.Sin(arrowAng) * screenDiagonal;
                    screenPoint.y = -Mathf.Cos(arrowAng) * screenDiagonal;
                    
                    RectTransform r = playerArrows[i].GetComponent<RectTransform>();
                    //center on screen
                    screenPoint.x += halfw;
                    screenPoint.y += halfh;

                    //clamp on screen
                    if(screenPoint.x < 0) 
                    {
                        screenPoint.x = 0;
                    }
                    if(screenPoint.x > Screen.width) 
                    {
                        screenPoint.x = Screen.width;
                    }
                    if(screenPoint.y < 0) 
                    {
                        screenPoint.y = 0;
                    }
                    if(screenPoint.y > Screen.height) 
                    {
                        screenPoint.y = Screen.height;
                    }

                    Vector3 euler = r.eulerAngles;
                    // (angle + π) in degrees turns the arrow toward the other player; for the +x
                    // example, that is 360°, pointing right. LerpAngle and Lerp ease rotation and
                    // position by deltaTime times the speed fields, rather than snapping.
                    euler.z = Mathf.LerpAngle(euler.z, (angle + Mathf.PI) * Mathf.Rad2Deg, Time.deltaTime * playerArrowAngSpeed);
                    r.position = Vector2.Lerp(r.position, screenPoint, Time.deltaTime * playerArrowPosSpeed);
                    r.eulerAngles = euler;
                }
            }
        }
    }

    /// <summary>
    /// Per-frame driver: it takes the time, runs the first state change, handles Escape, throttles,
    /// reconnects, refreshes the solo score text, and then runs the handler for the current state.
    /// </summary>
    void Update()
    {
        // All countdowns compare against this; when Photon reports 0 (no server time), local play
        // time in milliseconds is used instead.
        currentServerTimestamp = PhotonNetwork.ServerTimestamp;
        if(currentServerTimestamp == 0) 
            currentServerTimestamp = (int)(Time.time * 1000f);

        // On the first frame the state moves to Waiting and its begin event fires, before any
        // state handler runs.
        if(gameState == GameState.None) 
        {
            gameState = GameState.Waiting;
            EventNewGameState(gameState);
        }
        
        if (Input.GetKeyDown(KeyCode.Escape)) 
        {
            QuitApplication();
        }
        
        // The throttle only applies once lastUpdatePlayerTime is set above 0; Finished sets it a
        // million seconds ahead, so from then on Update returns here after the Escape check each
        // frame.
        if(lastUpdatePlayerTime > 0f) 
        {
            double timeRemain = lastUpdatePlayerTime - PhotonNetwork.time;
            if(timeRemain > 0f) 
                return;
            lastUpdatePlayerTime = PhotonNetwork.time + lastUpdatePlayerInterval;
        }

        //auto reconnect, don't if gameState is finished
        if (gameState != GameState.Finished && countdownEndTime - currentServerTimestamp > 1 && PhotonNetwork.connected == false) 
        {
            int retryCnt = 0;
            int maxRetries = 20;
            
            // Up to 20 attempts within one frame; retryCnt is set to −1 to mark success, because
            // after a loop that runs out it holds 21.
            while(retryCnt++ < maxRetries) 
            {
                try 
                {
                    bool connectSuccess = PhotonNetwork.ReconnectAndRejoin();
                    if(connectSuccess == true) 
                    {
                        retryCnt = -1; //success
                        break;
                    }
                }
                catch(Exception ex)
                {
                    Debug.LogError(ex.Message);
                    Debug.LogError("Failed to connect. Retrying...");
                }
            }

            //quit to main menu if failed
            if(retryCnt != -1) 
            {
                // The message is left in PlayerPrefs under "error" for the next scene, then
                // isExiting is set and the room is left, so the master scene loads.
                PlayerPrefs.SetString("error", "<color=red>Connection to server was lost.</color>");
                PlayerPrefs.Save();
                LeaveRoomAndScene();
            }
        }

        // The solo modes redraw their score text every frame in every state; Bots and Online only
        // do so while Playing, below.
        switch(GameMode.mode) 
        {
            case GameMode.Mode.SpeedGrow:
            {
                UpdateTextScoresSpeedGrow();
                break;
            }
            case GameMode.Mode.TimeTrial:
            {
                UpdateTextScoresTimeTrial();
                break;
            }
        }
        switch(gameState) 
        {
            case GameState.None:
            {
                if(PhotonNetwork.isMasterClient == true) 
                {
                    gameState = GameState.Waiting;
                }
                break;
            }
            case GameState.Waiting:
            {
                WaitingForPlayers();
                PlayerReadyText();
                break;
            }
            case GameState.Starting: 
            {
                StartingGame();
                break;
            }
            case GameState.Playing:
            {
                Playing();
                switch(GameMode.mode) 
                {
                    case GameMode.Mode.Bots:
                    case GameMode.Mode.Online:
                    {
                        UpdateTextScoresBotsOrOnline();
                        if (PlayerManager.LocalPlayerInstance != null) UpdatePlayerArrows();
                        break;
                    }
                }
                break;
            }
            case GameState.Finished:
            {
                Finished();
                break;
            }
        }
    }

    public List<PhotonPlayer> playersConnecting = new List<PhotonPlayer>();

    /// <summary>
    /// Matches by nickname and removes only the first match, so two joining players with the same
    /// nickname are removed one at a time.
    /// </summary>
    public void UnregisterConnecting(PhotonPlayer other) 
    {
        for (int i = 0; i < playersConnecting.Count; i++) 
        {
            PhotonPlayer playerCon = playersConnecting[i];
            if (playerCon.NickName.Equals(other.NickName))
            {
                playersConnecting.RemoveAt(i);
                break;
            }
        }
    }

    /// <summary>
    /// Creates or reuses the PlayerRank for a spawned player and links it both ways with its
    /// manager and controller. The owner is dropped from the joining list, because it now has a
    /// real row.
    /// </summary>
    public void RegisterPlayer(PlayerManager playerManager, PlayerController controller) 
    {
        string id = controller.userID;
        if(controller.IsBot()) 
        {
            // Bots share a userID, so the current dictionary size is appended; e.g. userID "X"
            // with two players registered becomes "X2".
            id = id + players.Count;
        }

        PlayerRank pr = null;

        if(players.ContainsKey(id)) 
        {
            pr = players[id];
            if(pr == null) pr = new PlayerRank();
        }
        else 
        {
            pr = new PlayerRank();
            pr.userID = id;
            players.Add(id, pr);
            rankedPlayerList.Add(pr);
        }

        // The name comes from the Photon owner first, and bots are then renamed "Bot" plus their
        // botID.
        pr.nickname = playerManager.photonView.owner.NickName;

        UnregisterConnecting(playerManager.photonView.owner);

        if(controller.IsBot()) 
        {
            pr.nickname = "Bot" + controller.botID;
        }

        pr.isLocal = playerManager.photonView.isMine;
        pr.playerManager = playerManager;
        pr.playerController = controller;
        // Only the local human becomes localController; a bot on this client doesn't, even though
        // its photonView is its own.
        if(pr.isLocal == true && !controller.IsBot()) 
        {
            localController = controller;
        }
        playerManager.playerRank = pr;
    }

    /// <summary>
    /// During Waiting and Starting, a leaver is dropped from the ranked list too; during play the
    /// row stays, and its missing manager makes it show as disconnected.
    /// </summary>
    public void UnregisterPlayer(string id) 
    {
        //remove player from online, while we are in waiting state
        // A player who left while still joining was never registered.
        if((gameState == GameState.Waiting || gameState == GameState.Starting) && players.ContainsKey(id)) 
        {
            rankedPlayerList.Remove(players[id]);
        }
        players.Remove(id);
    }

    /// <summary>
    /// Draws the lobby ready list in ID order, and once every Photon player is marked ready it
    /// starts the Starting countdown from this client.
    /// </summary>
    public void PlayerReadyText() 
    {
        rankedPlayerList.Sort(idComparer);

        int count = 0;

        for(int i = 0; i < playersText.Count; i++) 
        {
            if(i >= rankedPlayerList.Count) 
            {
                // Joining players fill the bottom slots; the slot count is taken from
                // playerArrows. Example: 8 arrows and 2 joining puts playersConnecting[0] in row 6
                // and [1] in row 7, with rows between the last registered player and row 5 left
                // blank.
                if(i >= playerArrows.Count - playersConnecting.Count) 
                {
                    int index = i - (playerArrows.Count - playersConnecting.Count);
                    playersText[i].text = "<color=white><indent=15%>" + playersConnecting[index].NickName + "</indent><indent=65%>JOINING</indent></color>";
                    playersText[i].color = Color.white;
                    UpdateEndGameRank(i, string.Empty, 0, false, false);
                }
                else 
                {
                    playersText[i].text = string.Empty;
                    playersText[i].color = Color.white;
                    UpdateEndGameRank(i, string.Empty, 0, false, false);
                }
                continue;
            }

            playersText[i].color = rankedPlayerList[i].playerController.playerColor;

            if(rankedPlayerList[i].ready == true)
            {
                count++;
                playersText[i].text = rankedPlayerList[i].nickname + "<indent=40%><b><color=#5aa700>READY</color></b></indent>";

            }
            else 
            {
                playersText[i].text = rankedPlayerList[i].nickname + "<indent=40%><b><color=#e71d32>NOT READY</color></b></indent>";

            }
        }

        // count > 0 keeps an empty lobby from starting, and the comparison is against Photon's
        // full player list, so joining players who aren't registered yet hold the start back.
        if(count > 0 && count >= PhotonNetwork.playerList.Length) 
        {
            StartGameInSeconds(maxStartTime);
        }
    }

    /// <summary>
    /// Clears every scoreboard row and resets the matching end-game row to dashes.
    /// </summary>
    public void EmptyTextScores() 
    {
        for(int i = 0; i < playersText.Count; i++) 
        {
            playersText[i].text = string.Empty;
            UpdateEndGameRank(i, string.Empty, 0, false, false);
        }
    }

    /// <summary>
    /// Merges the local SpeedGrow score into the saved list under keys "SpeedGrow0", "SpeedGrow1",
    /// ..., sorts it, then rewrites the keys and the rank rows from it.
    /// </summary>
    public void HighScoresSpeedGrow() 
    {
        int pts = Mathf.FloorToInt(localController.totalPoints);
        string name = localController.playerName;
        SpeedGrowHighScore lastScore = new SpeedGrowHighScore {playerName = name, points = pts};
        List<SpeedGrowHighScore> highScores = new List<SpeedGrowHighScore>();
        for(int i = 0; i < endGameRanks.Count; i++) 
        {
            // Reading stops at the first missing or malformed key, so later keys are ignored and
            // then overwritten or deleted below.
            if(PlayerPrefs.HasKey("SpeedGrow" + i) == false) 
            {
                break;
            }
            string currScore = PlayerPrefs.GetString("SpeedGrow" + i);
            // Split at the last comma only, e.g. "Ann,Lee,42" gives ["Ann,Lee", "42"].
            string[] splitArray = Regex.Split(currScore, ",(?=[^,]*$)");
            if(splitArray.Length < 2) 
            {
                break;
            }
            // Each entry is stored as "name,value" and split at the last comma, as a name may hold
            // commas. int.Parse throws on a value that isn't a number.
            int prevPts = int.Parse(splitArray[1]);

            //skip if we have same score
            SpeedGrowHighScore prevScore = new SpeedGrowHighScore {playerName = splitArray[0], points = prevPts};
            // A saved entry equal to the new score is skipped, so finishing with the same name and
            // score again doesn't list it twice.
            if(prevScore.playerName.Equals(lastScore.playerName) && prevScore.points == lastScore.points) 
            {
                continue;
            }
            highScores.Add(prevScore);
        }

        highScores.Add(lastScore);

        highScores.Sort(highScoreComparer);

        // Only endGameRanks.Count entries are kept. Example: 3 saved plus the new score with 5
        // rows writes keys 0–3, and deletes key 4.
        for(int i = 0; i < endGameRanks.Count; i++) 
        {
            GameObject rank = endGameRanks[i];
            TextMeshProUGUI[] ts = rank.transform.GetComponentsInChildren<TextMeshProUGUI>();
            Image img = rank.GetComponentInChildren<Image>();

            if (i < highScores.Count)
            {
                // Rows equal to the new score get the highlighted background.
                bool same = highScores[i].playerName.Equals(name) && highScores[i].points == lastScore.points;
                img.sprite = same == true ? myRankBG : otherRankBG;
                ts[0].text = (i + 1) + numerics[i];
                ts[1].text = highScores[i].playerName;
                ts[1].color = Color.white;
                ts[2].text = "" + highScores[i].points;
                PlayerPrefs.SetString("SpeedGrow" + i, highScores[i].playerName + "," + highScores[i].points);
                PlayerPrefs.Save();
            }
            else
            {
                img.sprite = otherRankBG;
                ts[0].text = (i + 1) + numerics[i];
                ts[1].text = "-";
                ts[2].text = "-";
                PlayerPrefs.DeleteKey("SpeedGrow" + i);
                PlayerPrefs.Save();
            }
        }
    }

    /// <summary>
    /// Same merge-sort-save cycle as HighScoresSpeedGrow, with "TimeTrial" keys and elapsedSeconds
    /// as the value, ranked by fewest seconds.
    /// </summary>
    public void HighScoresTimeTrial() 
    {
        string name = localController.playerName;
        TimeTrialHighScore lastScore = new TimeTrialHighScore{ playerName = name, seconds = elapsedSeconds};
        List<TimeTrialHighScore> highScores = new List<TimeTrialHighScore>();
        for(int i = 0; i < endGameRanks.Count; i++) 
        {
            if(PlayerPrefs.HasKey("TimeTrial" + i) == false) 
            {
                break;
            }
            string currScore = PlayerPrefs.GetString("TimeTrial" + i);
            string[] splitArray = Regex.Split(currScore, ",(?=[^,]*$)");
            if(splitArray.Length < 2) 
            {
                break;
            }
            int prevTime = int.Parse(splitArray[1]);
            
            //skip if we have same score
            TimeTrialHighScore prevScore = new TimeTrialHighScore{ playerName = splitArray[0], seconds = prevTime};
            if(prevScore.playerName.Equals(lastScore.playerName) && prevScore.seconds == lastScore.seconds) 
            {
                continue;
            }
            highScores.Add(prevScore);
        }
        
        highScores.Add(lastScore);

        highScores.Sort(highScoreTimeComparer);

        for(int i = 0; i < endGameRanks.Count; i++) 
        {
            GameObject rank = endGameRanks[i];
            TextMeshProUGUI[] ts = rank.transform.GetComponentsInChildren<TextMeshProUGUI>();
            Image img = rank.GetComponentInChildren<Image>();

            if (i < highScores.Count)
            {
                string curPlayerName = highScores[i].playerName;
                int curPlayerSeconds = highScores[i].seconds;
                bool same = curPlayerName.Equals(name) && curPlayerSeconds == elapsedSeconds;
                img.sprite = same == true ? myRankBG : otherRankBG;
                ts[0].text = (i + 1) + numerics[i];
                ts[1].text = curPlayerName;
                ts[1].color = Color.white;
                ts[2].text = "" + highScores[i].seconds;
                PlayerPrefs.SetString("TimeTrial" + i, highScores[i].playerName + "," + highScores[i].seconds);
                PlayerPrefs.Save();
            }
            else
            {
                img.sprite = otherRankBG;
                ts[0].text = (i + 1) + numerics[i];
                ts[1].text = "-";
                ts[2].text = "-";
                PlayerPrefs.DeleteKey("TimeTrial" + i);
                PlayerPrefs.Save();
            }
        }
    }

    /// <summary>
    /// Solo scoreboard: current score plus the best saved value, taken from slot 0, which is the
    /// top entry after HighScoresSpeedGrow sorts. The head piece and multiplayer rows are hidden.
    /// </summary>
    public void UpdateTextScoresSpeedGrow() 
    {
        string speedGrowText = "Score: " + (localController != null ? Mathf.FloorToInt(localController.totalPoints) : 0);
        if(PlayerPrefs.HasKey("SpeedGrow0") == true) 
        {
            string currScore = PlayerPrefs.GetString("SpeedGrow0");
            string[] splitArray = Regex.Split(currScore, ",(?=[^,]*$)");
            // Best is only shown when the saved entry splits into exactly a name and a value.
            if(splitArray.Length == 2) 
            {
                speedGrowText = speedGrowText + "\n<size=24><color=green>Best: " + splitArray[1] + "</color></size>";
            }
        }
        pointsText.text = speedGrowText;
        if(localController != null) 
        {
            localController.headPiece.SetActive(false);
        }
        for(int i = 0; i < playersText.Count; i++) 
        {
            playersText[i].text = string.Empty;
        }
    }

    /// <summary>
    /// Solo TimeTrial display: percentage of food eaten plus the best time from slot 0.
    /// </summary>
    public void UpdateTextScoresTimeTrial() 
    {
        string timeTrialText = "Eaten: " + foodEatenPercent + "%";
        if(PlayerPrefs.HasKey("TimeTrial0") == true) 
        {
            string currScore = PlayerPrefs.GetString("TimeTrial0");
            string[] splitArray = Regex.Split(currScore, ",(?=[^,]*$)");
            if(splitArray.Length == 2) 
            {
                timeTrialText = timeTrialText + "\n<size=24><color=green>Best: " + splitArray[1] + "</color></size>";
            }
        }
        pointsText.text = timeTrialText;
        if(localController != null) 
        {
            localController.headPiece.SetActive(false);
        }
        for(int i = 0; i < playersText.Count; i++) 
        {
            playersText[i].text = string.Empty;
        }
    }

    /// <summary>
    /// Live multiplayer scoreboard: it copies points from connected controllers, re-sorts by
    /// points, fills each row and its end-game rank, and puts the head piece on the leader only.
    /// </summary>
    public void UpdateTextScoresBotsOrOnline() 
    {
        for(int i = 0; i < rankedPlayerList.Count; i++) 
        {
            // Disconnected players keep their last copied points and their position in the sort.
            if(rankedPlayerList[i].playerManager == null) continue;
            rankedPlayerList[i].totalPoints = rankedPlayerList[i].playerController.totalPoints;
        }
        rankedPlayerList.Sort(pointsComparer);

        bool isLocal = false;
        bool playerExists = false;
        int tp = 0;
        
        for(int i = 0; i < playersText.Count; i++) 
        {
            if(i < rankedPlayerList.Count) 
            {
                tp = Mathf.FloorToInt(rankedPlayerList[i].totalPoints);
                playerExists = rankedPlayerList[i].playerManager != null;
                // Only the local human row counts as local, which drives the highlighted end-game
                // row and the big score text.
                isLocal = playerExists == true ? rankedPlayerList[i].playerController.IsMine() && !rankedPlayerList[i].playerController.IsBot() : false;
                UpdateEndGameRank(i, rankedPlayerList[i].nickname, tp, true, isLocal);
                string yorw = "white";
                if(i == 0) 
                {
                    yorw = "yellow";
                }
                playersText[i].text = "<color=" + yorw + ">" + (i + 1) + "<size=16>" + numerics[i] + "</size></color>" + "<indent=15%>" + rankedPlayerList[i].nickname + "</indent><color=white><indent=65%>" + tp + "</indent></color>";
                playersText[i].color = rankedPlayerList[i].playerController.playerColor;
                if(isLocal == true) 
                {
                    UpdatePoints(rankedPlayerList[i].totalPoints);
                }
                if(i == 0) 
                {
                    if(rankedPlayerList[i] != null) 
                    {
                        if(rankedPlayerList[i].playerController != null) 
                        {
                            PlayerController pc = rankedPlayerList[i].playerController;
                            GameObject headPiece = pc.headPiece;
                            MeshRenderer mrHead = headPiece.GetComponent<MeshRenderer>();
                            FollowPlayer fp = Camera.main.GetComponent<FollowPlayer>();

                            // The leader's head uses the transparent food shader only when that
                            // leader is this client's own player and is eating; otherwise it uses
                            // the visible one. The shader is swapped only when its name differs,
                            // to avoid reassigning it every frame.
                            if(pc.IsMine() && pc.isEating) 
                            {
                                if(mrHead.materials[0].shader.name != fp.foodTransparentShader.name) 
                                {
                                    mrHead.materials[0].shader = fp.foodTransparentShader;
                                }
                            }
                            else 
                            {
                                if(mrHead.materials[0].shader.name != fp.foodVisibleShader.name) 
                                {
                                    mrHead.materials[0].shader = fp.foodVisibleShader;
                                }
                            }
                            headPiece.SetActive(true);
                        }
                    }
                }
                else 
                {
                    rankedPlayerList[i].playerController.headPiece.SetActive(false);
                }
            }
            else 
            {
                // Same bottom-aligned joining rows as in PlayerReadyText.
                if(i >= playerArrows.Count - playersConnecting.Count) 
                {
                    int index = i - (playerArrows.Count - playersConnecting.Count);
                    playersText[i].text = "<color=white><indent=15%>" + playersConnecting[index].NickName + "</indent><indent=65%>JOINING</indent></color>";
                    UpdateEndGameRank(i, string.Empty, 0, false, false);
                }
                else 
                {
                    playersText[i].text = string.Empty;
                    UpdateEndGameRank(i, string.Empty, 0, false, false);
                }
            }
        }
    }

    /// <summary>
    /// rank indexes endGameRanks, numerics and, when playerExists is true, rankedPlayerList; the
    /// name is tinted with that ranked player's color.
    /// </summary>
    public void UpdateEndGameRank(int rank, string name, int points, bool playerExists, bool isMine) 
    {
        GameObject g = endGameRanks[rank];
        TextMeshProUGUI[] ts = g.transform.GetComponentsInChildren<TextMeshProUGUI>();
        Image img = g.GetComponentInChildren<Image>();
        img.sprite = isMine == true ? myRankBG : otherRankBG;
        if (playerExists == true)
        {
            ts[0].text = (rank + 1) + numerics[rank];
            ts[1].text = name;
            ts[1].color = rankedPlayerList[rank].playerController.playerColor;
            ts[2].text = "" + points;
        }
        else
        {
            ts[0].text = (rank + 1) + numerics[rank];
            ts[1].text = "-";
            ts[2].text = "-";
        }
    }

    public void UpdatePoints(float points) 
    {
        pointsText.text = "Score: " + Mathf.FloorToInt(points);
    }

    /// <summary>
    /// Starts the waiting countdown and publishes it with the Waiting state.
    /// </summary>
    public void StartWait() 
    {
        countdownEndTime = currentServerTimestamp + maxWaitTime * 1000;
        UpdateRoomProperties(countdownEndTime, GameState.Waiting);
    }

    /// <summary>
    /// Publishes a Starting state that ends the given number of seconds from now, e.g. 3 gives now
    /// + 3000 ms.
    /// </summary>
    public void StartGameInSeconds(int seconds) 
    {
        playAloneButton.gameObject.SetActive(false);
        countdownEndTime = currentServerTimestamp + seconds * 1000;
        UpdateRoomProperties(countdownEndTime, GameState.Starting);
    }

    /// <summary>
    /// Local play uses the "Local" key and Online uses the Photon user ID, which must match the key
    /// the player was registered under.
    /// </summary>
    public void TogglePlayerReady() 
    {
        string playerID = "Local";
        if(GameMode.IsMode(GameMode.Mode.Online) == true) 
        {
            playerID = PhotonNetwork.player.UserId;
        }

        PlayerManager p = players[playerID].playerManager;

        if(p == null) return;

        bool rt = p.ToggleReady();
        TextMeshProUGUI tm = playAloneButton.GetComponentInChildren<TextMeshProUGUI>();
        tm.text = "Ready";
        // When ToggleReady returns true, the button shows "Not Ready", the action now available;
        // otherwise it shows "Ready".
        if(rt == true) 
        {
            tm.text = "Not Ready";
        }
    }

    /// <summary>
    /// Master-side start of play: it hides the lobby UI, sets the round end time, publishes
    /// Playing, and closes the room to new players.
    /// </summary>
    public void StartGame()
    {
        playAloneButton.gameObject.SetActive(false);
        statusText.gameObject.SetActive(false);
        countdownEndTime = currentServerTimestamp + maxGameTime * 1000;
        
        //playing time trial, don't allow timer to happen
        if(GameMode.IsMode(GameMode.Mode.TimeTrial) == true) 
        {
            // TimeTrial stores the start time instead of an end time, and Playing measures elapsed
            // seconds from it.
            countdownEndTime = currentServerTimestamp;
        }
        
        UpdateRoomProperties(countdownEndTime, GameState.Playing);
        LockRoom();
    }

    public void UpdateTextColors(int playerID, Color c) 
    {
    }

    /// <summary>
    /// Only the master advances the state: it sets the wait countdown on first entry and switches
    /// to Starting when the wait runs out. Every client draws the remaining seconds.
    /// </summary>
    public void WaitingForPlayers() 
    {
        if(PhotonNetwork.isMasterClient) 
        {
            if(countdownEndTime == 0) 
            {
                StartWait();
            }
            else 
            {
                int time = countdownEndTime - currentServerTimestamp;
                if(time <= 0) 
                {
                    StartGameInSeconds(maxStartTime);
                }
            }
        }

        statusText.gameObject.SetActive(true);
        int rawTimeLeft = countdownEndTime - currentServerTimestamp;
        // Rounded up, so 4200 ms left shows 5 and 1 ms still shows 1.
        int simpleTimeLeft = Mathf.CeilToInt(rawTimeLeft / 1000f);
        if(simpleTimeLeft != prevSimpleTimeLeft) 
        {
            eventWaitInterval.Invoke();
        }
        if(rawTimeLeft > 0) 
        {
            statusText.text = "Waiting for Players\n" + simpleTimeLeft;
        }

        prevSimpleTimeLeft = simpleTimeLeft;
    }
    
    /// <summary>
    /// The master calls StartGame once the rounded-up seconds reach 0, i.e. when no milliseconds
    /// are left; all clients draw the countdown and fire the interval event on each new second.
    /// </summary>
    public void StartingGame() 
    {
        if(PhotonNetwork.isMasterClient) 
        {
            int rawTimeLeft = countdownEndTime - currentServerTimestamp;
            int simpleTimeLeft = Mathf.CeilToInt(rawTimeLeft / 1000f);
            if(simpleTimeLeft <= 0) 
            {
                StartGame();
                return;
            }
        }

        statusText.gameObject.SetActive(true);
        int rawTimeLeft2 = countdownEndTime - currentServerTimestamp;
        int simpleTimeLeft2 = Mathf.CeilToInt(rawTimeLeft2 / 1000f);
        if(simpleTimeLeft2 != prevSimpleTimeLeft) 
        {
            eventStartInterval.Invoke();
        }
        if(rawTimeLeft2 > 0) 
        {
            statusText.text = "Starting Game\n" + simpleTimeLeft2;
        }

        prevSimpleTimeLeft = simpleTimeLeft2;
    }

    /// <summary>
    /// Per-frame play logic: TimeTrial counts up and finishes on eating all the food, while the
    /// other modes count down, with the master finishing the round and the last 11 seconds driving
    /// the big countdown.
    /// </summary>
    public void Playing() 
    {
        if(GameMode.IsMode(GameMode.Mode.TimeTrial) == true) 
        {
            elapsedSeconds = currentServerTimestamp - countdownEndTime;
            elapsedSeconds = Mathf.FloorToInt(elapsedSeconds / 1000f);
            // Rounded up, so 199 of 200 eaten (99.5%) already shows 100 and ends the round.
            float pctEaten = (float)foodEaten / totalFoodCount;
            foodEatenPercent = Mathf.CeilToInt(pctEaten * 100f);
            
            gameTimeText.text = "Time: " + elapsedSeconds;

            if(foodEatenPercent >= 100) 
            {
                countdownEndTime = 0;
                UpdateRoomProperties(countdownEndTime, GameState.Finished);
            }
        }
        else 
        {
            if(PhotonNetwork.isMasterClient) 
            {
                int rawTimeLeft = countdownEndTime - currentServerTimestamp;
                if(rawTimeLeft <= 0) 
                {
                    // countdownEndTime goes to 0, so from here the remaining time is negative and
                    // the timer text stops updating.
                    countdownEndTime = 0;
                    UpdateRoomProperties(countdownEndTime, GameState.Finished);
                }
            }
            int rawTimeLeft2 = countdownEndTime - currentServerTimestamp;
            int simpleTimeLeft = Mathf.CeilToInt(rawTimeLeft2 / 1000f);

            if(rawTimeLeft2 > 0) 
            {
                gameTimeText.text = "Time: " + simpleTimeLeft;
            }

            if(simpleTimeLeft != prevSimpleTimeLeft) 
            {
                eventGameInterval.Invoke();
            }

            // In the last 11 seconds, the countdown tween opens if hidden; values below 0 show as
            // 0.
            if(simpleTimeLeft <= 11) 
            {
                if(simpleTimeLeft < 0) 
                {
                    simpleTimeLeft = 0;
                }
                // eventBeginGameEnding fires on each call while the shown value is 11.
                if(simpleTimeLeft == 11) 
                {
                    eventBeginGameEnding.Invoke();
                }
                if(simpleTimeLeft != prevSimpleTimeLeft) 
                {
                    eventGameEndingInterval.Invoke();
                }
                if(countdownText.gameObject.activeInHierarchy == false) 
                {
                    countdownTween.OpenObjectAnimation();
                }
                countdownText.text = simpleTimeLeft.ToString();
                // In the last 5 seconds, the text colour flips between red and white on each call.
                if(simpleTimeLeft <= 5) 
                {
                    if(toggleColor == true) 
                    {
                        countdownText.color = Color.red;
                    }
                    else 
                    {
                        countdownText.color = Color.white;
                    }
                    toggleColor = !toggleColor;
                }
            }
            prevSimpleTimeLeft = simpleTimeLeft;
        }
    }

    /// <summary>
    /// Shows mode-specific results once, then leaves the room without setting isExiting, so the
    /// scene stays open for the results panel.
    /// </summary>
    public void Finished() 
    {
        if(isFinished == true) return;
        isFinished = true;
        gameTimeText.text = "Time: 0";

        switch(GameMode.mode) 
        {
            case GameMode.Mode.Online:
            case GameMode.Mode.Bots:
            {
                gameOverText.text = "GAME OVER";
                break;
            }
            case GameMode.Mode.SpeedGrow:
            {
                gameOverText.text = "HIGH SCORES";
                HighScoresSpeedGrow();
                break;
            }
            case GameMode.Mode.TimeTrial:
            {
                gameOverText.text = "HIGH SCORES";
                gameTimeText.text = "Time: " + elapsedSeconds;
                HighScoresTimeTrial();
                break;
            }
        }

        countdownText.gameObject.SetActive(false);
        LeaveRoom();
        finishedUITween.OpenObjectAnimation();
        // Pushes the throttle time a million seconds ahead, so Update stops after its Escape check
        // from now on.
        lastUpdatePlayerTime = PhotonNetwork.time + 1000000;
    }

    /// <summary>
    /// Publishes the state and end time: online through the room's custom properties, which reach
    /// every client via OnPhotonCustomRoomPropertiesChanged; offline by applying them at once with
    /// the same steps as the Hashtable overload.
    /// </summary>
    public void UpdateRoomProperties(int endtime, GameState state) 
    {
        Hashtable roomProps = new Hashtable();
        roomProps.Add("countdownEndTime", endtime);
        roomProps.Add("gameState", state.ToString());
        
        if(PhotonNetwork.offlineMode == false) 
        {
            PhotonNetwork.room.SetCustomProperties(roomProps);
        }
        else 
        {
            if(roomProps.ContainsKey("gameState")) 
            {
                GameState prevGameState = gameState;
                gameState = (GameState)System.Enum.Parse(typeof(GameState), (string)roomProps["gameState"]);

                if(gameState != prevGameState) 
                {
                    EventNewGameState(prevGameState);
                }
                
                if(gameState != GameState.Waiting) 
                {
                    playAloneButton.gameObject.SetActive(false);
                }
            }
            if(roomProps.ContainsKey("countdownEndTime")) 
            {
                countdownEndTime = (int)roomProps["countdownEndTime"];
            }
        }
    }
        
    /// <summary>
    /// Closed and hidden rooms stop new players from finding or joining a round already under way;
    /// nothing to do offline.
    /// </summary>
    public void LockRoom() 
    {
        if(PhotonNetwork.offlineMode == false) 
        {
            PhotonNetwork.room.IsOpen = false;
            PhotonNetwork.room.IsVisible = false;
        }
    }
    
    /// <summary>
    /// Fires the begin event for the state just entered; entering Playing also swaps the status
    /// text for the game timer.
    /// </summary>
    public void EventNewGameState(GameState prevGameState) 
    {
        switch(gameState) 
        {
            case GameState.Waiting:
            {
                eventBeginWaiting.Invoke();
                break;
            }
            case GameState.Starting:
            {
                eventBeginStarting.Invoke();
                break;
            }
            case GameState.Playing:
            {
                statusText.gameObject.SetActive(false);
                gameTimeText.gameObject.SetActive(true);
                eventBeginGame.Invoke();
                break;
            }
            case GameState.Finished:
            {
                eventBeginFinished.Invoke();
                break;
            }
        }
    }

    /// <summary>
    /// Applies room properties to local state: a changed state fires its begin event, leaving
    /// Waiting hides the play-alone button, and the end time is copied as an int. Enum.Parse throws
    /// on a state name that isn't in GameState.
    /// </summary>
    public void UpdateRoomProperties(Hashtable props) 
    {
        if(props.ContainsKey("gameState")) 
        {
            GameState prevGameState = gameState;
            gameState = (GameState)System.Enum.Parse(typeof(GameState), (string)props["gameState"]);

            if(gameState != prevGameState) 
            {
                EventNewGameState(prevGameState);
            }
            
            if(gameState != GameState.Waiting) 
            {
                playAloneButton.gameObject.SetActive(false);
            }
        }
        if(props.ContainsKey("countdownEndTime")) 
        {
            countdownEndTime = (int)props["countdownEndTime"];
        }
    }

    public override void OnPhotonPlayerPropertiesChanged(object[] playerAndUpdatedProps) 
    {
        base.OnPhotonPlayerPropertiesChanged(playerAndUpdatedProps);
    }

    /// <summary>
    /// Every client syncs state and countdown from room-property changes here.
    /// </summary>
    public override void OnPhotonCustomRoomPropertiesChanged(Hashtable props) 
    {
        base.OnPhotonCustomRoomPropertiesChanged(props);
        
        UpdateRoomProperties(props);
    }

    public void RegisterConnecting(PhotonPlayer other) 
    {
        playersConnecting.Add(other);
    }

    /// <summary>
    /// The new player is listed as joining until RegisterPlayer removes them by nickname.
    /// </summary>
    public override void OnPhotonPlayerConnected(PhotonPlayer other) 
    {
        Debug.Log("OnPhotonPlayerConnected() " + other.NickName); // not seen if you're the player connecting
        
        if (PhotonNetwork.isMasterClient)
        {
            Debug.Log("OnPhotonPlayerConnected isMasterClient " + PhotonNetwork.isMasterClient);

            LoadArena();
        }
        RegisterConnecting(other);
    }

    /// <summary>
    /// Drops the leaver from the joining list and from players, which also removes their ranked row
    /// during Waiting or Starting.
    /// </summary>
    public override void OnPhotonPlayerDisconnected(PhotonPlayer other)
    {
        Debug.Log("OnPhotonPlayerDisconnected() " + other.NickName); // seen when other disconnects

        if (PhotonNetwork.isMasterClient)
        {
            Debug.Log("OnPhotonPlayerConnected isMasterClient " + PhotonNetwork.isMasterClient);

            LoadArena();
        }

        UnregisterConnecting(other);

        UnregisterPlayer(other.UserId);
    }
    /// <summary>
    /// Reading the room's current properties lets a player who joins or rejoins mid-round pick up
    /// the state and countdown at once.
    /// </summary>
    public override void OnJoinedRoom() 
    {
        base.OnJoinedRoom();
        
        UpdateRoomProperties(PhotonNetwork.room.CustomProperties);

        isInRoom = true;
	}

    /// <summary>
    /// Only an exit started through isExiting loads the master scene; the leave at the end of
    /// Finished stays on the results screen.
    /// </summary>
    public override void OnLeftRoom()
    {
        isInRoom = false;
        if(isExiting == true) 
        {
            SceneManager.LoadScene("MasterScene");
        }
    }

    public override void OnDisconnectedFromPhoton()
    {
        base.OnDisconnectedFromPhoton();
        isInRoom = false;
        if(isExiting == true)
        {
            SceneManager.LoadScene("MasterScene");
        }
    }

    /// <summary>
    /// When not in a room, no OnLeftRoom callback will come, so its steps are run here directly.
    /// </summary>
    public void LeaveRoom() 
    {
        if(PhotonNetwork.inRoom == true) 
        {
            PhotonNetwork.LeaveRoom();
        }
        else 
        {
            isInRoom = false;
            if(isExiting == true) 
            {
                SceneManager.LoadScene("MasterScene");
            }
        }
    }

    /// <summary>
    /// isExiting must be set before leaving, so the leave callback loads the master scene.
    /// </summary>
    public void LeaveRoomAndScene() 
    {
        isExiting = true;
        LeaveRoom();
    }

    /// <summary>
    /// Destroys the GameMode object at once and loads the master scene without waiting to leave the
    /// room.
    /// </summary>
    public void GoToMasterScene() 
    {
        DestroyImmediate(GameMode.Instance);
        isExiting = true;
        SceneManager.LoadScene("MasterScene");
    }

    public void QuitApplication() 
    {
        Application.Quit();
    }

	#endregion

	#region Private Methods

	/// <summary>
	/// Only logs: an error when not master, and the room's player count.
	/// </summary>
	void LoadArena()
    {
		if (!PhotonNetwork.isMasterClient)
		{
			Debug.LogError("PhotonNetwork : Trying to Load a level but we are not the master Client");
		}
		Debug.Log("PhotonNetwork : Loading Level : "+PhotonNetwork.room.PlayerCount);
    }

    #endregion
}
