using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// The food rules: which layers are food, whether a piece fits a hole, and the points it gives.
/// Map food and spat ("vomit") food each have a standing and a falling layer.
/// </summary>
public static class FoodManager
{
    public static int foodObjectLayer { get { return LayerMask.NameToLayer("FoodObject"); } }
    public static int foodObjectFallingLayer { get { return LayerMask.NameToLayer("FoodObjectFalling"); } }
    public static int foodVomitLayer { get { return LayerMask.NameToLayer("FoodVomit"); } }
    public static int foodVomitFallingLayer { get { return LayerMask.NameToLayer("FoodVomitFalling"); } }

    /// <summary>
    /// One inactive copy of a food piece per whole-number volume, smallest first.
    /// </summary>
    public static SortedList<int, GameObject> foodItems = new SortedList<int, GameObject>();
    public static int minFoodVomitIndex = 0;
    public static int maxFoodVomitIndex = 0;

    public static bool IsStandingFoodLayer(int layer)
    {
        return layer == foodObjectLayer || layer == foodVomitLayer;
    }

    public static bool IsFallingFoodLayer(int layer)
    {
        return layer == foodObjectFallingLayer || layer == foodVomitFallingLayer;
    }

    public static bool IsAnyFoodLayer(int layer)
    {
        return IsStandingFoodLayer(layer) || IsFallingFoodLayer(layer);
    }

    public static int TransitionToFallingFoodLayer(int layer)
    {
        if (layer == foodObjectLayer) return foodObjectFallingLayer;
        if (layer == foodVomitLayer) return foodVomitFallingLayer;
        return layer;
    }

    public static int TransitionToStandingFoodLayer(int layer)
    {
        if (layer == foodObjectFallingLayer) return foodObjectLayer;
        if (layer == foodVomitFallingLayer) return foodVomitLayer;
        return layer;
    }

    static float LargestSide(BoxCollider box)
    {
        Vector3 size = box.bounds.size;
        return Mathf.Max(size.x, size.z);
    }

    /// <summary>
    /// The hole's diameter is twice its level.
    /// </summary>
    static bool Fits(PlayerController player, BoxCollider box, float level)
    {
        return LargestSide(box) < level * 2 * player.fitHoleBoundsMultiplier;
    }

    public static bool CheckFitsInHole(PlayerController player, BoxCollider box)
    {
        return Fits(player, box, player.playerLevel);
    }

    public static void CalculateFoodPoints(PlayerController player, Collider collider)
    {
        // Food that drops through a box with no player scores nothing.
        if (player == null)
        {
            return;
        }

        BoxCollider box = collider.GetComponent<BoxCollider>();
        Vector3 size = box.bounds.size;
        float points = size.x * size.y * size.z;
        float sizeRatio = LargestSide(box) / (player.playerLevel * 2);
        int layer = collider.gameObject.layer;

        if (layer == foodVomitLayer || layer == foodVomitFallingLayer)
        {
            points *= player.vomitEatPointsMultiplier;
            player.eventEatVomitAny.Invoke();
            InvokeBySize(sizeRatio, player.eventEatVomitSmall, player.eventEatVomitMedium, player.eventEatVomitBig);
        }
        else
        {
            player.eventEatFoodAny.Invoke();
            InvokeBySize(sizeRatio, player.eventEatFoodSmall, player.eventEatFoodMedium, player.eventEatFoodBig);
        }

        player.AddPoints(points);

        // Counted once per piece, the first time it scores for this player.
        GameObject food = collider.gameObject;
        if (!player.foodEatenMap.ContainsKey(food.GetInstanceID()))
        {
            player.foodEatenMap.Add(food.GetInstanceID(), food);
            player.foodEatenList.Enqueue(food);
            if (GameManager.Instance != null)
            {
                GameManager.Instance.foodEaten++;
            }
        }
    }

    static void InvokeBySize(float sizeRatio, UnityEngine.Events.UnityEvent small, UnityEngine.Events.UnityEvent medium, UnityEngine.Events.UnityEvent big)
    {
        if (sizeRatio < 1f / 3f)
        {
            small.Invoke();
        }
        else if (sizeRatio < 2f / 3f)
        {
            medium.Invoke();
        }
        else
        {
            big.Invoke();
        }
    }

    /// <summary>
    /// A hole spits the items it could eat at its target level: indexes 0 up to one past the last
    /// that fits.
    /// </summary>
    public static void CalculateFoodVomitItemRange(PlayerController player)
    {
        minFoodVomitIndex = 0;
        maxFoodVomitIndex = 0;
        for (int i = 0; i < foodItems.Count; i++)
        {
            if (Fits(player, foodItems.Values[i].GetComponent<BoxCollider>(), player.targetPlayerLevel))
            {
                maxFoodVomitIndex = i + 1;
            }
        }
    }
}
