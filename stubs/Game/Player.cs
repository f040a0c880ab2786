// Stand-in for the game's player and HUD messages (Character, Humanoid, Player, MessageHud): plain state, messages recorded.
using System.Collections.Generic;
using UnityEngine;

public class Character : MonoBehaviour
{
    public string m_name = "";

    public virtual bool IsDead() => false;
}

public class Humanoid : Character
{
}

public class Player : Humanoid
{
    public static Player m_localPlayer;

    /// <summary>Stand-in: the messages shown to this player, in order.</summary>
    public readonly List<(MessageHud.MessageType Type, string Text)> Messages = new List<(MessageHud.MessageType, string)>();

    private void Awake()
    {
        if (m_localPlayer == null) m_localPlayer = this;
    }

    private void OnDestroy()
    {
        if (m_localPlayer == this) m_localPlayer = null;
    }

    public void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null, bool flash = false)
    {
        Messages.Add((type, msg));
        MessageHud.instance?.ShowMessage(type, msg, amount, icon);
    }
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType
    {
        TopLeft = 1,
        Center = 2
    }

    public static MessageHud instance;

    /// <summary>Stand-in: the messages shown, in order.</summary>
    public readonly List<(MessageType Type, string Text)> Shown = new List<(MessageType, string)>();

    private void Awake()
    {
        instance = this;
    }

    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null, bool flash = false, bool fade = false)
    {
        Shown.Add((type, text));
    }
}
