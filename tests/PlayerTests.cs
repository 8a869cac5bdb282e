/*
 * Drives the local hole in offline and online cities and checks how the joystick and the ball move
 * it, how food fits, falls and scores, how points set its level and the camera height, spitting
 * food, being killed by a bigger hole, the bots, and what online copies send and receive. Each
 * test starts a fresh launcher through Play.Playing or Play.City and then uses Program.Command or
 * sets fields and calls methods directly.
 */
using System.Linq;
using UnityEngine;
using Xunit;

public class PlayerTests
{
    /// <summary>
    /// The volume of the collider's world bounds, the amount eaten food is scored by.
    /// </summary>
    static float Volume(BoxCollider box)
    {
        Vector3 size = box.bounds.size;
        return size.x * size.y * size.z;
    }

    [Fact]
    public void JoystickSteersTheHoleBySpeedOfLevelAndTheCameraFollows()
    {
        PlayerController pc = Play.Playing("timetrial");
        float x = pc.transform.position.x;
        // right holds the joystick until stop; one second moves the target about ten units.
        Program.Command("right");
        Play.Seconds(1);
        Program.Command("stop");
        Assert.InRange(pc.targetPosition.x - x, 9f, 11f);
        Play.Frames(1);
        Vector3 camera = Camera.main.transform.position;
        Assert.Equal(pc.transform.position.x, camera.x, 3);
        // The camera sits above the hole at 10 plus 5 per level: 20 at level 2, 30 at level 4.
        Assert.Equal(10f + 5f * pc.targetPlayerLevel, camera.y, 3);

        // A hole grown past startMovementLevel still follows the joystick.
        while (pc.targetPlayerLevel <= pc.startMovementLevel) pc.AddPoints(pc.nextLevelPoints - pc.totalPoints);
        x = pc.targetPosition.x;
        Program.Command("left");
        Play.Seconds(1);
        // The loop above adds exactly the points missing to each next threshold until the level
        // passes startMovementLevel, and the hole still covers about ten units a second.
        Assert.InRange(x - pc.targetPosition.x, 9f, 11f);
    }

    [Fact]
    public void FoodThatFitsFallsInScoresItsVolumeAndIsDestroyedDeepDownWhileBigFoodStands()
    {
        PlayerController pc = Play.Playing("timetrial");
        // The nearest food too big to fit; four seconds over it leave it standing above ground on
        // the standing layer.
        FoodShaderManager big = Play.NearestFood(pc, false);
        Play.Steer(pc, () => big.transform.position, () => false, 240);
        Assert.True(big.transform.position.y > 0);
        Assert.Equal(FoodManager.foodObjectLayer, big.gameObject.layer);

        // With points zeroed, any gain comes from this one piece, which scores its own volume.
        pc.totalPoints = 0;
        FoodShaderManager food = Play.NearestFood(pc, true);
        float volume = Volume(food.boxCollider);
        Assert.True(Play.Steer(pc, () => food.transform.position, () => pc.totalPoints > 0));
        Assert.Equal(volume, pc.totalPoints, 3);
        Play.Frames(1);
        // The piece is destroyed only after sinking below minDestroyDepth, and the list of food
        // being eaten is empty again.
        Assert.True(food == null);
        Assert.True(food.transform.position.y < pc.minDestroyDepth);
        Assert.Empty(pc.foodEatenList);
    }

    [Fact]
    public void PointsLevelTheHoleUpAndLosingPointsLevelsItDownThroughSeveralThresholds()
    {
        PlayerController pc = Play.Playing("timetrial");
        FollowPlayer camera = Camera.main.GetComponent<FollowPlayer>();
        int levelsUp = 0;
        pc.eventLevelUp.AddListener(() => levelsUp++);
        // Half a point short of the threshold gives no level up; the missing half lifts the target
        // level to 4 and the camera to 30 at once.
        pc.AddPoints(pc.nextLevelPoints - 0.5f);
        Assert.Equal(0, levelsUp);
        pc.AddPoints(0.5f);
        Assert.Equal(4f, pc.targetPlayerLevel);
        Assert.Equal(30f, camera.cameraHeight);
        // The shown level and the scale catch up within 1.2 seconds.
        Play.Seconds(1.2f);
        Assert.Equal(4f, pc.playerLevel);
        Assert.Equal(4f, pc.transform.localScale.x);
        // The share of the current level's point range reached: 45 points between thresholds 40
        // and 60 gives 0.25.
        Assert.Equal((pc.totalPoints - pc.prevLevelPoints) / (pc.nextLevelPoints - pc.prevLevelPoints), pc.nextLevelPercent, 3);

        pc.AddPoints(pc.nextLevelPoints);
        pc.AddPoints(pc.nextLevelPoints);
        Assert.Equal(8f, pc.targetPlayerLevel);
        // Dropping to one point falls through several thresholds in one call, back to level 2 and
        // height 20.
        pc.RemovePoints(pc.totalPoints - 1);
        Assert.Equal(2f, pc.targetPlayerLevel);
        Assert.Equal(20f, camera.cameraHeight);
    }

    [Fact]
    public void FireSpitsAFittingPieceForPointsWorthMoreToItsEaterAndIsRefusedAtItsCost()
    {
        PlayerController pc = Play.Playing("timetrial");
        pc.AddPoints(25);
        int pieces = GameManager.Instance.totalFoodCount;
        int spat = 0, eatenSpat = 0;
        pc.eventVomit.AddListener(() => spat++);
        pc.eventEatVomitAny.AddListener(() => eatenSpat++);
        // Seeding, drawing and reseeding makes the game's own draw inside fire pick the same index
        // the test drew.
        Random.InitState(1);
        int index = Random.Range(FoodManager.minFoodVomitIndex, FoodManager.maxFoodVomitIndex);
        Random.InitState(1);
        Program.Command("fire");
        Play.Frames(2);
        // The spit costs the piece's size key, raised to minFoodSize when smaller, times
        // vomitSpitPointsMultiplier; the new piece adds one to the food count and fits the hole.
        float cost = Mathf.Max(FoodManager.foodItems.Keys[index], pc.minFoodSize) * pc.vomitSpitPointsMultiplier;
        Assert.Equal(1, spat);
        Assert.Equal(25f - cost, pc.totalPoints, 3);
        Assert.Equal(pieces + 1, GameManager.Instance.totalFoodCount);
        Assert.True(FoodManager.CheckFitsInHole(pc, FoodManager.foodItems.Values[index].GetComponent<BoxCollider>()));

        // It flies up, drops back into the hole and scores ten times its volume.
        float before = pc.totalPoints;
        // Within ten seconds the piece falls back in and scores its size key times
        // vomitEatPointsMultiplier.
        Assert.True(Play.Until(() => eatenSpat > 0, 600));
        Assert.Equal(before + FoodManager.foodItems.Keys[index] * pc.vomitEatPointsMultiplier, pc.totalPoints, 0);

        // With points equal to the smallest possible cost, the spit is refused and its event
        // doesn't fire again.
        pc.totalPoints = pc.minFoodSize * pc.vomitSpitPointsMultiplier;
        pc.FireFoodVomit(0);
        Assert.Equal(1, spat);
    }

    [Fact]
    public void AHoleInsideABiggerOneDiesSpillsItsFoodAndRevivesAfterFourSeconds()
    {
        PlayerController pc = Play.Playing("bots");
        pc.AddPoints(30);
        Play.Seconds(1.2f);
        int points = (int)pc.totalPoints;
        PlayerController bot = PlayerManager.LocalPlayerInstance.bots[0];
        float botPoints = bot.totalPoints;
        int killed = 0;
        // Food present before the kill, so anything new afterwards is the spill.
        var before = new System.Collections.Generic.HashSet<FoodShaderManager>(Object.FindObjectsOfType<FoodShaderManager>());
        pc.eventKilledMe.AddListener(() => killed++);
        // A level-12 bot moved onto the hole kills it within three frames and gains at least two
        // points per level of the victim.
        bot.playerLevel = bot.targetPlayerLevel = 12;
        bot.transform.localScale = Vector3.one * 12;
        bot.targetPosition = pc.transform.position;
        Play.Frames(3);
        Assert.False(pc.isAlive);
        Assert.Equal(1, killed);
        Assert.True(bot.totalPoints >= botPoints + pc.playerLevel * 2);

        // The spill starts with the smallest item and adds up to the hole's points.
        bot.targetPosition = bot.transform.position = pc.transform.position + new Vector3(200, 0, 0);
        // Moved 200 units away, the bot can't eat the spill during this second.
        Play.Seconds(1);
        var spilled = Object.FindObjectsOfType<FoodShaderManager>().Where(f => !before.Contains(f)).Select(f => (int)System.Math.Round(Volume(f.boxCollider))).ToList();
        Assert.Equal(FoodManager.foodItems.Keys[0], spilled.Min());
        // Spilling stops once the volumes reach the hole's points, so the sum overshoots by at
        // most the largest piece.
        Assert.InRange(spilled.Sum(), points, points + spilled.Max());

        // About 4.2 seconds after the kill the hole is alive again.
        Play.Seconds(3.2f);
        Assert.True(pc.isAlive);
    }

    [Fact]
    public void BallModeRollsTheBallByForceAndFireDropsItBackIntoAHole()
    {
        PlayerController pc = Play.Playing("timetrial");
        // The ball command swaps the hole for a ball and hides the hole sphere.
        Program.Command("ball");
        Assert.Equal(PlayerController.PlayerMode.Ball, pc.playerMode);
        Assert.False(pc.playerHoleSphere.activeSelf);
        Play.Seconds(1.5f);
        float x = pc.ballRigidbody.position.x;
        Program.Command("right");
        Play.Seconds(0.5f);
        Program.Command("stop");
        // Half a second of force rolls the ball more than one unit, and the target position
        // follows it.
        Assert.True(pc.ballRigidbody.position.x > x + 1);
        Assert.Equal(pc.ballRigidbody.position.x, pc.targetPosition.x);
        // fire turns it back into a hole where the ball stands.
        Program.Command("fire");
        Play.Frames(1);
        Assert.Equal(PlayerController.PlayerMode.Hole, pc.playerMode);
        Assert.True(pc.playerHoleSphere.activeSelf);
        Assert.Equal(pc.ballRigidbody.position.x, pc.transform.position.x, 3);
    }

    [Fact]
    public void BotsJoinPickFoodThatFitsThroughTheQuadTreeAndGrow()
    {
        PlayerController pc = Play.Playing("bots");
        var bots = PlayerManager.LocalPlayerInstance.bots;
        // Seven bots join, none of them white.
        Assert.Equal(7, bots.Count);
        Assert.All(bots, b => Assert.True(b.isBot && b.playerColor != Color.white));
        // Within 30 seconds some bot grows past level 2, and every food a bot targets fits it.
        Assert.True(Play.Until(() => bots.Any(b => b.targetPlayerLevel > 2), 1800));
        Assert.All(bots.Where(b => b.targetFood != null), b => Assert.True(FoodManager.CheckFitsInHole(b, b.targetFood.boxCollider)));
    }

    [Fact]
    public void OnlineCopiesFollowTheOwnersPositionAliveStatePointsAndLevel()
    {
        PlayerController pc = Play.City("online");
        PhotonPlayer amy = PhotonCloud.AddRemotePlayer("Amy");
        PlayerController copy = PhotonCloud.InstantiateRemote(amy, "PhotonPlayer", Vector3.zero).GetComponent<PlayerController>();
        Play.Frames(1);
        Assert.False(copy.IsMine());
        Assert.True(Play.Until(() => GameManager.Instance.gameState == GameManager.GameState.Playing));

        // What the local owner sends is what a copy of it elsewhere reads.
        pc.AddPoints(3);
        // The view sends target position, alive, points, level and ready, in that order.
        Assert.Equal(new object[] { pc.targetPosition, true, 3f, 2f, false }, pc.GetComponent<PhotonView>().Serialize());

        // A copy takes what it receives: a second later it stands at x 6, dead with its depth mask
        // hidden, at 40 points and level 4, marked ready.
        copy.GetComponent<PhotonView>().Deserialize(new object[] { new Vector3(6, 0, 8), false, 40f, 4f, true });
        Play.Seconds(1);
        Assert.Equal(6f, copy.transform.position.x, 1);
        Assert.Equal(0.6f, copy.movementVelocity.x, 1);
        Assert.False(copy.isAlive);
        Assert.False(copy.depthMaskSphere1.activeSelf);
        Assert.Equal(40f, copy.totalPoints);
        Assert.Equal(4f, copy.playerLevel, 2);
        Assert.True(copy.playerManager.playerRank.ready);
    }

    [Fact]
    public void FoodRulesFitLayersAndPoints()
    {
        PlayerController pc = Play.Playing("timetrial");
        int standing = FoodManager.foodObjectLayer, vomit = FoodManager.foodVomitLayer;
        // A vomit piece that falls and stands again is back on the vomit layer; layer 0 is no food
        // and transitions leave it unchanged.
        Assert.Equal(vomit, FoodManager.TransitionToStandingFoodLayer(FoodManager.TransitionToFallingFoodLayer(vomit)));
        Assert.True(FoodManager.IsFallingFoodLayer(FoodManager.TransitionToFallingFoodLayer(standing)));
        Assert.Equal(0, FoodManager.TransitionToFallingFoodLayer(0));
        Assert.False(FoodManager.IsAnyFoodLayer(0));

        // Made with 3.5, 1, 2 the piece fits the hole; rescaled to 2, 1, 3.6 it doesn't.
        GameObject piece = Game.Food("Piece", new Vector3(3.5f, 1, 2), new Vector3(500, 0, 500), null);
        BoxCollider box = piece.GetComponent<BoxCollider>();
        Assert.True(FoodManager.CheckFitsInHole(pc, box));
        piece.transform.localScale = new Vector3(2, 1, 3.6f);
        Assert.False(FoodManager.CheckFitsInHole(pc, box));

        int small = 0, big = 0;
        pc.eventEatFoodSmall.AddListener(() => small++);
        pc.eventEatVomitBig.AddListener(() => big++);
        pc.totalPoints = 0;
        int eaten = GameManager.Instance.foodEaten;
        piece.transform.localScale = new Vector3(1, 2, 1);
        // The two calls for pc score 2 points each and fire two small-food events, yet the piece
        // is listed once and foodEaten rises once over all three calls.
        FoodManager.CalculateFoodPoints(pc, box);
        FoodManager.CalculateFoodPoints(pc, box);
        FoodManager.CalculateFoodPoints(null, box);
        Assert.Equal(4f, pc.totalPoints, 3);
        Assert.Equal(2, small);
        Assert.Single(pc.foodEatenList);
        Assert.Equal(eaten + 1, GameManager.Instance.foodEaten);

        piece.layer = vomit;
        piece.transform.localScale = new Vector3(3, 1, 1);
        // On the vomit layer a piece of volume 3 scores 3 times vomitEatPointsMultiplier and fires
        // the big vomit event.
        FoodManager.CalculateFoodPoints(pc, box);
        Assert.Equal(4f + 3f * pc.vomitEatPointsMultiplier, pc.totalPoints, 3);
        Assert.Equal(1, big);
    }
}
