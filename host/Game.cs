/*
 * Builds the whole game in code before anything runs. Setup names layers 8 to 12 and stops the
 * falling food layers from colliding with layer 0. It then builds the ball, the bot hole and the
 * networked player hole, stores the player hole in Resources, writes the block, corner and street
 * bundles plus a manifest into the streaming assets folder, and registers two scene builders with
 * Engine. The builders run later, when a scene of that name loads; BuildCity reads playerPrefab,
 * so Setup must run first. The button names given here are the ones Program looks up to click.
 */
using System.Collections.Generic;
using System.IO;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

/// <summary>
/// The engine player's part: the project's settings, the two scenes built in code, the prefabs and
/// blank placeholder art (asset bundles). Public, so the tests build the same game.
/// </summary>
public static class Game
{
    public const string MasterScene = "MasterScene";
    public const string CityScene = "CityC";
    /// <summary>
    /// Order matters: BuildBundles writes blocks to index 0, corners to 1 and streets to 2, and the
    /// manifest lists these same names.
    /// </summary>
    public static readonly string[] BundleNames = { "city/blocks", "city/corners", "city/streets" };

    /// <summary>
    /// Makes Setup run once: a second call returns at once, so layers, prefabs and bundles are not
    /// built twice.
    /// </summary>
    static bool setUp;
    /// <summary>
    /// Set only by Setup and read by BuildCity; if Setup has not run, the city's GameManager gets
    /// null.
    /// </summary>
    static GameObject playerPrefab;

    /// <summary>Layers, collision matrix, prefabs, bundles and scenes; once per run.</summary>
    public static void Setup()
    {
        if (setUp) return;
        setUp = true;
        string[] layers = { "HoleTrigger", "FoodObject", "FoodObjectFalling", "FoodVomit", "FoodVomitFalling" };
        // Fills slots 8 to 12 in order, e.g. i = 2 puts "FoodObjectFalling" in slot 10.
        // FoodManager and BuildHole look layers up by these names, so naming must come before the
        // IgnoreLayerCollision calls below.
        for (int i = 0; i < layers.Length; i++) LayerMask.layerNames[8 + i] = layers[i];
        // Falling food drops through the ground.
        Physics.IgnoreLayerCollision(FoodManager.foodObjectFallingLayer, 0);
        Physics.IgnoreLayerCollision(FoodManager.foodVomitFallingLayer, 0);

        using (Engine.BuildingAssets())
        {
            // The ball comes first because both holes keep a reference to it.
            GameObject ball = BuildBall();
            // The bot is built with no bot prefab, so it gets no PhotonView and no PlayerManager.
            GameObject bot = BuildHole("Bot", ball, null);
            // Passing the bot makes this hole the networked one, and its PlayerManager can spawn
            // bots from it.
            playerPrefab = BuildHole("PhotonPlayer", ball, bot);
            // Stored under "PhotonPlayer", the name Program's "cloud hole" passes to
            // PhotonCloud.InstantiateRemote.
            Resources.Add(playerPrefab.name, playerPrefab);
            BuildBundles();
        }
        Engine.RegisterScene(MasterScene, BuildMasterScene);
        Engine.RegisterScene(CityScene, BuildCity);
    }

    /// <summary>
    /// Every UI object gets a RectTransform, which lets BuildCity cast an arrow's transform to
    /// RectTransform. A null parent makes a root object, as the canvases are. Panels pass active =
    /// false so they start hidden.
    /// </summary>
    static GameObject Ui(string name, Transform parent, bool active = true)
    {
        GameObject go = new GameObject(name, typeof(RectTransform));
        if (parent != null) go.transform.SetParent(parent);
        go.SetActive(active);
        return go;
    }

    static TextMeshProUGUI Text(string name, Transform parent, string text = "", bool active = true)
    {
        TextMeshProUGUI t = Ui(name, parent, active).AddComponent<TextMeshProUGUI>();
        t.text = text;
        return t;
    }

    /// <summary>
    /// The label child is named after the button plus " Text", so a lookup by the button's own name
    /// finds the button and not its label.
    /// </summary>
    static Button ButtonWith(string name, Transform parent, UnityAction onClick, string label = null)
    {
        Button b = Ui(name, parent).AddComponent<Button>();
        b.onClick.AddListener(onClick);
        if (label != null) Text(name + " Text", b.transform, label);
        return b;
    }

    static Material Mat(string name, string shader)
    {
        return new Material(new Shader(shader)) { name = name };
    }

    public static void BuildMasterScene()
    {
        GameObject mode = new GameObject("GameMode");
        mode.tag = "GameMode";
        mode.AddComponent<GameMode>();

        // The cancel button hangs on the canvas, not the control panel, and starts hidden; while
        // it is inactive, Program's "cancel" cannot find it.
        Transform canvas = Ui("Canvas", null).transform;
        LaunchManager launcher = new GameObject("Launcher").AddComponent<LaunchManager>();
        launcher.controlPanel = Ui("Control Panel", canvas);
        launcher.feedbackText = Text("Feedback", canvas);

        GameObject seed = Ui("Map Seed", launcher.controlPanel.transform);
        InputField input = seed.AddComponent<InputField>();
        launcher.mapSeedInput = seed.AddComponent<MapSeedInputField>();
        // Program.EditSeed raises onEndEdit itself after setting the text, and that reaches
        // SetMapSeed through this listener.
        input.onEndEdit.AddListener(launcher.mapSeedInput.SetMapSeed);

        Transform panel = launcher.controlPanel.transform;
        ButtonWith("Online Button", panel, launcher.ConnectOnline);
        ButtonWith("Bots Button", panel, launcher.ConnectBots);
        ButtonWith("Time Trial Button", panel, launcher.ConnectTimeTrial);
        ButtonWith("Speed Grow Button", panel, launcher.ConnectSpeedEat);
        launcher.disconnectButton = ButtonWith("Cancel Button", canvas, launcher.CancelConnect);
        launcher.disconnectButton.gameObject.SetActive(false);
    }

    public static void BuildCity()
    {
        GameObject cameraObject = new GameObject("Main Camera", typeof(Camera));
        cameraObject.tag = "MainCamera";
        // An Euler x of 90 points the camera straight down. FollowPlayer then holds it above the
        // hole, and PlayerManager.Awake tells it which controller to follow.
        cameraObject.transform.rotation = Quaternion.Euler(90, 0, 0);
        FollowPlayer follow = cameraObject.AddComponent<FollowPlayer>();
        follow.foodTransparentShader = new Shader("FoodTransparent");
        follow.foodVisibleShader = new Shader("FoodVisible");

        new GameObject("PlayerColorSettings").AddComponent<PlayerColorSettings>().selected = new Color(0.2f, 0.6f, 1f);
        GameObject textDamage = new GameObject("TextDamageManager");
        ProceduralGenerator generator = new GameObject("ProceduralGenerator").AddComponent<ProceduralGenerator>();

        GameManager gm = new GameObject("Game Manager").AddComponent<GameManager>();
        gm.ultimateTextManager = textDamage.AddComponent<Guirao.UltimateTextDamage.UltimateTextDamageManager>();
        gm.playerPrefab = playerPrefab;
        // Long enough to outlast the city's loading and leave time to press Ready.
        gm.maxWaitTime = 20;
        gm.foodTypeShader = new Shader("Dissolve");
        gm.disolveTexture = new Texture { name = "DissolveNoise" };
        gm.otherRankBG = new Sprite { name = "OtherRank" };
        gm.myRankBG = new Sprite { name = "MyRank" };
        gm.iconDisconnected = new Sprite { name = "Disconnected" };
        gm.iconKilled = new Sprite { name = "Killed" };
        gm.redColor = Color.red;

        Transform canvas = Ui("Canvas", null).transform;
        gm.statusText = Text("Status", canvas);
        // Starts hidden, as do the countdown and finished panels below.
        gm.gameTimeText = Text("Time", canvas, "", false);
        gm.pointsText = Text("Points", canvas);
        gm.playAloneButton = ButtonWith("Ready Button", canvas, gm.TogglePlayerReady, "Ready");
        ButtonWith("Leave Button", canvas, gm.LeaveRoomAndScene);

        GameObject countdown = Ui("Countdown Panel", canvas, false);
        gm.countdownTween = countdown.AddComponent<EasyTween>();
        gm.countdownText = Text("Countdown", countdown.transform);

        GameObject finished = Ui("Finished Panel", canvas, false);
        gm.finishedUITween = finished.AddComponent<EasyTween>();
        gm.gameOverText = Text("Game Over", finished.transform);
        // It lives inside the inactive Finished panel, so the "menu" command finds no button until
        // that panel is shown.
        ButtonWith("Menu Button", finished.transform, gm.GoToMasterScene);

        // Every list gets eight entries, one per pass, in the same order. Each rank row holds its
        // own image and three texts: place, name and points.
        for (int i = 1; i <= 8; i++)
        {
            gm.playersText.Add(Text("Player " + i, canvas));
            gm.playerIcons.Add(Ui("Player Icon " + i, canvas).AddComponent<Image>());
            gm.playerArrows.Add((RectTransform)Ui("Player Arrow " + i, canvas, false).AddComponent<Image>().transform);
            GameObject rank = Ui("Rank " + i, finished.transform);
            rank.AddComponent<Image>();
            Text("Rank " + i + " Place", rank.transform);
            Text("Rank " + i + " Name", rank.transform);
            Text("Rank " + i + " Points", rank.transform);
            gm.endGameRanks.Add(rank);
        }

        gm.uiLoadingPanel = Ui("Loading Panel", canvas);
        gm.uiLoadingText = Text("Loading", gm.uiLoadingPanel.transform);
        // The loading panel covers the canvas until the generator raises its finished event.
        generator.eventGenerateFinishedPost.AddListener(() => gm.uiLoadingPanel.SetActive(false));
    }

    static GameObject BuildBall()
    {
        GameObject ball = new GameObject("PlayerBall");
        Rigidbody rb = ball.AddComponent<Rigidbody>();
        // Full joystick (force 2000) gives a top speed of 2000 / (mass * drag) = 20 units a second.
        rb.mass = 100f;
        rb.drag = 1f;
        // The collider and renderer sit on a child, so the ball's root holds only the Rigidbody.
        GameObject sphere = new GameObject("SphereCollider");
        sphere.transform.SetParent(ball.transform);
        sphere.AddComponent<SphereCollider>();
        sphere.AddComponent<MeshRenderer>().sharedMaterial = Mat("Ball", "Standard");
        return ball;
    }

    /// <summary>The hole: networked (PhotonView, PlayerManager) when it has a bot prefab to spawn.</summary>
    static GameObject BuildHole(string name, GameObject ball, GameObject botPrefab)
    {
        GameObject hole = new GameObject(name);
        if (botPrefab != null) hole.AddComponent<PhotonView>();
        PlayerController pc = hole.AddComponent<PlayerController>();
        // Past startMovementLevel a hole keeps the speed that startMovementMultiplier gives small ones.
        pc.movementMultiplier = 10f;
        // Scaled to its starting level, as updateSize scales it to each next one.
        hole.transform.localScale = Vector3.one * pc.playerLevel;
        // Kinematic and without gravity, the hole is moved only by code. The Rigidbody still lets
        // the trigger colliders on its children report contacts.
        Rigidbody rb = hole.AddComponent<Rigidbody>();
        rb.isKinematic = true;
        rb.useGravity = false;
        pc.playerBallPrefab = ball;
        pc.matAlive = Mat("HoleAlive", "Projector/Hole");
        pc.matDead = Mat("HoleDead", "Projector/Hole");

        GameObject projector = Child("Projector", hole);
        Projector holeProjector = projector.AddComponent<Projector>();
        holeProjector.material = pc.matAlive;
        // Matches the scale set above, so the drawn hole is as wide as the trigger sphere.
        holeProjector.orthographicSize = pc.playerLevel;

        pc.playerHoleSphere = Child("HoleSphere", hole);
        // Relies on Setup having named slot 8 "HoleTrigger" before the prefabs are built.
        pc.playerHoleSphere.layer = LayerMask.NameToLayer("HoleTrigger");
        SphereCollider sphere = pc.playerHoleSphere.AddComponent<SphereCollider>();
        sphere.isTrigger = true;
        // Radius 1 in local space grows with the hole's scale. At level 3 the world radius is 3, a
        // diameter of 6, which is the 2 × level that FoodManager.Fits compares food against.
        sphere.radius = 1f;
        pc.playerHoleSphere.AddComponent<HoleSphereTrigger>();

        GameObject boxObject = Child("HoleBox", hole);
        BoxCollider box = boxObject.AddComponent<BoxCollider>();
        box.isTrigger = true;
        // With centre y -3 and height 4, the box spans local y -5 to -1, a trigger under the
        // hole's surface.
        box.center = new Vector3(0, -3, 0);
        box.size = new Vector3(2, 4, 2);
        boxObject.AddComponent<HoleBoxTrigger>();

        pc.depthMaskSphere1 = Child("DepthMask1", hole);
        pc.depthMaskSphere1.AddComponent<MeshRenderer>().sharedMaterial = Mat("DepthMask", "DepthMask");
        pc.depthMaskSphere2 = Child("DepthMask2", hole);
        pc.depthMaskSphere2.AddComponent<MeshRenderer>().sharedMaterial = Mat("DepthMask", "DepthMask");
        pc.headPiece = Child("HeadPiece", hole);
        pc.headPiece.AddComponent<MeshRenderer>().sharedMaterial = Mat("Crown", "FoodVisible");
        // The crown starts hidden.
        pc.headPiece.SetActive(false);

        if (botPrefab != null)
        {
            PlayerManager pm = hole.AddComponent<PlayerManager>();
            pm.botPrefab = botPrefab;
            // Adding the manager to ObservedComponents makes its OnPhotonSerializeView send and
            // receive the hole's state.
            hole.GetComponent<PhotonView>().ObservedComponents.Add(pm);
        }
        return hole;
    }

    static GameObject Child(string name, GameObject parent)
    {
        GameObject go = new GameObject(name);
        // worldPositionStays false keeps the child at the parent's origin with unit local scale.
        go.transform.SetParent(parent.transform, false);
        return go;
    }

    /// <summary>Food sizes (x, y, z) a block draws from, small to big.</summary>
    static readonly Vector3[] FoodSizes =
    {
        new Vector3(1, 1, 1), new Vector3(1.5f, 2, 1.5f), new Vector3(2, 2, 2), new Vector3(3, 2, 3),
        new Vector3(4, 4, 4), new Vector3(6, 6, 6), new Vector3(9, 12, 9),
    };

    public static GameObject Food(string name, Vector3 size, Vector3 position, Transform parent)
    {
        GameObject food = new GameObject(name);
        food.transform.SetParent(parent);
        // The position is the food's base: lifting by half the height puts its bottom on it. A
        // piece 12 high at y 0 gets its centre at y 6.
        food.transform.localPosition = position + new Vector3(0, size.y / 2, 0);
        food.transform.localScale = size;
        food.layer = FoodManager.foodObjectLayer;
        // The BoxCollider is added before FoodShaderManager, whose Awake fetches it.
        food.AddComponent<BoxCollider>();
        food.AddComponent<Rigidbody>();
        food.AddComponent<MeshRenderer>().sharedMaterial = Mat("Food", "FoodVisible");
        food.AddComponent<FoodShaderManager>();
        return food;
    }

    /// <summary>The bundle "files" in the streaming assets folder and the build's manifest.</summary>
    static void BuildBundles()
    {
        Dictionary<string, Object> blocks = new Dictionary<string, Object>();
        string[] kinds = { "shops", "homes" };
        for (int w = 1; w <= 4; w++)
        {
            // h starts at w, so only w ≤ h pairs are built: 4 + 3 + 2 + 1 = 10 sizes, times two
            // kinds, gives 20 block prefabs.
            for (int h = w; h <= 4; h++)
            {
                foreach (string kind in kinds)
                {
                    string name = "block" + w + "x" + h + "_" + kind + "_a";
                    GameObject block = new GameObject(name);
                    // A few pieces on a diagonal through the block, sizes cycling with the block.
                    int pieces = 2 + w + h;
                    for (int i = 0; i < pieces; i++)
                    {
                        // Integer arithmetic, multiplied before dividing. For w = 1, h = 2 (5
                        // pieces) and i = 3: x = -4 - 36 / 5 = -11, and z = -4 - 96 / 5 = -23.
                        Vector3 at = new Vector3(-4 - i * (w * 20 - 8) / pieces, 0, -4 - i * (h * 20 - 8) / pieces);
                        // Both kinds have five letters, so shops and homes of one size get the
                        // same sizes. For w = 1, h = 2 and i = 0, (0 + 2 + 5) % 7 = 0 gives the 1
                        // × 1 × 1 piece.
                        Food("Food" + i, FoodSizes[(i + w * h + kind.Length) % FoodSizes.Length], at, block.transform);
                    }
                    // Keyed by asset path, the name the bundle's assets are loaded by.
                    blocks["Assets/City/Blocks/" + name + ".prefab"] = block;
                }
            }
        }
        Dictionary<string, Object> corners = new Dictionary<string, Object>();
        foreach (string way in new[] { "1way", "2way", "3way", "4way" })
        {
            corners["Assets/City/Corners/corner_" + way + "_a.prefab"] = Piece("corner_" + way + "_a");
        }
        Dictionary<string, Object> streets = new Dictionary<string, Object>
        {
            { "Assets/City/Streets/street_a.prefab", Piece("street_a") },
            { "Assets/City/Streets/street_b.prefab", Piece("street_b") },
        };
        string folder = Application.streamingAssetsPath;
        AssetBundle.Write(Path.Combine(folder, BundleNames[0]), blocks);
        AssetBundle.Write(Path.Combine(folder, BundleNames[1]), corners);
        AssetBundle.Write(Path.Combine(folder, BundleNames[2]), streets);
        // As in Unity's layout, the manifest bundle is named after the output folder and holds one
        // "AssetBundleManifest" that lists the three bundles.
        AssetBundle.Write(Path.Combine(folder, "StreamingAssets"), new Dictionary<string, Object> { { "AssetBundleManifest", new AssetBundleManifest(BundleNames) } });
    }

    /// <summary>
    /// Road pieces get only a renderer: no collider and no food.
    /// </summary>
    static GameObject Piece(string name)
    {
        GameObject piece = new GameObject(name);
        piece.AddComponent<MeshRenderer>().sharedMaterial = Mat("Road", "Standard");
        return piece;
    }
}
