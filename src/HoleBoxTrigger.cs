/*
 * When a rigidbody on a food layer leaves this trigger, it gets drag, moves to a standing-food
 * layer via FoodManager, and is scored for the parent's PlayerController.
 */
using UnityEngine;

public class HoleBoxTrigger : MonoBehaviour {
    PlayerController playerController;
    // Use this for initialization
    void Start () {
        // Without a parent, playerController stays null and is passed as null to
        // CalculateFoodPoints.
        if (transform.parent != null)
        playerController = transform.parent.GetComponent<PlayerController>();
    }
	
	// Update is called once per frame
	void Update ()
	{
	}

    void OnTriggerExit(Collider other)
    {
        var rigidbody = other.GetComponent<Rigidbody>();

        if (rigidbody == null)
        {
            return;
        }

        if (FoodManager.IsAnyFoodLayer(other.gameObject.layer))
        {
            rigidbody.drag = 1f;
            rigidbody.angularDrag = 0f;
            other.gameObject.layer = FoodManager.TransitionToStandingFoodLayer(other.gameObject.layer);

            FoodManager.CalculateFoodPoints(playerController, other);
        }
    }
}
