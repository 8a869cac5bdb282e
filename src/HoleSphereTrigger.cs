/*
 * Makes a sphere trigger on a player's hole decide what falls in and who gets eaten. Standing food
 * that FoodManager says fits is switched to the falling layer, and falling food that fits gets low
 * drag and is handed to the parent PlayerController to be pulled in. When food leaves the sphere
 * it goes back to standing with normal drag. When two hole spheres overlap, their level-scaled
 * radii are compared, and the smaller player dies once it is fully inside the larger one. No
 * handler acts while the parent controller is missing or dead.
 */
using Photon;
using UnityEngine;
using UnityEngine.SceneManagement;

public class HoleSphereTrigger : MonoBehaviour
{
    /// <summary>
    /// Taken from the parent in Start and stays null without a parent, which turns every trigger
    /// handler into a no-op.
    /// </summary>
    private PlayerController playerController;
    private int holeTriggerLayer;
    private SphereCollider mySphereCollider;
    // Used to multiple with player radius to determine how
    // much points you get for eating a player
    public float playerKillPointsMultiplier = 2.0f;

    void Start()
    {
        // Layer index used in OnTriggerStay to tell another player's hole sphere apart from food.
        holeTriggerLayer = LayerMask.NameToLayer("HoleTrigger");
        if (transform.parent != null)
        {
            playerController = transform.parent.GetComponent<PlayerController>();
        }
        mySphereCollider = GetComponent<SphereCollider>();
    }

    // Update is called once per frame
    void Update()
    {

    }


    void OnTriggerEnter(Collider other)
    {
        if (playerController == null || !playerController.isAlive)
        {
            return;
        }
        // Only if the FoodManager determines its a standing food piece
        // then we allow the food to fall.
        if (FoodManager.IsStandingFoodLayer(other.gameObject.layer))
        {
            BoxCollider boxCollider = other.GetComponent<BoxCollider>();
            if (FoodManager.CheckFitsInHole(playerController, boxCollider))
            {
                other.gameObject.layer = FoodManager.TransitionToFallingFoodLayer(other.gameObject.layer);
            }
        }
    }

    void OnTriggerStay(Collider other)
    {
        if (playerController == null || !playerController.isAlive)
        {
            return;
        }

        if (other.gameObject.layer == holeTriggerLayer)
        {

            SphereCollider otherSphereCollider = other.GetComponent<SphereCollider>();
            HoleSphereTrigger otherHoleSphereTrigger = otherSphereCollider.GetComponent<HoleSphereTrigger>();
            // Effective radius is the collider radius times the player level, e.g. radius 0.5 at
            // level 3 gives 1.5.
            float myRadius = mySphereCollider.radius * playerController.playerLevel;
            float otherRadius = otherSphereCollider.radius * otherHoleSphereTrigger.playerController.playerLevel;

            // Each sphere runs this for its own player, so only the smaller side acts and kills
            // itself; equal radii eat nobody.
            if (otherRadius > myRadius)
            {
                float radiusDiff = otherRadius - myRadius;
                float distance = Vector3.Distance(other.gameObject.transform.position, transform.position);

                // Only activate eat once your fully inside
                if (distance < radiusDiff)
                {
                    // Example: other 2.0, mine 1.5, difference 0.5; the centres must be closer
                    // than 0.5, so this sphere lies wholly inside the other.
                    playerController.KillPlayer();
                    otherHoleSphereTrigger.playerController.eventEatFoodPlayer.Invoke();
                    // The eater scores this player's radius times the multiplier, e.g. 1.5 * 2 = 3
                    // points.
                    otherHoleSphereTrigger.playerController.AddPoints(myRadius * playerKillPointsMultiplier);
                }
            }
            // Returning here keeps a hole sphere from going through the food handling below.
            return;
        }

        // Food must have both a Rigidbody and a BoxCollider; other colliders are ignored.
        Rigidbody otherRigidBody = other.GetComponent<Rigidbody>();
        if (otherRigidBody == null)
        {
            return;
        }

        BoxCollider otherBoxCollider = other.GetComponent<BoxCollider>();
        if (otherBoxCollider == null)
        {
            return;
        }

        if (FoodManager.IsStandingFoodLayer(otherBoxCollider.gameObject.layer))
        {
            // Remove targetFood on eat
            if (other == playerController.targetFood)
            {
                playerController.targetFood = null;
            }
            // Set whenever standing food overlaps, even food too big to fit.
            playerController.isEating = true;
            // In case we're standing on food we should drop onto when it fits
            if (FoodManager.CheckFitsInHole(playerController, otherBoxCollider))
            {
                // The layer check below reads the new layer, so fitting food can start being
                // pulled in during this same call.
                other.gameObject.layer = FoodManager.TransitionToFallingFoodLayer(other.gameObject.layer);
            }
        }

        // Already falling, and should fall in.
        if (FoodManager.IsFallingFoodLayer(otherBoxCollider.gameObject.layer))
        {
            playerController.isEating = true;
            if (FoodManager.CheckFitsInHole(playerController, otherBoxCollider))
            {
                // Remove targetFood on eat
                if (other == playerController.targetFood)
                {
                    playerController.targetFood = null;
                }
                // Low drag lets the food drop quickly; OnTriggerExit puts drag back to 1.0.
                otherRigidBody.drag = 0.1f;
                otherRigidBody.angularDrag = 0.1f;
                playerController.vacuumIntoHole(otherRigidBody);
            }
        }
    }

    void OnTriggerExit(Collider other)
    {
        if (playerController == null || !playerController.isAlive)
        {
            return;
        }

        Rigidbody otherRigidBody = other.GetComponent<Rigidbody>();
        if (otherRigidBody == null)
        {
            return;
        }

        if (FoodManager.IsFallingFoodLayer(other.gameObject.layer))
        {
            otherRigidBody.drag = 1.0f;
            otherRigidBody.angularDrag = 1.0f;
            // Food that leaves the sphere while falling returns to standing, so it can rest on the
            // ground again.
            other.gameObject.layer = FoodManager.TransitionToStandingFoodLayer(other.gameObject.layer);
        }
    }
}
