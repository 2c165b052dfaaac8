using UnityEngine;

/// <summary>
/// The game's mode, set in the scene.
/// </summary>
public class GameManager : MonoBehaviour
{
    public bool isManualPlayMode; // A person places the blocks; BlockBlastAgent is not told of new sets
}
