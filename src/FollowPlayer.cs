using UnityEngine;

/// <summary>
/// On the main camera: stays above the followed hole, higher as the hole grows.
/// </summary>
public class FollowPlayer : MonoBehaviour
{
    public PlayerController playerController;
    public Shader foodTransparentShader;
    public Shader foodVisibleShader;
    public float baseHeight = 10f;
    public float heightPerLevel = 5f;
    public float cameraHeight = 0f;

    public void UpdateCameraHeight()
    {
        cameraHeight = baseHeight + heightPerLevel * playerController.targetPlayerLevel;
    }

    void LateUpdate()
    {
        if (playerController == null)
        {
            return;
        }
        if (cameraHeight == 0f)
        {
            UpdateCameraHeight();
        }
        transform.position = playerController.transform.position + Vector3.up * cameraHeight;
    }
}
