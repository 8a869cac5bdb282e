#pragma warning disable 649
using UnityEngine;
using System.Collections;
using UnityEngine.UI;
using Photon;
using TMPro;
using UnityEngine.Advertisements;

/// <summary>
/// Launcher: sets the game mode, connects to Photon online or offline, joins or creates a room, and
/// loads the map. It may show an ad when it starts.
/// </summary>
public class LaunchManager : PunBehaviour
{
    private string iosGameID = "YOUR_IOS_GAME_ID";
    private string androidGameID = "YOUR_ANDROID_GAME_ID";
    [Tooltip("The Ui Panel to let the user enter name, connect and play")]
    public GameObject controlPanel;
    [Tooltip("The Ui Text to inform the user about the connection progress")]
    public TextMeshProUGUI feedbackText;
    public MapSeedInputField mapSeedInput;
    bool isConnecting;
    GameMode gameMode;
    public Button disconnectButton;
    [Tooltip("The maximum number of players per room")]
    public byte maxPlayersPerRoom = 8;
    string _gameVersion = "3";
    public string currentMap = "CityC";

    public void ShowAd(string zone = "")
    {
        // An empty zone becomes null so the default ad placement is used.
        if (string.Equals(zone, string.Empty))
        {
            zone = null;
        }

        ShowOptions options = new ShowOptions();
        options.resultCallback = AdCallbackhandler;
        // If no ad is ready, nothing is shown and the result callback does not run.
        if (Advertisement.IsReady(zone))
        {
            Advertisement.Show(zone,options);
        }

        return;
    }

    void Start()
    {
        // Destroy any stale objects....or we can stick around from 1 game to another
        GameObject myStalePlayerObject = GameObject.Find("PhotonPlayer(Clone)");
        // Find returns one object at a time, so it loops until none remain. DestroyImmediate is
        // needed because Destroy is deferred to the end of the frame, and Find would keep
        // returning the same object forever.
        while (myStalePlayerObject != null)
        {
            DestroyImmediate(myStalePlayerObject);
            myStalePlayerObject = GameObject.Find("PhotonPlayer(Clone)");
        }

        // Online is the default every time the launcher starts. The offline buttons override it.
        GameMode.mode = GameMode.Mode.Online;

        int gameCount = 0;
        int lastCount = 0;
        if (PlayerPrefs.HasKey("gamesPlayed"))
        {
            gameCount = PlayerPrefs.GetInt("gamesPlayed");
        }

        if (PlayerPrefs.HasKey("gameLoaded"))
        {
            lastCount = PlayerPrefs.GetInt("gameLoaded");
        }
        
        // An ad shows only after more than two games, and at most once per gamesPlayed value. For
        // example, gamesPlayed 3 and gameLoaded 0 shows an ad and stores 3, so no ad shows again
        // until the count reaches 4.
        if (gameCount > 2 && lastCount != gameCount)
        {
            // A missing key or a stored 0 both mean remove-ads has not been bought.
            bool removeAds = PlayerPrefs.HasKey(PurchaseManager.kProductIDRemoveAds);
            int removeAdsInt = PlayerPrefs.GetInt(PurchaseManager.kProductIDRemoveAds);
            if (!removeAds || (removeAds && removeAdsInt == 0))
            {
                ShowAd("video");
                PlayerPrefs.SetInt("gameLoaded", gameCount);
                PlayerPrefs.Save();
            }
        }

        // An error left in PlayerPrefs is shown once, then deleted so it does not show again on
        // the next start.
        if (PlayerPrefs.HasKey("error"))
        {
            string serror = PlayerPrefs.GetString("error");
            LogFeedback(serror);
            PlayerPrefs.DeleteKey("error");
            PlayerPrefs.Save();
        }
    }

    void AdCallbackhandler(ShowResult result)
    {
        switch (result)
        {
            case ShowResult.Finished:
                UnityEngine.Debug.Log("Ad Finished. Rewarding player...");
                break;
            case ShowResult.Skipped:
                UnityEngine.Debug.Log("Ad skipped. Son, I am dissapointed in you");
                break;
            case ShowResult.Failed:
                UnityEngine.Debug.Log("I swear this has never happened to me before");
                break;
        }
    }

    IEnumerator WaitForAd()
    {
        float currentTimeScale = Time.timeScale;
        Time.timeScale = 0f;

        yield return null;

        int maxTries = 1000000;
        while (Advertisement.isShowing && maxTries-- > 0)
            yield return null;

        Time.timeScale = currentTimeScale;
    }

    private void Awake()
    {
        Advertisement.Initialize(androidGameID, true);
        // With autoJoinLobby off, OnConnectedToMaster is where joining starts.
        // automaticallySyncScene makes other clients load whatever level the master client loads.
        PhotonNetwork.autoJoinLobby = false;
        PhotonNetwork.automaticallySyncScene = true;
    }

    public void ConnectBots()
    {
        GameMode.mode = GameMode.Mode.Bots;
        ConnectOffline();
    }

    public void ConnectTimeTrial()
    {
        GameMode.mode = GameMode.Mode.TimeTrial;
        ConnectOffline();
    }

    public void ConnectSpeedEat()
    {
        GameMode.mode = GameMode.Mode.SpeedGrow;
        ConnectOffline();
    }

    public void ConnectOnline()
    {
        GameMode.mode = GameMode.Mode.Online;
        disconnectButton.gameObject.SetActive(true);
        StartCoroutine(ConnectOnlineSync());  
    }

    public void ConnectOffline()
    {
        StartCoroutine(ConnectOfflineSync());
    }

    /// <summary>
    /// The actual join happens later in OnConnectedToMaster, because Connect sets isConnecting.
    /// </summary>
    IEnumerator ConnectOnlineSync()
    {
        PhotonNetwork.offlineMode = false;
        if (!PhotonNetwork.connected)
        {
            LogFeedback("Connecting...");
            PhotonNetwork.ConnectUsingSettings(_gameVersion);
            yield return null;
        }
        PhotonNetwork.offlineMode = false;
        Connect();
    }

    /// <summary>
    /// This waits until the online connection has fully closed, so the room is then created in
    /// offline mode.
    /// </summary>
    IEnumerator ConnectOfflineSync()
    {
        PhotonNetwork.offlineMode = true;
        // disconnect the user from the PUN services
        PhotonNetwork.Disconnect();
        while (PhotonNetwork.connected)
        {
            yield return null;
        }
        PhotonNetwork.offlineMode = true;
        Connect();
    }

    public void Connect()
    {   
        // Restores normal time in case Time.timeScale was left changed before connecting.
        Time.timeScale = 1.0f;
        feedbackText.text = string.Empty;
        // Tells OnConnectedToMaster that a join was requested and not just a reconnect.
        isConnecting = true;
        controlPanel.SetActive(false);
        
        // we check if we are connected or not, we join if we are , else we initiate the connection to the server.
        if (PhotonNetwork.connected)
        {
            LogFeedback("Joining Room...");
            if (PhotonNetwork.offlineMode) // Create an Offline Room. 
            {
                RoomOptions options = new RoomOptions();
                options.MaxPlayers = maxPlayersPerRoom;
                // In offline rooms, a leaving player is removed at once and an empty room closes
                // at once.
                options.PlayerTtl = 0;
                options.EmptyRoomTtl = 0;
                PhotonNetwork.CreateRoom(null, options, null);
            }
            else if (!PhotonNetwork.JoinRandomRoom())
            {
                LogFeedback("Connecting...");
                // #Critical, we must first and foremost connect to Photon Online Server.
                PhotonNetwork.ConnectUsingSettings(_gameVersion);
            }
        }
        else 
        {
            if (PhotonNetwork.offlineMode) // Create an Offline Room. 
            {
                RoomOptions options = new RoomOptions();
                options.MaxPlayers = maxPlayersPerRoom;
                options.PlayerTtl = 0;
                options.EmptyRoomTtl = 0;
                PhotonNetwork.CreateRoom(null, options, null);
            } else
            {
                LogFeedback("Connecting...");

                // #Critical, we must first and foremost connect to Photon Online Server.
                PhotonNetwork.ConnectUsingSettings(_gameVersion);
            }
        }
    }

    void LogFeedback(string message)
    {
        // track errors
        if (feedbackText == null) {
            return;
        }

        // Add new history on a new line
        feedbackText.text += System.Environment.NewLine+message;
    }
    
    /// <summary>
    /// Called after the connection to the master is established and authenticated but only when PhotonNetwork.autoJoinLobby is false.
    /// </summary>
    /// <remarks>
    /// When PhotonNetwork.autoJoinLobby is false, OnConnectedToMaster will be called and the availability of rooms won't be known.
    /// You can join rooms and create them even without being in a lobby. The default lobby will be used in those cases.
    /// You might use a different lobby to keep different lists of rooms, and when you create a room you can provide one.
    /// If you don't provide one it's is created inside the currently active lobby. That one might get switched
    /// dynamically (which will leave a lobby). If you want to be in a room AND know about available rooms,
    /// you can either periodically fetch those from the server or set PhotonNetwork.autoJoinLobby = true.
    /// </remarks>
    public override void OnConnectedToMaster()
    {
        Debug.Log("Region:" + PhotonNetwork.networkingPeer.CloudRegion);
        // we don't want to do anything if we are not attempting to join a room.
        // this case where isConnecting is false is typically when you lost or quit the game, when this level is loaded, OnConnectedToMaster will be called, in that case
        // we don't want to do anything.
        if (isConnecting)
        {
            LogFeedback("Joining Room...");
            Debug.Log("DemoAnimator/Launcher: OnConnectedToMaster() was called by PUN. Now this client is connected and could join a room.\n Calling: PhotonNetwork.JoinRandomRoom(); Operation will fail if no room found");
            if (PhotonNetwork.offlineMode) // Create an Offline Room. 
            {
                RoomOptions options = new RoomOptions();
                options.MaxPlayers = maxPlayersPerRoom;
                options.PlayerTtl = 0;
                options.EmptyRoomTtl = 0;
                PhotonNetwork.CreateRoom(null, options, null);
            }
            else
            {
                // #Critical: The first we try to do is to join a potential existing room. If there is, good, else, we'll be called back with OnPhotonRandomJoinFailed()
                PhotonNetwork.JoinRandomRoom();
            }
        }
    }

    /// <summary>
    /// Called when a JoinRandom() call failed. The parameter provides ErrorCode and message (as array).
    /// </summary>
    /// <remarks>
    /// Most likely all rooms are full or no rooms are available. <br/>
    /// When using multiple lobbies (via JoinLobby or TypedLobby), another lobby might have more/suitable rooms.<br/>
    /// When using PhotonNetwork.autoJoinLobby = false, OnFailedToConnectToPhoton is not called.
    /// Only the lobby uses the JoinRandom operation. While anyone can join any room by name.<br/>
    /// </remarks>
    public override void OnPhotonRandomJoinFailed(object[] codeAndMsg)
    {
        LogFeedback("No Room found... Creating Room");
        Debug.Log("DemoAnimator/Launcher:OnPhotonRandomJoinFailed() was called by PUN. No random room available, so we create one.\nCalling: PhotonNetwork.CreateRoom(null, new RoomOptions() {maxPlayers = 4}, null);");
        // Assumes codeAndMsg holds at least a code and a message.
        Debug.Log(codeAndMsg[0] + ": " + codeAndMsg[1]);

        // #Critical: we failed to join a random room, maybe none exists or they are all full. No worries, we create a new room.
        RoomOptions options = new RoomOptions();
        options.MaxPlayers = maxPlayersPerRoom;
        // An online room keeps a dropped player's slot for 10000 ms so they can rejoin within 10
        // seconds.
        options.PlayerTtl = 10000;
        options.EmptyRoomTtl = 0;
        options.PublishUserId = true;

        ExitGames.Client.Photon.Hashtable roomCustomProps = new ExitGames.Client.Photon.Hashtable();
        // The map seed is stored as a room property so joining clients can read the same seed as
        // the creator. mapSeedInput must be assigned.
        roomCustomProps.Add(MapSeedInputField.mapSeedPrefKey, mapSeedInput.mapSeed);
        options.CustomRoomProperties = roomCustomProps;

        PhotonNetwork.CreateRoom(null, options, null);
    }

    /// <summary>
    /// Called when a room joined failed. The parameter provides ErrorCode and message (as array).
    /// </summary>
    /// <remarks>
    /// Most likely the game does not exist or is full (when using CreateMode.Join).<br/>
    /// This can only happen in a race condition when another player leaves the room while this client
    /// tries to join. Do not count on this situation and read the ErrorCode and message.
    ///
    /// When using autoJoinLobby = false, OnFailedToConnectToPhoton is not called.
    /// Only the lobby uses the JoinRandom operation. While anyone can join any room by name.<br/>
    /// </remarks>
    public override void OnPhotonJoinRoomFailed(object[] codeAndMsg)
    {
        LogFeedback("No Room found... Creating Room");
        Debug.Log("DemoAnimator/Launcher:OnPhotonJoinRoomFailed() was called by PUN. Join Room Failed");
        Debug.Log(codeAndMsg[0] + ": " + codeAndMsg[1]);
        base.OnPhotonJoinRoomFailed(codeAndMsg);
    }

    public override void OnPhotonMaxCccuReached()
    {
        base.OnPhotonMaxCccuReached();
        LogFeedback("Lobby is full. Please try again!");
    }

    public override void OnFailedToConnectToPhoton(DisconnectCause cause)
    {
        base.OnFailedToConnectToPhoton(cause);
        LogFeedback("Failed to connect to lobby.");
        LogFeedback("Reason: " + cause.ToString());
    }

    public override void OnConnectionFail(DisconnectCause cause)
    {

        base.OnConnectionFail(cause);
        LogFeedback("Failed to connect to lobby.");
        LogFeedback("Reason: " + cause.ToString());
    }

    public override void OnPhotonCreateRoomFailed(object[] codeAndMsg)
    {
        base.OnPhotonCreateRoomFailed(codeAndMsg);
        LogFeedback("Failed to create room.  Uh oh.");
    }

    public override void OnDisconnectedFromPhoton()
    {
        LogFeedback("<color=red>Disconnected</color>");
        Debug.LogError("DemoAnimator/Launcher:Disconnected");

        disconnectButton.gameObject.SetActive(false);
        // Clearing isConnecting makes a later OnConnectedToMaster do nothing until the player
        // chooses a mode again.
        isConnecting = false;
        controlPanel.SetActive(true);
    }

    /// <summary>
    /// when pressing cancel button
    /// </summary>
    public void CancelConnect()
    {
        if (PhotonNetwork.inRoom)
        {
            // Inside a room the player leaves it. Otherwise the lobby is left and the connection
            // dropped, which ends in OnDisconnectedFromPhoton.
            PhotonNetwork.LeaveRoom(true);
        }
        else
        {
            PhotonNetwork.LeaveLobby();
            PhotonNetwork.Disconnect();
        }
    }

    public override void OnJoinedRoom()
    {
        LogFeedback("Found room with <color=green>"+PhotonNetwork.room.PlayerCount+"</color> player(s)");
        Debug.Log("DemoAnimator/Launcher: OnJoinedRoom() called by PUN. Now this client is in a room.\nFrom here on, your game would be running. For reference, all callbacks are listed in enum: PhotonNetworkingMessage");
        disconnectButton.gameObject.SetActive(true);
        // The first player in the room becomes master and loads the map. Later players follow the
        // master's scene through automaticallySyncScene.
        if (PhotonNetwork.room.PlayerCount == 1)
        {
            Debug.Log("We load the '"+currentMap+"' ");
            PhotonNetwork.SetMasterClient(PhotonNetwork.player);
            LoadMapAsync();
            // #Critical: We only load if we are the first player, else we rely on PhotonNetwork.automaticallySyncScene to sync our instance scene.
        } else if (PhotonNetwork.masterClient == null) {
            Debug.Log("No master client, setting to me and load the '" + currentMap + "' ");
            PhotonNetwork.SetMasterClient(PhotonNetwork.player);
            LoadMapAsync();
        } else
        {
            // before we join existing room we see if the master is not inactive
            // reset all the stuff stuff of the master
            // becomes the new master
            PhotonPlayer newMasterClient = null;
            // Finds the current master in the player list by NickName. The first match wins, and
            // newMasterClient stays null if nothing matches.
            for (int i = 0; i < PhotonNetwork.playerList.Length; i++)
            {
                newMasterClient = PhotonNetwork.playerList[i];
                if (newMasterClient.NickName.Equals(PhotonNetwork.masterClient.NickName))
                {
                    break;
                }
                newMasterClient = null;
            }
            // this client is the master new needs to reinit the level
            if (newMasterClient.IsInactive)
            {
                PhotonNetwork.SetMasterClient(PhotonNetwork.player);
                LoadMapAsync();

            }
        }
        base.OnJoinedRoom();
    }

    public void LoadMapAsync()
    {
        StartCoroutine(LoadMapAsyncThread());
    }

    public IEnumerator LoadMapAsyncThread()
    {
        // Loading through PhotonNetwork lets automaticallySyncScene move the other clients to the
        // same level.
        AsyncOperation operation = PhotonNetwork.LoadLevelAsync(currentMap);

        // the loop stops when the scene is loaded.
        // isDone returns false until the load is complete, then it becomes true.
        // (If allowSceneActivation is false, isDone will never
        // become true even when the scene has finished loading because activation
        // is blocked and progress stops at 0.9.
        while (!operation.isDone)
        {
            // Yielding a bool just waits one frame, so progress is logged once per frame until the
            // load is done.
            yield return operation.isDone;
            Debug.Log("loading progress: " + operation.progress);
        }
        Debug.Log("load done");
    }
}
