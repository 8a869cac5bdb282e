using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// The networked side of a hole: who owns it, its bots in Bots mode, its RPCs and what it sends to
/// the other clients.
/// </summary>
public class PlayerManager : Photon.PunBehaviour, IPunObservable
{
    /// <summary>
    /// The local player's manager; null until it spawns and after it is destroyed.
    /// </summary>
    public static PlayerManager LocalPlayerInstance = null;

    public PlayerController playerController;
    [Tooltip("The bot copy of the player: the same hole without PhotonView and PlayerManager")]
    public GameObject botPrefab;
    public float botSpawnRange = 300f;
    public List<PlayerController> bots = new List<PlayerController>();
    public GameManager.PlayerRank playerRank;

    void Awake()
    {
        playerController = GetComponent<PlayerController>();
        playerController.playerManager = this;
        playerController.playerName = photonView.owner.NickName;
        // The keys GameManager.TogglePlayerReady looks up.
        playerController.userID = GameMode.IsMode(GameMode.Mode.Online) ? photonView.owner.UserId : "Local";

        if (photonView.isMine)
        {
            LocalPlayerInstance = this;
            // Set before the controller's Start, which keeps the camera only when it follows that controller.
            FollowPlayer followPlayer = Camera.main.GetComponent<FollowPlayer>();
            if (followPlayer != null)
            {
                followPlayer.playerController = playerController;
            }
            if (GameMode.IsMode(GameMode.Mode.Bots))
            {
                SpawnBots();
            }
        }

        // Bots first: RegisterPlayer sets playerRank on every call, and it must end as the player's own.
        GameManager.Instance.RegisterPlayer(this, playerController);
    }

    void SpawnBots()
    {
        int botCount = PhotonNetwork.room.MaxPlayers - 1;
        for (int i = 0; i < botCount; i++)
        {
            Vector3 position = new Vector3(Random.Range(-botSpawnRange, botSpawnRange), 0, Random.Range(-botSpawnRange, botSpawnRange));
            PlayerController bot = Instantiate(botPrefab, position, Quaternion.identity).GetComponent<PlayerController>();
            bot.isBot = true;
            bot.botID = i + 1;
            bot.playerManager = this;
            bot.userID = playerController.userID;
            bot.playerColor = Color.HSVToRGB((float)i / botCount, 0.8f, 1f);
            bots.Add(bot);
            GameManager.Instance.RegisterPlayer(this, bot);
        }
    }

    void OnDestroy()
    {
        if (LocalPlayerInstance == this)
        {
            LocalPlayerInstance = null;
        }
    }

    void Update()
    {
        UpdateHole(playerController);
        for (int i = 0; i < bots.Count; i++)
        {
            if (bots[i] != null)
            {
                UpdateHole(bots[i]);
            }
        }
    }

    /// <summary>
    /// Eaten food is destroyed deep down; a hole that dies spills its food once.
    /// </summary>
    void UpdateHole(PlayerController hole)
    {
        hole.DestroyFoodEaten();
        if (hole.isAlive)
        {
            hole.isLosingFood = false;
        }
        else if (!hole.isLosingFood)
        {
            hole.isLosingFood = true;
            hole.RequestLoseFood(hole.totalPoints);
        }
    }

    public bool ToggleReady()
    {
        playerRank.ready = !playerRank.ready;
        return playerRank.ready;
    }

    [PunRPC]
    public void FireFoodVomit(int foodID)
    {
        playerController.FireFoodVomit(foodID);
    }

    [PunRPC]
    public void FireLoseFood(float totalVolume)
    {
        playerController.StartCoroutine(playerController.FireLoseFood(totalVolume));
    }

    public void OnPhotonSerializeView(PhotonStream stream, PhotonMessageInfo info)
    {
        if (stream.isWriting)
        {
            stream.SendNext(playerController.targetPosition);
            stream.SendNext(playerController.isAlive);
            stream.SendNext(playerController.totalPoints);
            stream.SendNext(playerController.targetPlayerLevel);
            stream.SendNext(playerRank != null && playerRank.ready);
        }
        else
        {
            playerController.targetPosition = (Vector3)stream.ReceiveNext();
            playerController.NetworkSetAlive((bool)stream.ReceiveNext());
            playerController.totalPoints = (float)stream.ReceiveNext();
            playerController.targetPlayerLevel = (float)stream.ReceiveNext();
            bool ready = (bool)stream.ReceiveNext();
            if (playerRank != null)
            {
                playerRank.ready = ready;
            }
        }
    }
}
