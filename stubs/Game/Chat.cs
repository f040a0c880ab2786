// Stand-in for the game's console and chat (Terminal with its commands, Chat, Console, Talker, UserInfo, TextInput): lines and commands kept as plain state.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;

public class Talker : MonoBehaviour
{
    public enum Type
    {
        Whisper,
        Normal,
        Shout,
        Ping
    }
}

/// <summary>Who wrote a chat line.</summary>
public class UserInfo
{
    public string Name = "";
    public Splatform.PlatformUserID UserId;

    /// <summary>The local player: the profile's name and this machine's platform user.</summary>
    public static UserInfo GetLocalUser()
    {
        PlayerProfile profile = Game.instance == null ? null : Game.instance.GetPlayerProfile();
        return new UserInfo
        {
            Name = profile != null ? profile.GetName() : Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerName() : "",
            UserId = Splatform.PlatformManager.DistributionPlatform.LocalUser.PlatformUserID
        };
    }
}

/// <summary>The console's text window: its lines and the commands it knows.</summary>
public class Terminal : MonoBehaviour
{
    public class ConsoleEventArgs
    {
        public ConsoleEventArgs(string line, Terminal context)
        {
            FullLine = line ?? "";
            Args = FullLine.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            Context = context;
        }

        public string FullLine { get; }

        /// <summary>The words of the line, the command first.</summary>
        public string[] Args { get; }

        public Terminal Context { get; }

        public int Length => Args.Length;

        /// <summary>Everything after the command.</summary>
        public string ArgsAll
        {
            get
            {
                int space = FullLine.TrimStart().IndexOf(' ');
                return space < 0 ? "" : FullLine.TrimStart().Substring(space + 1).Trim();
            }
        }

    }

    public delegate void ConsoleEvent(ConsoleEventArgs args);

    /// <summary>A command of the console and the chat, known by its name once made.</summary>
    public class ConsoleCommand
    {
        public string Command;
        public string Description;
        public bool IsCheat;
        private readonly ConsoleEvent m_action;

        public ConsoleCommand(string command, string description, ConsoleEvent action, bool isCheat = false)
        {
            Command = command.ToLowerInvariant();
            Description = description;
            IsCheat = isCheat;
            m_action = action;
            commands[Command] = this;
        }

        public void RunAction(ConsoleEventArgs args) => m_action?.Invoke(args);
    }

    public static readonly Dictionary<string, ConsoleCommand> commands = new Dictionary<string, ConsoleCommand>(StringComparer.OrdinalIgnoreCase);

    /// <summary>The lines shown, oldest first.</summary>
    public readonly List<string> m_chatBuffer = new List<string>();

    public int m_maxLines = 200;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddString(string text)
    {
        m_chatBuffer.Add(text);
        while (m_chatBuffer.Count > m_maxLines) m_chatBuffer.RemoveAt(0);
        UpdateChat();
    }

    /// <summary>Shows the buffer (in the chat's output text).</summary>
    protected virtual void UpdateChat()
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddString(Splatform.PlatformUserID user, string text, Talker.Type type, bool timestamp = false) =>
        AddLine(NameOf(user), text, type, timestamp);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddString(string user, string text, Talker.Type type, bool timestamp = false) =>
        AddLine(user, text, type, timestamp);

    /// <summary>A player's line: the name in orange, then the text in its type's colour; shouts upper-cased, whispers lower-cased.</summary>
    private void AddLine(string user, string text, Talker.Type type, bool timestamp)
    {
        Color color = type == Talker.Type.Shout ? Color.yellow : type == Talker.Type.Whisper ? new Color(1f, 1f, 1f, 0.75f) : Color.white;
        text = type == Talker.Type.Shout ? (text ?? "").ToUpper() : type == Talker.Type.Whisper ? (text ?? "").ToLowerInvariant() : text ?? "";
        string line = "<color=orange>" + user + "</color>: <color=#" + ColorUtility.ToHtmlStringRGBA(color) + ">" + text + "</color>";
        AddString(timestamp ? "[" + DateTime.Now.ToString("HH:mm:ss") + "] " + line : line);
    }

    /// <summary>Runs a console line ("name args…"); false when no such command is known.</summary>
    public bool TryRunCommand(string text, bool silentFail = false, bool skipAllowedCheck = false)
    {
        var args = new ConsoleEventArgs(text, this);
        if (args.Length == 0 || !commands.TryGetValue(args.Args[0], out ConsoleCommand command))
        {
            if (!silentFail) AddString("Unknown command " + text);
            return false;
        }
        command.RunAction(args);
        return true;
    }

    private static string NameOf(Splatform.PlatformUserID user)
    {
        if (ZNet.instance != null)
        {
            foreach (ZNet.PlayerInfo info in ZNet.instance.GetPlayerList())
            {
                if (info.m_userInfo.m_id == user) return info.m_name;
            }
        }
        return user.ToString();
    }
}

public class Chat : Terminal
{
    /// <summary>A text over a speaker's head, or at the place it was said.</summary>
    public class WorldTextInstance
    {
        public UserInfo m_userInfo;
        public long m_talkerID;
        public GameObject m_go;
        public Vector3 m_position;
        public float m_timer;
        public GameObject m_gui;
        public Talker.Type m_type;
        public string m_name = "";
        public string m_text = "";
    }

    public static Chat instance;

    public RectTransform m_chatWindow;
    public TMP_InputField m_input;
    public TextMeshProUGUI m_output;
    public float m_hideDelay = 10f;
    public float m_hideTimer = 10f;
    public float m_worldTextTTL = 5f;
    public bool m_wasFocused;

    /// <summary>Stand-in: the lines this player sent, with their type.</summary>
    public readonly List<(Talker.Type Type, string Text)> Sent = new List<(Talker.Type, string)>();

    private readonly List<WorldTextInstance> m_worldTexts = new List<WorldTextInstance>();
    private ZRoutedRpc _registered;

    public List<WorldTextInstance> WorldTexts => m_worldTexts;

    private void Awake()
    {
        instance = this;
        m_chatWindow = new GameObject("Chat", typeof(RectTransform)).GetComponent<RectTransform>();
        m_chatWindow.SetParent(transform, false);
        var output = new GameObject("Output", typeof(RectTransform));
        output.transform.SetParent(m_chatWindow, false);
        m_output = output.AddComponent<TextMeshProUGUI>();
        var input = new GameObject("Input", typeof(RectTransform));
        input.transform.SetParent(m_chatWindow, false);
        m_input = input.AddComponent<TMP_InputField>();
        input.SetActive(false);
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public bool HasFocus() => m_input != null && m_input.gameObject.activeInHierarchy && m_input.isFocused;

    protected override void UpdateChat()
    {
        if (m_output != null) m_output.text = string.Join("\n", m_chatBuffer);
    }

    /// <summary>Listens for chat lines on the current router (a new ZNet brings a new one).</summary>
    private void RegisterRpc()
    {
        ZRoutedRpc routed = ZRoutedRpc.instance;
        if (routed == null || routed == _registered) return;
        _registered = routed;
        routed.Register<Vector3, int, string, string>("ChatMessage", (sender, position, type, name, text) =>
            OnNewChatMessage(null, sender, position, (Talker.Type)type, new UserInfo { Name = name }, text));
    }

    private void Update()
    {
        RegisterRpc();
        if (HasFocus())
        {
            if (Input.GetKeyDown(KeyCode.Return))
            {
                InputText();
                CloseInput();
            }
            else if (Input.GetKeyDown(KeyCode.Escape))
            {
                CloseInput();
            }
        }
        else if (!m_wasFocused && m_input != null && Input.GetKeyDown(KeyCode.Return))
        {
            m_chatWindow.gameObject.SetActive(true);
            m_input.gameObject.SetActive(true);
            m_input.ActivateInputField();
        }
        m_wasFocused = HasFocus();
        m_hideTimer = HasFocus() ? 0f : m_hideTimer + Time.deltaTime;
        m_chatWindow.gameObject.SetActive(m_hideTimer < m_hideDelay);
        UpdateWorldTexts(Time.deltaTime);
    }

    /// <summary>Sends the typed line: a "/" line is a command (/s and /shout shout, /w whispers), anything else is said.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void InputText()
    {
        string text = m_input == null ? "" : m_input.text;
        if (m_input != null) m_input.text = "";
        if (text.StartsWith("/", StringComparison.Ordinal))
        {
            string line = text.Substring(1);
            string word = line.Split(' ')[0].ToLowerInvariant();
            string rest = line.Length > word.Length ? line.Substring(word.Length + 1) : "";
            if (word == "s" || word == "shout") SendText(Talker.Type.Shout, rest);
            else if (word == "w" || word == "whisper") SendText(Talker.Type.Whisper, rest);
            else TryRunCommand(line);
            return;
        }
        if (text.Length > 0) SendText(Talker.Type.Normal, text);
    }

    private void CloseInput()
    {
        m_input.DeactivateInputField();
        m_input.gameObject.SetActive(false);
    }

    /// <summary>Says a line: everybody, this player included, gets it through the routed RPC "ChatMessage".</summary>
    public void SendText(Talker.Type type, string text)
    {
        RegisterRpc();
        Sent.Add((type, text));
        Vector3 at = Player.m_localPlayer != null ? Player.m_localPlayer.transform.position : Vector3.zero;
        string name = UserInfo.GetLocalUser().Name;
        if (ZRoutedRpc.instance != null)
        {
            ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, "ChatMessage", at, (int)type, name, text);
        }
        else
        {
            OnNewChatMessage(null, ZNet.GetUID(), at, type, UserInfo.GetLocalUser(), text);
        }
    }

    public void OnNewChatMessage(GameObject go, long senderID, Vector3 pos, Talker.Type type, UserInfo user, string text)
    {
        AddInworldText(go, senderID, pos, type, user, text);
        if (type != Talker.Type.Ping)
        {
            AddString(user == null ? "" : user.Name, text, type);
            m_hideTimer = 0f;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddInworldText(GameObject go, long senderID, Vector3 position, Talker.Type type, UserInfo user, string text)
    {
        WorldTextInstance existing = m_worldTexts.FirstOrDefault(t => t.m_talkerID == senderID && t.m_type == type);
        if (existing == null)
        {
            existing = new WorldTextInstance { m_talkerID = senderID, m_type = type };
            existing.m_gui = new GameObject("WorldText", typeof(RectTransform));
            existing.m_gui.transform.SetParent(transform, false);
            m_worldTexts.Add(existing);
        }
        existing.m_userInfo = user;
        existing.m_go = go;
        existing.m_position = position;
        existing.m_name = user == null ? "" : user.Name;
        existing.m_text = text;
        existing.m_timer = 0f;
    }

    /// <summary>Ages the world texts and drops those past their time.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateWorldTexts(float dt)
    {
        foreach (WorldTextInstance text in m_worldTexts.ToList())
        {
            text.m_timer += dt;
            if (text.m_timer > m_worldTextTTL)
            {
                if (text.m_gui != null) Destroy(text.m_gui);
                m_worldTexts.Remove(text);
            }
        }
    }

    /// <summary>The shouts on the map: fills the list with the world texts that are shouts.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GetShoutWorldTexts(List<WorldTextInstance> texts)
    {
        texts.AddRange(m_worldTexts.Where(text => text.m_type == Talker.Type.Shout));
    }
}

/// <summary>The game's console (F5).</summary>
public class Console : Terminal
{
    public static Console instance;

    /// <summary>Stand-in: whether the console window is open.</summary>
    public bool m_visible;

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public static bool IsVisible() => instance != null && instance.m_visible;

    // The game's Console hides System.Console for code in the global namespace; these pass on to it.
    public static void WriteLine(string text) => System.Console.WriteLine(text);

    public static void WriteLine(object value) => System.Console.WriteLine(value);

    public static void WriteLine(string format, params object[] args) => System.Console.WriteLine(format, args);
}

/// <summary>Something that a TextInput dialog edits.</summary>
public interface TextReceiver
{
    string GetText();

    void SetText(string text);
}

/// <summary>The game's small text dialog (naming a sign, a portal, …).</summary>
public class TextInput : MonoBehaviour
{
    public static TextInput instance;

    /// <summary>Stand-in: who asked, the topic and the limit of the open dialog; null receiver when closed.</summary>
    public TextReceiver m_queuedSign;
    public string m_topic = "";
    public int m_charLimit;
    public string m_text = "";

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public static bool IsVisible() => instance != null && instance.m_queuedSign != null;

    public void RequestText(TextReceiver sign, string topic, int charLimit)
    {
        m_queuedSign = sign;
        m_topic = topic;
        m_charLimit = charLimit;
        m_text = sign.GetText() ?? "";
    }

    /// <summary>Stand-in: the player enters the text and confirms; the receiver gets it, cut to the limit.</summary>
    public void Submit(string text)
    {
        TextReceiver sign = m_queuedSign;
        m_queuedSign = null;
        if (sign == null) return;
        text = text ?? "";
        sign.SetText(m_charLimit > 0 && text.Length > m_charLimit ? text.Substring(0, m_charLimit) : text);
    }

    public void Hide() => m_queuedSign = null;
}
