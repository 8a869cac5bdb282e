/*
 * Drives one player's hole in a networked Unity game. It turns stick input, or a bot's chosen
 * food, into a targetPosition that Update eases the transform toward. Points from eating raise or
 * lower a logical level, which the size tween and the projector ring then follow. Food can be spat
 * out or shed, through Photon RPCs for humans or direct calls for bots, and food that touches the
 * hole and fits is pulled down into it. Unity runs Start once, then Update (disconnect watch,
 * smoothing, heading, revival) and LateUpdate (size, level ring, input) each frame. Start must run
 * first because it creates the projector material copy and the hidden ball that later calls use.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using TinyTween;
using UnityEngine;
using UnityEngine.Events;

/// <summary>
/// Handles user inputs and vacuums.
/// </summary>
public class PlayerController : MonoBehaviour {

    /// <summary>
    /// Absolute Time.time deadline: while it is positive BotFixedUpdate only waits for it to pass
    /// and does not search; zero means the next call searches.
    /// </summary>
    public double findTargetTime = 0;
    /// <summary>
    /// BotProcessInput keeps pushing the deadline this far ahead of now while a target is being
    /// chased.
    /// </summary>
    public double findTargetInterval = 1.0f; // How many seconds between searching for a target
    /// <summary>
    /// Food the bot is steering toward; null makes BotUpdate and BotProcessInput run new searches.
    /// </summary>
    public FoodShaderManager targetFood = null;
    /// <summary>
    /// Instance ID of the last food the bot came within one unit of; a target with this ID counts
    /// as reached and triggers a new search.
    /// </summary>
    public int prevFoodID;

    public bool debug = false;

    /// <summary>
    /// Hole moves targetPosition straight from input; Ball pushes a separate rigidbody and makes
    /// the hole follow it.
    /// </summary>
    public enum PlayerMode { Hole, Ball, };

    public bool isAlive = true;
    /// <summary>
    /// Seconds of shared Photon time between KillPlayer and the automatic revive; reviveTime holds
    /// the resulting deadline.
    /// </summary>
    public double maxReviveTime = 4;
    public double reviveTime = 0;

    public Guirao.UltimateTextDamage.UltimateTextDamageManager textManager;
    /// <summary>
    /// Kept only when the main camera's FollowPlayer tracks this controller, so only that player's
    /// level changes move the camera height.
    /// </summary>
    private FollowPlayer followPlayer = null;

    [HideInInspector]
    public PlayerManager playerManager = null;

    // Player Stuffs
    public float moveSpeed = 10.0f;
    /// <summary>
    /// Point the transform eases toward in Update; hole and bot movement add to it each frame, and
    /// ball movement copies the ball's x and z into it.
    /// </summary>
    public Vector3 targetPosition;
    public float lerpSpeed = 10.0f;
    /// <summary>
    /// Used instead of lerpSpeed for players this client does not own.
    /// </summary>
    public float enemyLerpSpeed = 10.0f;

    // For player ballMode
    public GameObject playerBallPrefab = null;
    public GameObject playerBallObject = null;
    public Rigidbody ballRigidbody = null;
    public GameObject playerBallSphere = null;
    public GameObject playerHoleSphere = null;

    /// <summary>
    /// Heading, not speed: raw input axes for humans, a unit vector for bots and remote players.
    /// Update turns it into the projector angle.
    /// </summary>
    public Vector3 movementVelocity = new Vector3();
    public float torqueMultiplier = 10000;
    public float torqueSpeed;
    public float ballMovementMultiplier = 2000;
    public float movementMultiplier = 0.1f;
    /// <summary>
    /// Rate used while targetPlayerLevel is at or below startMovementLevel, so small holes move
    /// much faster than the movementMultiplier rate used later.
    /// </summary>
    public float startMovementMultiplier = 10f;
    public int startMovementLevel = 6;

    public float fitHoleBoundsMultiplier = 0.9f;

    public float suctionDownSpeed = 12000;
    public float suctionParallelSpeed = 1000;
    /// <summary>
    /// Compared with a squared distance, so 16 means horizontal pulling stops within 4 units of the
    /// centre.
    /// </summary>
    public float minimumDistance = 16;
    private Vector3 suctionDir = new Vector3();

    /// <summary>
    /// Floor for LevelDown and the level below which UpdateLevelPercent measures progress from zero
    /// points.
    /// </summary>
    public float basePlayerLevel = 2;
    /// <summary>
    /// Animated level that sets scale and projector size; it chases targetPlayerLevel through the
    /// tween.
    /// </summary>
    public float playerLevel = 2.0f;
    /// <summary>
    /// Logical level that points change in steps of levelUpCount; search rects, movement rates and
    /// thresholds read this value.
    /// </summary>
    public float targetPlayerLevel = 2.0f;

    private Projector holeProjector;
    public float foodEatenPercent = 0;

    public string playerName = string.Empty;

    public Vector3 cameraPosition;

    /// <summary>
    /// Level thresholds are basePoints * level^nextLevelFactor; with 10 and 1.4, level 2 needs
    /// about 26.4 points and level 4 about 69.6.
    /// </summary>
    public float basePoints = 10;
    public float totalPoints;
    public float nextLevelFactor = 1.4f;
    public float nextLevelPoints = 0;
    public float levelUpCount = 2;

    public GameObject depthMaskSphere1;
    public GameObject depthMaskSphere2;
    /// <summary>
    /// Fraction of the way from the previous to the next threshold, written to the projector's _Pct
    /// property.
    /// </summary>
    public float nextLevelPercent = 0;
    public float prevLevelPoints = 0;

    public float playerLevelUpdateSpeed = 2;

    public float uprightSpeed = 2;
    public float uprightDamping = 0.01f;

    public int destroyCheckCount = 0;

    public Material matAlive;
    public Material matDead;

    public float projectorTargetAngle;
    public float projectorCurrentAngle;
    public float botRectMultiplier = 2;
    /// <summary>
    /// Value distanceChecked is reset to after a bot finds a valid target.
    /// </summary>
    private float defaultMaxDistance = 2;
    /// <summary>
    /// Search-rect multiplier that doubles on each search made without a target, capped at 10000.
    /// </summary>
    private float distanceChecked = 2;
    /// <summary>
    /// Reused result buffer for quad-tree queries; it is cleared before every query.
    /// </summary>
    private List<Kyle0654.Components.QuadTreePositionItem<FoodShaderManager>> nearFoodList = new List<Kyle0654.Components.QuadTreePositionItem<FoodShaderManager>>();
    /// <summary>
    /// Query rectangle that UpdatePlayerSize fills as min x, max z, max x, min z around the player.
    /// </summary>
    public Kyle0654.Components.FRect rectSize = new Kyle0654.Components.FRect(1.0f, -1.0f, -1.0f, 1.0f);

    public float botMovementScalar = 0.75f;
    
    public Color playerColor = Color.white;
    public GameObject particleVomit;
    public GameObject headPiece;
    public Color transparent = new Color(1.0f, 1.0f, 1.0f, 0.2f);
    public Color opaque = new Color(1.0f, 1.0f, 1.0f, 1.0f);

    /// <summary>
    /// DestroyFoodEaten works only on the head of this queue and removes the same object's instance
    /// ID from foodEatenMap whenever it dequeues.
    /// </summary>
    public Queue<GameObject> foodEatenList = new Queue<GameObject>();
    public Dictionary<int, GameObject> foodEatenMap = new Dictionary<int, GameObject>();

    /// <summary>
    /// Reset to false at the end of every LateUpdate, so it stays set only for the rest of the
    /// frame it was raised in.
    /// </summary>
    public bool isEating = false;
    public bool isBot = false;
    public int botID = 0;
    public bool isLosingFood = false;

    public PlayerMode playerMode = PlayerMode.Hole;

    private Vector3 playerScale;
    /// <summary>
    /// Drives playerLevel toward targetPlayerLevel; a new run starts only when the previous one has
    /// stopped.
    /// </summary>
    private Tween<float> tweenPlayerLevel = new FloatTween();

    public float vomitSpeed = 100f;
    public float minVomitSpeed = 1000f;

    /// <summary>
    /// Spitting costs the food's key, raised to at least minFoodSize, times this factor.
    /// </summary>
    public float vomitSpitPointsMultiplier = 2;
    public float vomitEatPointsMultiplier = 10;
    public float playerSizeSpeed = 1;
    public float minFoodSize = 10;

    // Input
    public string horizontalAxis = "Horizontal";
    public string verticalAxis = "Vertical";
    public string fireButton = "Fire1";
    private Vector2 inputDirection = new Vector2();

    /// <summary>
    /// Tracked food must fall below this height before DestroyFoodEaten destroys it.
    /// </summary>
    public float minDestroyDepth = -10;
    /// <summary>
    /// Number of extra checks the queue head gets above minDestroyDepth before it is dropped from
    /// tracking without being destroyed.
    /// </summary>
    public int destroyCheckMaxCount = 3;

    // Projector rotation
    public float projectorAngleOffset = 90;
    /// <summary>
    /// Rate for LerpAngle in Update, per second of deltaTime.
    /// </summary>
    public float projectorAngleSpeed = 5;
    public Vector3 temp = new Vector3();

    // Photon
    public string userID = string.Empty;
    /// <summary>
    /// Pause between pieces spawned by FireLoseFood.
    /// </summary>
    public float foodLoseIntervalTime = 0.05f;

    /// <summary>
    /// Time.time deadline armed by CheckDisconnect; zero means no deadline is armed.
    /// </summary>
    private double disconnectedTime = 0;
    private double maxDisconnectedTime = 15;

    // Level ups/downs, eat
    public UnityEvent eventLevelUp;
    public UnityEvent eventLevelDown;
    public UnityEvent eventEatFoodAny;
    public UnityEvent eventEatFoodSmall;
    public UnityEvent eventEatFoodMedium;
    public UnityEvent eventEatFoodBig;
    public UnityEvent eventEatFoodPlayer;
    public UnityEvent eventLoseFood;
    public UnityEvent eventVomit;
    public UnityEvent eventEatVomitAny;
    public UnityEvent eventEatVomitSmall;
    public UnityEvent eventEatVomitMedium;
    public UnityEvent eventEatVomitBig;
    public UnityEvent eventKilledMe;
    public UnityEvent eventRevivedMe;

    public void BotStart() {
    }

    /// <summary>
    /// Runs up to 16 searches this frame while no target exists. Each search without a target
    /// doubles distanceChecked first, so the rect widens quickly; a search skipped because
    /// findTargetTime is pending still uses up a try. Bots then snap to targetPosition with no
    /// easing.
    /// </summary>
    public void BotUpdate() {
        int maxTries = 16;

        while (targetFood == null && maxTries-- > 0) {
            BotFixedUpdate();
        }

        float angle = Mathf.Atan2(movementVelocity.z, movementVelocity.x);
        projectorTargetAngle = (-(angle * Mathf.Rad2Deg) + projectorAngleOffset);
        
        transform.position = targetPosition;
    }

    /// <summary>
    /// Sets the rect half-width to targetPlayerLevel*2*botRectMultiplier; BotFixedUpdate overwrites
    /// rectSize with its own multiplier before querying.
    /// </summary>
    public void BotLevelUp() {
        UpdatePlayerSize(botRectMultiplier);
    }

    /// <summary>
    /// Half-width sz = targetPlayerLevel*2*multiplier. At level 4, multiplier 2 and position (10,
    /// y, 5), sz is 16, giving x from -6 to 26 and z from -11 to 21.
    /// </summary>
    public void UpdatePlayerSize(float multiplier) {
        Vector3 pos = transform.position;
        float sz = (targetPlayerLevel * 2) * multiplier;
        rectSize.Update(pos.x - sz, pos.z + sz, pos.x + sz, pos.z - sz);
    }

    /// <summary>
    /// One search step. If a wait deadline is pending it only clears it once passed and returns, so
    /// the search happens on a later call.
    /// </summary>
    public void BotFixedUpdate() {
        if (findTargetTime > 0) {
            double timeLeft = findTargetTime - Time.time;

            if (timeLeft <= 0) {
                findTargetTime = 0;
            }

            return;
        }
        
        if (FoodShaderManager.unitsSearch == null) {
            return;
        }

        // Widening happens only while targetless: 2 becomes 4, 8, 16, and so on up to the cap, and
        // a successful pick resets it.
        if (targetFood == null) {
            distanceChecked *= 2;

            if (distanceChecked > 10000) {
                distanceChecked = 10000;
            }
        }

        // Find foods that fit in our hole
        List<FoodShaderManager> selectedFoodList = new List<FoodShaderManager>();

        UpdatePlayerSize(distanceChecked);
        
        nearFoodList.Clear();
        // Quad-tree lookup of foods whose positions lie in the widened rect; CheckFitsInHole then
        // keeps only those the current hole can swallow.
        FoodShaderManager.unitsSearch.GetItems(rectSize, ref nearFoodList);

        foreach (Kyle0654.Components.QuadTreePositionItem<FoodShaderManager> qfood in nearFoodList) {
            // Food fits in hole
            if (FoodManager.CheckFitsInHole(this, qfood.Parent.boxCollider)) {
                selectedFoodList.Add(qfood.Parent);
            }
        }

        if (selectedFoodList.Count == 0) {
            // Nothing found, loop again
            return;
        }
        
        // Pick a random element from the list
        targetFood = selectedFoodList[UnityEngine.Random.Range(0, selectedFoodList.Count)];

        // Prevent stealing food
        for (int i = 0; i < playerManager.bots.Count; i++) {
            PlayerController bot = playerManager.bots[i];

            if (bot != this && bot.targetFood == targetFood) {
                targetFood = null;
                return;
            }
        }

        // Verified good target food
        if (targetFood != null) {
            distanceChecked = defaultMaxDistance;
        }
    }

    /// <summary>
    /// Steers a bot by adding to targetPosition, as HoleMovement does for humans, but with a
    /// direction computed toward targetFood.
    /// </summary>
    public void BotProcessInput() {
        // A missing target or one already reached clears the wait and searches at once; the bot
        // does not move this frame.
        if (targetFood == null || prevFoodID == targetFood.GetInstanceID()) {
            // Recalc
            findTargetTime = 0;
            BotFixedUpdate();

            return;
        }
        findTargetTime = Time.time + findTargetInterval;

        // This vector points from the food to the player, so negating x and z gives the
        // player-to-food direction in the input plane.
        Vector3 towardsTarget = transform.position - targetFood.transform.position;
        inputDirection.x = -towardsTarget.x;
        inputDirection.y = -towardsTarget.z;
        float magnitude = inputDirection.magnitude;

        // Within one unit the food counts as reached; its ID is stored so the next call picks a
        // new target.
        if (magnitude < 1.0f) {
            // Found food, stop searching
            prevFoodID = targetFood.GetInstanceID();
            findTargetTime = 0;
        }

        magnitude = Mathf.Min(1.0f, magnitude * magnitude) * botMovementScalar;

        // A zero vector stays zero after Normalize, which the next check catches.
        inputDirection.Normalize();

        if (inputDirection.x == 0.0f && inputDirection.y == 0.0f) {
            // With zero speed, targetPosition stays put even though movementVelocity keeps its
            // previous heading.
            moveSpeed = 0;
        } else {
            movementVelocity.Set(inputDirection.x, 0, inputDirection.y);
            
            // Start small and grow bigger
            
            if (targetPlayerLevel <= startMovementLevel) {
                moveSpeed = startMovementMultiplier;
            } else {
                moveSpeed = movementMultiplier;
            }
        }

        if (GameManager.Instance != null && GameManager.Instance.gameState != GameManager.GameState.Playing) {
            moveSpeed = 0;
        }

        // Distance is rate times deltaTime: at rate 10 and deltaTime 0.02 the target moves 0.2
        // units this frame.
        targetPosition.x += movementVelocity.x * Time.deltaTime * moveSpeed;
        targetPosition.z += movementVelocity.z * Time.deltaTime * moveSpeed;
    }

    void Start() {
        // Levels start equal, so the updateSize call below leaves scale untouched until the first
        // level change.
        targetPlayerLevel = playerLevel;
        targetPosition = this.transform.position;

        followPlayer = Camera.main.GetComponent<FollowPlayer>();

        // A camera that follows a different player is ignored.
        if (followPlayer != null && followPlayer.playerController != this) {
            followPlayer = null;
        }

        SetColor(GameObject.Find("PlayerColorSettings").GetComponent<PlayerColorSettings>().selected);

        holeProjector = this.transform.GetComponentInChildren<Projector>();
        // The copy is also what _Pct and color are written to, so each player's ring shows its own
        // progress.
        holeProjector.material = new Material(holeProjector.material); // Copy so we don't mess with the other player projectors
        holeProjector.material.color = playerColor;
        holeProjector.material.SetFloat("_Pct", nextLevelPercent);
        updateSize();

        FoodManager.CalculateFoodVomitItemRange(this);

        if (GameManager.Instance != null) {
            textManager = GameManager.Instance.ultimateTextManager;
        }

        // The ball exists from the start but stays inactive until MorphToBall enables it.
        playerBallObject = Instantiate(playerBallPrefab, transform.position, Quaternion.identity);
        ballRigidbody = playerBallObject.GetComponent<Rigidbody>();
        playerBallSphere = playerBallObject.transform.Find("SphereCollider").gameObject;
        playerBallObject.SetActive(false);

        if (GameMode.IsMode(GameMode.Mode.Bots)) {
            BotStart();
        }
    }

    /// <summary>
    /// Only a pure white color (alpha ignored) is replaced, so a color already assigned before
    /// Start is kept.
    /// </summary>
    public void SetColor(Color c) {
        if (playerColor.r == 1.0f && playerColor.g == 1.0f && playerColor.b == 1.0f) // is white, we're not a bot
            playerColor = c;
    }

    public bool IsMine() {
        // Players without a PlayerManager never count as owned.
        return playerManager != null && playerManager.photonView.isMine;
    }

    public bool IsBot() {
        return isBot;
    }

    /// <summary>
    /// While the two levels differ, each call advances the tween and applies the animated level to
    /// uniform scale and projector size; once they match, it does nothing.
    /// </summary>
    public void updateSize() {
        if (targetPlayerLevel != playerLevel) {
            TweenPlayerSize();
            playerScale.x = playerLevel;
            playerScale.y = playerLevel;
            playerScale.z = playerLevel;
            this.gameObject.transform.localScale = playerScale;
            holeProjector.orthographicSize = playerLevel;
            holeProjector.material.color = playerColor;
        }
    }

    /// <summary>
    /// Only the owner acts. The food index is picked once here and passed along, so every client
    /// that runs FireFoodVomit spawns the same item.
    /// </summary>
    public void RequestFireFoodVomit() {
        if (GameManager.Instance == null) {
            return;
        }
        
        // Integer Random.Range excludes the upper bound, so maxFoodVomitIndex itself is never
        // chosen.
        int i = UnityEngine.Random.Range(FoodManager.minFoodVomitIndex, FoodManager.maxFoodVomitIndex); // Synced across clients

        if (IsMine()) {
            if (IsBot()) {
                FireFoodVomit(i);
            } else {
                playerManager.photonView.RPC("FireFoodVomit", PhotonTargets.All, i);
            }
        }
    }

    public void RequestLoseFood(float foodVolume) {
        if (GameManager.Instance == null) {
            return;
        }

        int i = UnityEngine.Random.Range(FoodManager.minFoodVomitIndex, FoodManager.maxFoodVomitIndex);

        if (playerManager != null && IsMine()) {
            if (IsBot()) {
                StartCoroutine(FireLoseFood(foodVolume));
            } else {
                // Human owners broadcast to all clients; bots run the coroutine locally.
                playerManager.photonView.RPC("FireLoseFood", PhotonTargets.All, foodVolume);
            }
        }
    }

    /// <summary>
    /// Sheds food by walking the food list from index 0 upward, spawning one of each and
    /// subtracting its key. For 25.7 with keys 5, 10, 20, it keeps 25, then reaches 20, 10 and -10,
    /// so three pieces drop foodLoseIntervalTime apart. Walking also stops at maxFoodVomitIndex or
    /// after 200 pieces.
    /// </summary>
    public IEnumerator FireLoseFood(float totalVolume) {
        int iTotalVolume = (int)totalVolume;
        int curIndex = 0;

        eventLoseFood.Invoke();

        int maxTries = 200;
        while (iTotalVolume > 0 && curIndex < FoodManager.maxFoodVomitIndex && maxTries-- > 0) { // Max vomit food index
            IList<int> keys = FoodManager.foodItems.Keys;
            int iFoodVolume = keys[curIndex];
            FireLoseFoodID(curIndex++);
            iTotalVolume -= iFoodVolume;

            yield return new WaitForSeconds(foodLoseIntervalTime);
        }
    }

    /// <summary>
    /// Spawns a copy at the player on the ordinary food layer with an upward push of vomitSpeed
    /// times the base-1.7 log of the level, at least minVomitSpeed. With defaults the floor wins
    /// until that log passes 10, which needs a level above about 202.
    /// </summary>
    public void FireLoseFoodID(int foodID) { // Lose food
        GameObject food = FoodManager.foodItems.Values[foodID];
        GameObject foodObj = Instantiate(food, transform.position, Quaternion.identity);
        foodObj.SetActive(true);
        foodObj.layer = FoodManager.foodObjectLayer;
        Rigidbody rb = foodObj.GetComponent<Rigidbody>();
        float speed = vomitSpeed * Mathf.Log(targetPlayerLevel, 1.7f);

        speed = Mathf.Max(minVomitSpeed, speed);

        rb.AddForce(Vector3.up * speed);
    }

    /// <summary>
    /// Spitting costs points. With minFoodSize 10 and multiplier 2, a key of 4 becomes 10 and then
    /// 20, and the spit is refused unless totalPoints is above 20, so it never empties the score.
    /// </summary>
    public void FireFoodVomit(int foodID) {
        IList<int> keys = FoodManager.foodItems.Keys;
        int i = keys[foodID];

        if (i < (int)minFoodSize) {
            i = (int)minFoodSize;
        }

        i = (int)(i * vomitSpitPointsMultiplier);

        if (totalPoints <= i) {
            return;
        }

        // RemovePoints can drop several levels at once and does nothing outside the Playing state.
        RemovePoints(i); // Remove double amounts of points when you vomit food out
        GameObject food = FoodManager.foodItems.Values[foodID];
        GameObject foodObj = Instantiate(food, transform.position, Quaternion.identity);
        foodObj.SetActive(true);
        foodObj.layer = FoodManager.foodVomitLayer;
        // Reading material gives this object its own material instance, so the dissolve settings
        // below do not spread to other copies.
        MeshRenderer mr = foodObj.GetComponent<MeshRenderer>();
        mr.material.shader = GameManager.Instance.foodTypeShader;
        mr.material.SetTexture("_NoiseTex", GameManager.Instance.disolveTexture);
        mr.material.SetColor("_EdgeColour1", Color.black);
        mr.material.SetColor("_EdgeColour2", Color.magenta);
        mr.material.SetFloat("_Edges", 0.05f);
        mr.material.SetFloat("_OffsetTime", UnityEngine.Random.Range(0.0f, 10.0f));
        eventVomit.Invoke();

        Rigidbody rb = foodObj.GetComponent<Rigidbody>();
        // Uses a base-2 log: at level 8 that is 3, giving 300, which the 1000 floor raises.
        float speed = vomitSpeed * Mathf.Log(targetPlayerLevel, 2);

        speed = Mathf.Max(minVomitSpeed, speed);

        rb.AddForce(Vector3.up * speed);
    }

    /// <summary>
    /// Starts an elastic ease-out from the current animated level to the target over
    /// playerSizeSpeed seconds, then advances it with deltaTime. A target change during a run takes
    /// effect when a later call starts a new tween.
    /// </summary>
    public void TweenPlayerSize() {
        float dt = Time.deltaTime * playerSizeSpeed;
        dt *= dt;

        if (tweenPlayerLevel.State == TweenState.Stopped) {
            tweenPlayerLevel.Start(playerLevel, targetPlayerLevel, playerSizeSpeed, ScaleFuncs.ElasticEaseOut);
        } else {
            tweenPlayerLevel.Update(Time.deltaTime);
        }

        playerLevel = tweenPlayerLevel.CurrentValue;
    }
    
    /// <summary>
    /// Progress toward the next level. At level 4 with 50 points: previous 26.4, next 69.6, giving
    /// (50-26.4)/(69.6-26.4), about 0.55.
    /// </summary>
    public void UpdateLevelPercent() {
        prevLevelPoints = basePoints * Mathf.Pow(targetPlayerLevel - levelUpCount, nextLevelFactor);
        nextLevelPoints = basePoints * Mathf.Pow(targetPlayerLevel, nextLevelFactor);

        if (targetPlayerLevel <= basePlayerLevel) {
            nextLevelPercent = totalPoints / nextLevelPoints;
        } else {
            nextLevelPercent = (totalPoints - prevLevelPoints) / (nextLevelPoints - prevLevelPoints);
        }

        // A 0/0 division gives NaN, which would otherwise reach the shader.
        if (Single.IsNaN(nextLevelPercent)) {
            nextLevelPercent = 0;
        }

        if (playerManager == null) {
            nextLevelPercent = 1;
        }

        holeProjector.material.SetFloat("_Pct", nextLevelPercent);
    }

    /// <summary>
    /// Points never go below zero. At level 6 (previous threshold about 69.6), dropping to 20
    /// points levels down to 4 (threshold 26.4, still at or above 20), then to 2, where the
    /// previous threshold is 0 and the loop stops.
    /// </summary>
    public void RemovePoints(float foodVolume) {
        if (GameManager.Instance.gameState != GameManager.GameState.Playing) {
            return;
        }

        totalPoints -= foodVolume;

        if (totalPoints < 0) {
            totalPoints = 0;
        }

        if (textManager != null) {
            textManager.Add("-" + Mathf.FloorToInt(foodVolume), this.transform, "vomit"); // Add minus points
        }

        while (totalPoints <= prevLevelPoints && prevLevelPoints > 0) { // You lost the option to make a level up
            LevelDown();
            UpdateLevelPercent();
        }
    }

    /// <summary>
    /// At most one LevelUp per call, even when the added points cross several thresholds.
    /// </summary>
    public void AddPoints(float foodVolume) {
        if (GameManager.Instance.gameState != GameManager.GameState.Playing) {
            return;
        }

        if (textManager == null) {
            textManager = GameManager.Instance.ultimateTextManager;
        }

        totalPoints += foodVolume;

        if (textManager != null) {
            // Gains above 300 use the "critical" text style.
            if (foodVolume > 300) {
                textManager.Add("+" + Mathf.FloorToInt(foodVolume), this.transform, "critical"); // Add plus points
            } else {
                textManager.Add("+" + Mathf.FloorToInt(foodVolume), this.transform, "default"); // Add plus points
            }
        }

        if (totalPoints >= nextLevelPoints) {
            LevelUp();
        }
    }

    /// <summary>
    /// Stops at basePlayerLevel; otherwise steps down by levelUpCount and refreshes the vomit item
    /// range and camera height.
    /// </summary>
    public void LevelDown() {
        if (targetPlayerLevel <= basePlayerLevel) {
            return;
        }

        targetPlayerLevel = targetPlayerLevel - levelUpCount;
        FoodManager.CalculateFoodVomitItemRange(this);

        eventLevelDown.Invoke();
        
        if (followPlayer != null) {
            followPlayer.UpdateCameraHeight();
        }
    }

    /// <summary>
    /// Has no upper cap. UpdateLevelPercent runs right away so the next AddPoints compares against
    /// the new threshold.
    /// </summary>
    public void LevelUp() {
        targetPlayerLevel = targetPlayerLevel + levelUpCount;
        FoodManager.CalculateFoodVomitItemRange(this);

        eventLevelUp.Invoke();

        if (followPlayer != null) {
            followPlayer.UpdateCameraHeight();
        }

        UpdateLevelPercent();

        if (GameMode.IsMode(GameMode.Mode.Bots)) {
            BotLevelUp();
        }
    }

    /// <summary>
    /// Size and ring update before input, and isEating is cleared last so flags raised during this
    /// frame's Update stay visible until here.
    /// </summary>
    void LateUpdate() {
        updateSize();
        UpdateLevelPercent();
        ProcessInput();
        isEating = false;
    }
    
    public void ProcessInput() {
        // Players this client does not own only derive a unit heading from the gap to
        // targetPosition. Gaps of 0.0125 or less are ignored so a settled player keeps its last
        // heading.
        if (!debug && !IsMine()) {
            if (Vector3.Magnitude(targetPosition - transform.position) > 0.0125f) {
                movementVelocity.x = targetPosition.x - transform.position.x;
                movementVelocity.z = targetPosition.z - transform.position.z;
                movementVelocity.Normalize();
            }

            return;
        }
        
        if (IsBot()) {
            BotProcessInput();
            return;
        }

        inputDirection.x = SimpleInput.GetAxis(horizontalAxis);
        inputDirection.y = SimpleInput.GetAxis(verticalAxis);

        switch (playerMode) {
            case PlayerMode.Hole:
                HoleMovement();
                break;
            case PlayerMode.Ball:
                BallMovement();
                break;
            default:
                HoleMovement();
                break;
        }
    }

    /// <summary>
    /// Input is not normalized, so a full diagonal moves about 1.41 times as far as a straight
    /// push.
    /// </summary>
    public void HoleMovement() {
        // Set before the state check so the heading still follows the stick when play is not
        // running.
        movementVelocity.Set(inputDirection.x, 0, inputDirection.y);

        if (GameManager.Instance != null && GameManager.Instance.gameState != GameManager.GameState.Playing) {
            moveSpeed = 0;
            return;
        }

        // The fire button spits food in Hole mode but turns the ball back into a hole in Ball
        // mode.
        if (SimpleInput.GetButtonDown(fireButton)) {
            RequestFireFoodVomit();
        }
        
        float mvtRate = movementMultiplier;

        if (targetPlayerLevel <= startMovementLevel) {
            mvtRate = startMovementMultiplier;
        }

        targetPosition.x += movementVelocity.x * Time.deltaTime * mvtRate;
        targetPosition.z += movementVelocity.z * Time.deltaTime * mvtRate;
    }

    /// <summary>
    /// Force and torque both scale with stick magnitude. The cross product with up gives a
    /// horizontal axis perpendicular to the push, so the torque rolls the ball along the push.
    /// </summary>
    public void BallMovement() {
        float magnitude = inputDirection.magnitude;

        if (inputDirection.x == 0.0f && inputDirection.y == 0.0f) {
            moveSpeed = 0;
            torqueSpeed = 0;
        } else {
            movementVelocity.Set(inputDirection.x, 0, inputDirection.y);
            moveSpeed = ballMovementMultiplier * magnitude; // Higher the less it flips
            torqueSpeed = torqueMultiplier * magnitude;
        }

        if (GameManager.Instance != null && GameManager.Instance.gameState != GameManager.GameState.Playing) {
            moveSpeed = 0;
            torqueSpeed = 0;
            return;
        }

        Vector3 vTemp = Vector3.Cross(movementVelocity, Vector3.up);
        ballRigidbody.AddForce(movementVelocity * moveSpeed);
        ballRigidbody.AddTorque(vTemp * -torqueSpeed);

        // The hole's target tracks the ball on the ground plane, and Update eases the hole along
        // under it.
        targetPosition.x = ballRigidbody.position.x;
        targetPosition.z = ballRigidbody.position.z;

        if (SimpleInput.GetButtonDown(fireButton)) {
            MorphToHole();
        }
    }

    /// <summary>
    /// Drops the ball from 10 units above the hole with no momentum, hides the hole visuals, and
    /// scales the sphere to twice the level: level 4 gives 8.
    /// </summary>
    public void MorphToBall() {
        playerMode = PlayerMode.Ball;

        ballRigidbody.gameObject.SetActive(true);
        ballRigidbody.position = transform.position + Vector3.up * 10;
        ballRigidbody.velocity = Vector3.zero;

        depthMaskSphere1.SetActive(false);
        depthMaskSphere2.SetActive(false);
        playerHoleSphere.SetActive(false);

        float radBall = 2.0f;
        playerBallSphere.transform.localScale = new Vector3(targetPlayerLevel * radBall, targetPlayerLevel * radBall, targetPlayerLevel * radBall);
    }

    /// <summary>
    /// Places the hole at the ball's ground point with no easing.
    /// </summary>
    public void MorphToHole() {
        Vector3 ballPos = ballRigidbody.position;
        ballPos.y = 0;

        targetPosition = ballPos;
        transform.position = ballPos;

        int childCount = playerBallObject.transform.childCount;

        // Reparenting a child removes it from the list and shifts later indices, so counting down
        // keeps each remaining index valid.
        for (int i = childCount - 1; i >= 0; --i) { // Traverse backwards to remove items as needed
            Transform child = playerBallObject.transform.GetChild(i);

            if (child.gameObject.name == playerBallSphere.name) {
                continue;
            }

            // Every child except the sphere collider is detached, given physics and pushed down,
            // with its collider shrunk so it can drop into the hole.
            child.parent = null; // Remove parent

            Rigidbody rb = child.gameObject.AddComponent<Rigidbody>();
            rb.mass = 1;
            rb.drag = 1.0f;
            rb.angularDrag = 0.5f;
            rb.AddForce(Vector3.up * -300); // Suck in downwards

            // Reduce the box collider size

            BoxCollider col = child.gameObject.GetComponent<BoxCollider>();
            col.size = new Vector3(0.1f, 0.1f, 0.1f);
            col.enabled = true;
        }

        playerMode = PlayerMode.Hole;
        playerBallObject.SetActive(false);
        
        depthMaskSphere1.SetActive(true);
        depthMaskSphere2.SetActive(true);
        playerHoleSphere.SetActive(true);
    }
    
    /// <summary>
    /// Destroy the food after we've fallen far enough.
    /// </summary>
    public void DestroyFoodEaten() {
        if (foodEatenList.Count == 0) {
            return;
        }

        // Only the head is examined; items behind it wait until it leaves the queue, at most one
        // item being destroyed per call.
        GameObject food = foodEatenList.Peek();

        // An already destroyed head is discarded and the next head is checked at once through
        // recursion.
        if (food == null) {
            foodEatenList.Dequeue();
            foodEatenMap.Remove(food.GetInstanceID());

            DestroyFoodEaten();
            return;
        }
        
        if (food.transform.position.y > minDestroyDepth) {
            // Position didn't change
            if (destroyCheckCount++ >= destroyCheckMaxCount) {
                destroyCheckCount = 0;
                foodEatenList.Dequeue();
                foodEatenMap.Remove(food.GetInstanceID());

                DestroyFoodEaten();
            }
            
            return;
        }

        // The head fell deep enough: it is destroyed and the counter reset for the new head.
        destroyCheckCount = 0;

        foodEatenList.Dequeue();
        foodEatenMap.Remove(food.GetInstanceID());
        DestroyImmediate(food);
    }

    /// <summary>
    /// Only a change of state calls KillPlayer or RevivePlayer; repeating the current state does
    /// nothing.
    /// </summary>
    public void NetworkSetAlive(bool nextIsAlive) {
        bool wasAlive = isAlive;
        isAlive = nextIsAlive;

        if (wasAlive != isAlive) {
            if (isAlive) {
                RevivePlayer();
            } else {
                KillPlayer();
            }
        }
    }

    public void CheckDisconnect() {
        if (GameManager.Instance == null) {
            return;
        }

        // Armed once, so the deadline can pass. A finished game leaves its room on purpose.
        if (disconnectedTime == 0 && (!PhotonNetwork.connected || !PhotonNetwork.inRoom) && GameManager.Instance.gameState != GameManager.GameState.Finished) {
            disconnectedTime = Time.time + maxDisconnectedTime;
        }

        // The deadline stays armed while connected but outside a room, and entering a room clears
        // it. Losing the room at 100 seconds sets a deadline of 115.
        if (disconnectedTime > 0) {
            if (PhotonNetwork.inRoom) {
                disconnectedTime = 0;
                return;
            }

            double timeLeft = disconnectedTime - Time.time;

            // The error text is stored in PlayerPrefs before leaving, so it is still there after
            // the scene changes.
            if (timeLeft <= 0) {
                PlayerPrefs.SetString("error", "Lost Connection");
                PlayerPrefs.Save();

                GameManager.Instance.LeaveRoomAndScene();
            }
        }
    }
    
    /// <summary>
    /// Order: disconnect check, then movement and heading, then projector rotation, then revival.
    /// </summary>
    void Update() {
        CheckDisconnect();

        // Update before the projector
        if (IsMine()) {
            if (IsBot()) {
                BotUpdate();
            } else {
                // Human owners keep their last heading while idle instead of snapping to angle 0.
                if (movementVelocity.z != 0 || movementVelocity.x != 0) {
                    float angle = Mathf.Atan2(movementVelocity.z, movementVelocity.x);
                    projectorTargetAngle = (-(angle * Mathf.Rad2Deg) + projectorAngleOffset);
                }

                // Exponential easing: at lerpSpeed 10 and deltaTime 0.016, each frame covers 16
                // percent of the remaining gap.
                transform.position = Vector3.Lerp(transform.position, targetPosition, Time.deltaTime * lerpSpeed);
            }
        } else {
            if (GameManager.Instance != null && GameManager.Instance.gameState == GameManager.GameState.Playing) {
                float angle = Mathf.Atan2(movementVelocity.z, movementVelocity.x);
                projectorTargetAngle = (-(angle * Mathf.Rad2Deg) + projectorAngleOffset); // 90 is offset (up)
            }
            
            transform.position = Vector3.Lerp(transform.position, targetPosition, Time.deltaTime * enemyLerpSpeed);
        }
        
        // LerpAngle takes the shorter way across the 360-degree wrap, so 350 to 10 turns through
        // 0.
        projectorCurrentAngle = Mathf.LerpAngle(projectorCurrentAngle, projectorTargetAngle, projectorAngleSpeed * Time.deltaTime);
        // An X angle of 90 points the projector straight down, and the Y angle applies the
        // heading.
        holeProjector.transform.rotation = Quaternion.Euler(90, projectorCurrentAngle, 0);

        ProcessRevival();
    }

    /// <summary>
    /// Share of the revive wait still left, on Photon's shared clock. A kill at 50 seconds with a
    /// 4-second wait gives 0.5 at 52 and 0 at 54; past the deadline, or while alive with reviveTime
    /// 0, the result is negative.
    /// </summary>
    public double RevivePlayerTimeLeftPercent() {
        double lt = reviveTime - PhotonNetwork.time;

        return lt / maxReviveTime;
    }

    public void KillPlayer() {
        // Only the local human gets the killed and revived events; bots and remote copies do not.
        if (IsMine() && !IsBot()) {
            eventKilledMe.Invoke();
        }

        isAlive = false;

        // Photon's shared time makes the deadline comparable across clients.
        reviveTime = PhotonNetwork.time + maxReviveTime;
        Destroy(holeProjector.material); // The copy made at Start or by the last kill or revive
        holeProjector.material = new Material(matDead); // Copy so we don't mess with the other player projectors
        holeProjector.material.color = playerColor;
        // The depth masks stay hidden while dead and come back in RevivePlayer.
        depthMaskSphere1.SetActive(false);
        depthMaskSphere2.SetActive(false);
    }

    public void RevivePlayer() {
        if (IsMine() && !IsBot()) {
            eventRevivedMe.Invoke();
        }

        isAlive = true;
        // Zero marks no pending revive.
        reviveTime = 0;
        Destroy(holeProjector.material);
        holeProjector.material = new Material(matAlive); // Copy so we don't mess with the other player projectors
        holeProjector.material.color = playerColor;
        depthMaskSphere1.SetActive(true);
        depthMaskSphere2.SetActive(true);
    }

    /// <summary>
    /// Only the owner revives on the timer; other copies change state only through calls such as
    /// NetworkSetAlive.
    /// </summary>
    public void ProcessRevival() {
        if (isAlive || !IsMine()) {
            return;
        }

        double lt = reviveTime - PhotonNetwork.time;

        if (lt <= 0) {
            RevivePlayer();
        }
    }

    /// <summary>
    /// The body's direction is taken in 3D, scaled, and then its y is zeroed, so a large height gap
    /// leaves less horizontal pull. At 1000 and a 0.02 fixed step the full pull is 20, and the down
    /// force is 12000*0.02, which is 240.
    /// </summary>
    public void vacuumIntoHole(Rigidbody body) {
        suctionDir = transform.position - body.position;

        if (suctionDir.sqrMagnitude > minimumDistance) {
            suctionDir = suctionDir.normalized * suctionParallelSpeed * Time.fixedDeltaTime;
            suctionDir.y = 0;
            body.AddForce(suctionDir); // applied towards the player when sqrDistance is not min
        }

        suctionDir = Vector3.down * suctionDownSpeed * Time.fixedDeltaTime;
        body.AddForce(suctionDir); // Suction down
        // The cross product is zero when the body is upright and grows with tilt, turning its up
        // axis back toward world up.
        Vector3 bodyCross = Vector3.Cross(body.transform.up, Vector3.up);
        body.AddTorque(bodyCross * uprightSpeed);
    }

    public int vacuumObjectState(Rigidbody body) {
        return 0;
    }

    void OnCollisionEnter(Collision collision) {
    }

    /// <summary>
    /// Runs on every physics step of contact. Only food-layer bodies with a Rigidbody and a
    /// BoxCollider that fit the hole are pulled in.
    /// </summary>
    void OnCollisionStay(Collision collision) {
        Rigidbody body = collision.collider.GetComponent<Rigidbody>();

        if (body == null) {
            return;
        }

        BoxCollider col = collision.collider.GetComponent<BoxCollider>();

        if (col == null) {
            return;
        }

        if (FoodManager.IsFallingFoodLayer(col.gameObject.layer) && FoodManager.CheckFitsInHole(this, col)) {
            // Suck in the food items
            body.drag = 0.1f;
            body.angularDrag = 0.1f;
            vacuumIntoHole(body);
        }
    }

    void OnCollisionExit(Collision collision) {
    }
}
