using UnityEngine;

/// <summary>
/// A block waiting in the dock for a player to place it.
/// </summary>
public class Block : MonoBehaviour
{
    public BlockShape shape;
}
