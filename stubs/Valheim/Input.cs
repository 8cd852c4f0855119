// Plain stand-in for Valheim: ZInput, the game's named buttons over UnityEngine.Input, with input-system style key paths.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ZInput
{
    // One named button and the key it is bound to.
    public class ButtonDef
    {
        public string m_name;
        public KeyCode m_key;

        public ButtonDef(string name, KeyCode key)
        {
            m_name = name;
            m_key = key;
        }

        // The bound control as an input path, e.g. "<Keyboard>/w"; there is no gamepad binding.
        public string GetActionPath(bool keyboardMouse) => keyboardMouse ? KeyCodeToPath(m_key, false) : "<Gamepad>/None";
    }

    public static ZInput instance = new ZInput();

    public readonly Dictionary<string, ButtonDef> m_buttons = new Dictionary<string, ButtonDef>();
    /// <summary>
    /// Nothing in this class sets this flag. Unless a caller sets it, the gamepad checks below
    /// report false and the mouse check reports true.
    /// </summary>
    public bool m_gamepadActive;

    public static int s_deltaFrame = -1;
    public static Vector3 s_lastMouse;
    public static Vector2 s_mouseDelta;

    /// <summary>
    /// Keys are read through the legacy UnityEngine.Input from these default bindings, whereas the
    /// game's ZInput runs on the Unity Input System with keyboard and gamepad bindings.
    /// </summary>
    public ZInput()
    {
        Setbutton("Forward", KeyCode.W);
        Setbutton("Backward", KeyCode.S);
        Setbutton("Left", KeyCode.A);
        Setbutton("Right", KeyCode.D);
        Setbutton("Jump", KeyCode.Space);
        Setbutton("Crouch", KeyCode.LeftControl);
        Setbutton("Run", KeyCode.LeftShift);
        Setbutton("Use", KeyCode.E);
        Setbutton("AltPlace", KeyCode.LeftShift);
        Setbutton("Attack", KeyCode.Mouse0);
        Setbutton("Block", KeyCode.Mouse1);
        Setbutton("Remove", KeyCode.Mouse2);
        for (int i = 1; i <= 8; i++) Setbutton("Hotbar" + i, KeyCode.Alpha0 + i);
        Setbutton("Inventory", KeyCode.Tab);
        Setbutton("Map", KeyCode.M);
        Setbutton("Chat", KeyCode.Return);
        Setbutton("Console", KeyCode.F5);
    }

    public void Setbutton(string name, KeyCode key) => m_buttons[name] = new ButtonDef(name, key);

    public ButtonDef GetButtonDef(string name) => m_buttons.TryGetValue(name, out ButtonDef def) ? def : null;

    public static KeyCode KeyOf(string name) => instance?.GetButtonDef(name)?.m_key ?? KeyCode.None;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool GetButton(string name) => KeyOf(name) != KeyCode.None && Input.GetKey(KeyOf(name));

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool GetButtonDown(string name) => KeyOf(name) != KeyCode.None && Input.GetKeyDown(KeyOf(name));

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool GetButtonUp(string name) => KeyOf(name) != KeyCode.None && Input.GetKeyUp(KeyOf(name));

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool GetKey(KeyCode key) => Input.GetKey(key);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool GetKeyDown(KeyCode key) => Input.GetKeyDown(key);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool GetKeyUp(KeyCode key) => Input.GetKeyUp(key);

    public static bool IsGamepadActive() => instance != null && instance.m_gamepadActive;
    public static bool IsMouseActive() => !IsGamepadActive();
    public static bool IsGamepadMouseActive() => IsGamepadActive();

    public static Vector3 pointerPosition => Input.mousePosition;

    // How far the mouse moved since the previous frame (zero when it was not read then).
    public static Vector2 GetMouseDelta()
    {
        if (Time.frameCount != s_deltaFrame)
        {
            Vector3 now = Input.mousePosition;
            s_mouseDelta = s_deltaFrame == Time.frameCount - 1 ? new Vector2(now.x - s_lastMouse.x, now.y - s_lastMouse.y) : Vector2.zero;
            s_deltaFrame = Time.frameCount;
            s_lastMouse = now;
        }
        return s_mouseDelta;
    }

    // A key as an input-system path: "<Keyboard>/g", "<Mouse>/middleButton"; unbound keys end in "/None".
    public static string KeyCodeToPath(KeyCode keyCode, bool gamepad)
    {
        switch (keyCode)
        {
            case KeyCode.Mouse0: return "<Mouse>/leftButton";
            case KeyCode.Mouse1: return "<Mouse>/rightButton";
            case KeyCode.Mouse2: return "<Mouse>/middleButton";
            case KeyCode.Mouse3: return "<Mouse>/backButton";
            case KeyCode.Mouse4: return "<Mouse>/forwardButton";
            case KeyCode.Return: return "<Keyboard>/enter";
            case KeyCode.LeftControl: return "<Keyboard>/leftCtrl";
            case KeyCode.RightControl: return "<Keyboard>/rightCtrl";
            case KeyCode.LeftCommand: return "<Keyboard>/leftMeta";
            case KeyCode.RightCommand: return "<Keyboard>/rightMeta";
        }
        if (gamepad || keyCode == KeyCode.None || keyCode >= KeyCode.Mouse5) return (gamepad ? "<Gamepad>" : "<Keyboard>") + "/None";
        if (keyCode >= KeyCode.Alpha0 && keyCode <= KeyCode.Alpha9) return "<Keyboard>/" + (keyCode - KeyCode.Alpha0);
        if (keyCode >= KeyCode.Keypad0 && keyCode <= KeyCode.Keypad9) return "<Keyboard>/numpad" + (keyCode - KeyCode.Keypad0);
        string name = keyCode.ToString();
        if (int.TryParse(name, out _)) return "<Keyboard>/None";
        return "<Keyboard>/" + char.ToLowerInvariant(name[0]) + name.Substring(1);
    }
}
