// Plain stand-in for Valheim: Terminal (console commands and output), the game console and the chat window.
//
// Host API
//   new GameObject("Console").AddComponent<Console>()   builds the window and runs InitTerminal(); create it after the
//                                                       plug-in loaded, or call Console.instance.InitTerminal() again
//   Console.instance.TryRunCommand("vqol config")        splits the line into words and runs the command named by the first
//   Console.instance.m_chatBuffer                        every line AddString printed (each also goes to standard output)
//   F5 (ZInput "Console") shows the window; Enter in m_input echoes "> line" and runs it
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;

public class Terminal : MonoBehaviour
{
    public delegate void ConsoleEvent(ConsoleEventArgs args);

    public class ConsoleEventArgs
    {
        public string[] Args;
        public Terminal Context;

        public ConsoleEventArgs(string line, Terminal context)
        {
            Args = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            Context = context;
        }

        public int Length => Args.Length;
        public string this[int i] => Args[i];
    }

    // Constructing one registers it by name for every terminal; a second one of the same name replaces the first.
    public class ConsoleCommand
    {
        public ConsoleEvent action;

        public ConsoleCommand(string command, string description, ConsoleEvent action, bool isCheat = false,
            bool isNetwork = false, bool onlyServer = false, bool isSecret = false, bool allowInDevBuild = false,
            Func<List<string>> optionsFetcher = null, bool alwaysRefreshTabOptions = false, bool remoteCommand = false,
            bool onlyAdmin = false)
        {
            this.action = action;
            commands[command.ToLowerInvariant()] = this;
        }

        public void RunAction(ConsoleEventArgs args) => action(args);
    }

    public static readonly Dictionary<string, ConsoleCommand> commands = new Dictionary<string, ConsoleCommand>();

    public RectTransform m_chatWindow;
    public TMP_Text m_output;
    public TMP_InputField m_input;
    // Every line this terminal printed, oldest first (tests read it).
    public List<string> m_chatBuffer = new List<string>();
    public int m_maxVisibleBufferLength = 30;

    public virtual void Awake()
    {
        m_chatWindow = GuiBuild.Rect("ChatWindow", GuiBuild.Canvas(GetType().Name + "Canvas", transform));
        m_output = GuiBuild.Text("Output", m_chatWindow, "");
        m_input = GuiBuild.Rect("Input", m_chatWindow).gameObject.AddComponent<TMP_InputField>();
        m_input.textComponent = GuiBuild.Text("Text", m_input.transform, "");
        m_input.onSubmit.AddListener(SendInput);
        InitTerminal();
    }

    // Where the game registers its commands; the stand-in has none of its own.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void InitTerminal() { }

    // Prints a line: to the window, to the kept buffer and to standard output.
    public void AddString(string text)
    {
        m_chatBuffer.Add(text);
        System.Console.WriteLine(text);
        m_output.text = string.Join("\n", m_chatBuffer.Skip(Math.Max(0, m_chatBuffer.Count - m_maxVisibleBufferLength)));
    }

    // Runs a line: the first word names the command, the words are its arguments.
    public bool TryRunCommand(string text, bool silentFail = false, bool skipAllowedCheck = false)
    {
        var args = new ConsoleEventArgs(text ?? "", this);
        if (args.Length == 0) return false;
        if (!commands.TryGetValue(args[0].ToLowerInvariant(), out ConsoleCommand command))
        {
            if (!silentFail) AddString("Unknown command: " + args[0]);
            return false;
        }
        try { command.RunAction(args); }
        catch (Exception e) { AddString("Command failed: " + e.Message); }
        return true;
    }

    // Enter in the input field: the line is echoed and run.
    public virtual void SendInput(string text)
    {
        if (string.IsNullOrWhiteSpace(text)) return;
        AddString("> " + text);
        TryRunCommand(text);
        m_input.SetTextWithoutNotify("");
    }
}

public class Console : Terminal
{
    public static Console instance;

    public override void Awake()
    {
        instance = this;
        base.Awake();
        m_chatWindow.gameObject.SetActive(false);
    }

    public void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public static bool IsVisible() => instance != null && instance.m_chatWindow.gameObject.activeInHierarchy;

    public void Update()
    {
        if (!ZInput.GetButtonDown("Console")) return;
        bool show = !m_chatWindow.gameObject.activeSelf;
        m_chatWindow.gameObject.SetActive(show);
        if (show) m_input.ActivateInputField();
    }
}

public class Chat : Terminal
{
    public static Chat instance;

    public GameObject m_worldTextBase;
    public ZRoutedRpc m_pingRpc;

    public override void Awake()
    {
        instance = this;
        base.Awake();
        m_worldTextBase = GuiBuild.Rect("WorldText", transform).gameObject;
        GuiBuild.Text("Text", m_worldTextBase.transform, "");
        m_worldTextBase.SetActive(false);
    }

    public void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public bool HasFocus() => m_chatWindow.gameObject.activeInHierarchy && m_input.isFocused;

    public void Update()
    {
        RegisterPing();
        bool prompt = TextInput.IsVisible() || (TextInput.instance != null && TextInput.instance.m_hiddenFrame == Time.frameCount);
        if (!HasFocus() && ZInput.GetButtonDown("Chat") && !Console.IsVisible() && !Menu.IsVisible() && !prompt)
        {
            m_chatWindow.gameObject.SetActive(true);
            m_input.ActivateInputField();
        }
    }

    // Chat lines that are not commands are said aloud.
    public override void SendInput(string text)
    {
        if (string.IsNullOrWhiteSpace(text)) return;
        if (text.StartsWith("/", StringComparison.Ordinal)) TryRunCommand(text.Substring(1));
        else AddString((Player.m_localPlayer ? Player.m_localPlayer.GetPlayerName() : "") + ": " + text);
        m_input.SetTextWithoutNotify("");
    }

    // A map ping at that point, sent to everybody (this process included) as the routed "ChatPing"(Vector3, string).
    public void SendPing(Vector3 position)
    {
        string name = Player.m_localPlayer ? Player.m_localPlayer.GetPlayerName() : "";
        if (RegisterPing()) ZRoutedRpc.instance.InvokeRoutedRPC("ChatPing", position, name);
        else if (Minimap.instance != null) Minimap.instance.ShowPing(position, name);
    }

    public bool RegisterPing()
    {
        if (ZRoutedRpc.instance == null) return false;
        if (m_pingRpc != ZRoutedRpc.instance)
        {
            m_pingRpc = ZRoutedRpc.instance;
            m_pingRpc.Register("ChatPing", (sender, pkg) => RPC_ChatPing(sender, pkg.ReadVector3(), pkg.ReadString()));
        }
        return true;
    }

    public void RPC_ChatPing(long sender, Vector3 position, string name)
    {
        if (Minimap.instance != null) Minimap.instance.ShowPing(position, name);
    }

    // Keeps a screen-space label fully on screen.
    public Vector3 ClampToScreenEdge(Vector3 screenPos, RectTransform rect, bool clampBottom)
    {
        Vector2 half = rect.rect.size * 0.5f;
        screenPos.x = Mathf.Clamp(screenPos.x, half.x, Screen.width - half.x);
        screenPos.y = Mathf.Clamp(screenPos.y, clampBottom ? half.y : screenPos.y, Screen.height - half.y);
        return screenPos;
    }
}
