// Stand-in for the game's client side (MessageHud, ZInput, Localization): plain state.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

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

/// <summary>The game's input layer: keys and the mouse through Unity's Input, named buttons bound to keys.</summary>
public static class ZInput
{
    /// <summary>The key each named button is bound to.</summary>
    public static readonly Dictionary<string, KeyCode> m_buttons = new Dictionary<string, KeyCode>
    {
        ["Forward"] = KeyCode.W,
        ["Backward"] = KeyCode.S,
        ["Left"] = KeyCode.A,
        ["Right"] = KeyCode.D,
        ["Jump"] = KeyCode.Space,
        ["Crouch"] = KeyCode.LeftControl,
        ["Run"] = KeyCode.LeftShift,
        ["Use"] = KeyCode.E,
        ["TabLeft"] = KeyCode.Q,
        ["TabRight"] = KeyCode.E
    };

    /// <summary>Stand-in: how far the mouse moved this frame (the host sets it).</summary>
    public static Vector2 m_mouseDelta;

    private static readonly Dictionary<string, int> _reset = new Dictionary<string, int>();

    public static Vector2 pointerPosition => Input.mousePosition;

    public static bool GetKey(KeyCode key, bool logWarning = true) => Input.GetKey(key);

    public static bool GetKeyDown(KeyCode key, bool logWarning = true) => Input.GetKeyDown(key);

    public static bool GetMouseButton(int button) => Input.GetMouseButton(button);

    public static bool GetMouseButtonDown(int button) => Input.GetMouseButtonDown(button);

    public static float GetMouseScrollWheel() => Input.mouseScrollDelta.y;

    public static Vector2 GetMouseDelta() => m_mouseDelta;

    public static bool GetButton(string name) => m_buttons.TryGetValue(name, out KeyCode key) && Input.GetKey(key) && !WasReset(name);

    public static bool GetButtonDown(string name) => m_buttons.TryGetValue(name, out KeyCode key) && Input.GetKeyDown(key) && !WasReset(name);

    /// <summary>The button counts as not pressed for the rest of this frame.</summary>
    public static void ResetButtonStatus(string name) => _reset[name] = Time.frameCount;

    private static bool WasReset(string name) => _reset.TryGetValue(name, out int frame) && frame == Time.frameCount;
}

/// <summary>Turns the game's $tokens into the player's language.</summary>
public class Localization
{
    public static Localization instance = new Localization();

    /// <summary>Stand-in: the language the player picked.</summary>
    public string m_language = "English";

    /// <summary>The words known, by token without its "$".</summary>
    public readonly Dictionary<string, string> m_translations = new Dictionary<string, string>();

    public string GetSelectedLanguage() => m_language;

    public void AddWord(string key, string text) => m_translations[key.TrimStart('$')] = text;

    /// <summary>Replaces each known $token of the text with its word; unknown tokens stay as they are.</summary>
    public string Localize(string text)
    {
        if (string.IsNullOrEmpty(text) || text.IndexOf('$') < 0) return text;
        return System.Text.RegularExpressions.Regex.Replace(text, "\\$([A-Za-z0-9_]+)",
            match => m_translations.TryGetValue(match.Groups[1].Value, out string word) ? word : match.Value);
    }
}

/// <summary>Turns input into the local player's movement; here only its settings.</summary>
public class PlayerController : MonoBehaviour
{
    /// <summary>The mouse sensitivity setting.</summary>
    public static float m_mouseSens = 1f;
}
