using UnityEngine;

/// <summary>
/// The colour the local player picked.
/// </summary>
public class PlayerColorSettings : MonoBehaviour
{
    public Color selected = Color.white;
}
