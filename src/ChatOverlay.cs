using System;
using UnityEngine;

/// <summary>
/// The alliance chat.
/// </summary>
public class ChatOverlay : MonoBehaviour
{
    public static ChatOverlay Instance { get; private set; }

    private void Awake()
    {
        Instance = this;
    }

    /// <summary>
    /// Shows the alliance's latest chat messages.
    /// </summary>
    public void UpdateWindow()
    {
        throw new NotImplementedException();
    }
}
