/*
 * Checks the launcher scene: the map seed field, the offline and online buttons, cancelling a
 * connection, the feedback text on failures, an error left by the last game, when a video ad
 * shows, and that the chosen mode reaches the city. Tests start from Play.Launcher, and Relaunch
 * reloads the launcher in the same engine and PlayerPrefs so what one launch saves is seen by the
 * next.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Xunit;

public class LauncherTests
{
    static void Relaunch()
    {
        // Unlike Play.Launcher, this resets neither PlayerPrefs nor the cloud; two frames let the
        // scene start.
        SceneManager.LoadScene(Game.MasterScene);
        Play.Frames(2);
    }

    [Fact]
    public void SeedFieldShowsTheSavedSeedAndSavesItTrimmedOrRabbit()
    {
        Play.Launcher();
        // With no seed saved, the field shows rabbit.
        Assert.Equal("rabbit", GameObject.Find("Map Seed").GetComponent<InputField>().text);
        // Spaces around the seed are trimmed before saving, and a blank seed saves rabbit.
        Program.Command("seed   tiger  ");
        Assert.Equal("tiger", PlayerPrefs.GetString(MapSeedInputField.mapSeedPrefKey));

        Relaunch();
        Assert.Equal("tiger", GameObject.Find("Map Seed").GetComponent<InputField>().text);
        Program.Command("seed    ");
        Assert.Equal("rabbit", PlayerPrefs.GetString(MapSeedInputField.mapSeedPrefKey));
    }

    [Fact]
    public void OfflineButtonsLeaveTheConnectionCreateAnOfflineRoomAndLoadTheCity()
    {
        foreach (var choice in new[] { ("bots", GameMode.Mode.Bots), ("timetrial", GameMode.Mode.TimeTrial), ("speedgrow", GameMode.Mode.SpeedGrow) })
        {
            Play.Launcher();
            // Connecting first shows that each offline button leaves that connection and still
            // ends in an offline room.
            PhotonNetwork.ConnectUsingSettings("3");
            Assert.True(Play.Until(() => PhotonNetwork.connected));
            Program.Command(choice.Item1);
            Assert.True(Play.Until(() => Engine.activeScene == Game.CityScene, 10));
            Assert.Equal(choice.Item2, GameMode.mode);
            Assert.True(PhotonNetwork.offlineMode && PhotonNetwork.inRoom);
        }
    }

    [Fact]
    public void OnlineCreatesARoomWithTheSeedAndTheMasterLoadsTheCity()
    {
        Play.Launcher();
        Program.Command("seed tiger");
        Program.Command("online");
        Assert.Contains("Connecting...", Play.Text("Feedback"));
        Assert.True(Play.Until(() => PhotonNetwork.inRoom));
        // Finding no room to join, the launcher creates one and, as its master client, loads the
        // city with the seed in the room's properties under the PlayerPrefs key.
        Assert.Contains("No Room found... Creating Room", Play.Text("Feedback"));
        Assert.True(Play.Until(() => Engine.activeScene == Game.CityScene, 10));
        Assert.False(PhotonNetwork.offlineMode);
        Assert.True(PhotonNetwork.isMasterClient);
        Assert.Equal("tiger", PhotonNetwork.room.CustomProperties[MapSeedInputField.mapSeedPrefKey]);
        Assert.Equal(GameMode.Mode.Online, GameMode.mode);
    }

    [Fact]
    public void CancelBeforeTheMapLoadsBringsThePanelBack()
    {
        Play.Launcher();
        Program.Command("online");
        Play.Frames(2);
        // While connecting, the control panel is hidden, which GameObject.Find sees as null.
        Assert.Null(GameObject.Find("Control Panel"));
        Program.Command("cancel");
        // Cancel disconnects at once, brings the panel back and hides the cancel button; a second
        // later the game is still disconnected in the launcher.
        Assert.Contains("Disconnected", Play.Text("Feedback"));
        Assert.NotNull(GameObject.Find("Control Panel"));
        Assert.Null(GameObject.Find("Cancel Button"));
        Play.Seconds(1);
        Assert.False(PhotonNetwork.connected);
        Assert.Equal(Game.MasterScene, Engine.activeScene);
    }

    [Fact]
    public void ConnectionFailuresAreShownInTheFeedback()
    {
        Play.Launcher();
        PhotonCloud.reachable = false;
        Program.Command("online");
        Play.Seconds(1);
        Assert.Contains("Failed to connect to lobby.", Play.Text("Feedback"));
        // Each failure names its cause in the feedback, and the control panel returns for another
        // try.
        Assert.Contains("Reason: ExceptionOnConnect", Play.Text("Feedback"));
        Assert.NotNull(GameObject.Find("Control Panel"));

        PhotonCloud.reachable = true;
        PhotonCloud.ccuFull = true;
        Program.Command("online");
        Play.Seconds(1);
        Assert.Contains("Lobby is full. Please try again!", Play.Text("Feedback"));

        PhotonCloud.ccuFull = false;
        Program.Command("online");
        Assert.True(Play.Until(() => PhotonNetwork.inRoom));
        // A drop after joining a room reports the server timeout as the reason.
        PhotonCloud.DropConnection();
        Assert.Contains("Reason: DisconnectByServerTimeout", Play.Text("Feedback"));

        // Raises the room failure callbacks directly; a failed join falls back to creating a room,
        // so the feedback ends with that line.
        PhotonNetwork.SendMonoMessage(PhotonNetworkingMessage.OnPhotonCreateRoomFailed, (object)new object[] { (short)32766, "exists" });
        Assert.Contains("Failed to create room.", Play.Text("Feedback"));
        PhotonNetwork.SendMonoMessage(PhotonNetworkingMessage.OnPhotonJoinRoomFailed, (object)new object[] { (short)32758, "gone" });
        Assert.EndsWith("No Room found... Creating Room", Play.Text("Feedback"));
    }

    [Fact]
    public void AnErrorLeftByTheLastGameIsShownOnce()
    {
        Play.Launcher(() => PlayerPrefs.SetString("error", "Lost Connection"));
        Assert.Contains("Lost Connection", Play.Text("Feedback"));
        // The error is removed once shown, so the next launch doesn't repeat it.
        Assert.False(PlayerPrefs.HasKey("error"));
        Relaunch();
        Assert.DoesNotContain("Lost Connection", Play.Text("Feedback"));
    }

    [Fact]
    public void AVideoAdShowsAfterMoreThanTwoGamesOncePerCountUnlessRemoveAdsWasBought()
    {
        // Two games played bring no ad; three do.
        string shown = Play.Screen(() => Play.Launcher(() => PlayerPrefs.SetInt("gamesPlayed", 2)));
        Assert.DoesNotContain("video ad", shown);

        PlayerPrefs.SetInt("gamesPlayed", 3);
        Assert.Contains("video ad", Play.Screen(Relaunch));
        // gameLoaded keeps the count an ad was shown at, so relaunching with the same count shows
        // none.
        Assert.Equal(3, PlayerPrefs.GetInt("gameLoaded"));
        Assert.DoesNotContain("video ad", Play.Screen(Relaunch));

        PlayerPrefs.SetInt("gamesPlayed", 4);
        PlayerPrefs.SetInt(PurchaseManager.kProductIDRemoveAds, 1);
        // A fourth game brings an ad again unless the remove-ads product is marked bought.
        Assert.DoesNotContain("video ad", Play.Screen(Relaunch));
        PlayerPrefs.SetInt(PurchaseManager.kProductIDRemoveAds, 0);
        Assert.Contains("video ad", Play.Screen(Relaunch));
    }

    [Fact]
    public void TheChosenModeSurvivesTheSceneChangeWithOneGameModeObject()
    {
        Play.Launcher();
        for (int game = 0; game < 2; game++)
        {
            Program.Command("bots");
            Assert.True(Play.Until(() => Engine.activeScene == Game.CityScene, 10));
            Play.Frames(1);
            Assert.Equal(GameMode.Mode.Bots, GameMode.mode);
            // Over two round trips exactly one GameMode-tagged object exists, both in the city and
            // back in the launcher.
            Assert.Single(GameObject.FindGameObjectsWithTag("GameMode"));
            GameManager.Instance.GoToMasterScene();
            Play.Frames(2);
            Assert.Single(GameObject.FindGameObjectsWithTag("GameMode"));
        }
    }
}
