// Plain stand-in for the Unity engine: the frame loop the host steps, time, input, screen and key codes.
using System;
using System.Collections.Generic;
using UnityEngine.EventSystems;
using UnityEngine.Rendering;

namespace UnityEngine;

// Host side: start the engine, then step frames.
public static class EngineHost
{
    // Runs once a frame after FixedUpdate and before the Updates (the game pumps network messages here).
    public static event Action BeforeUpdate;

    public static void Start(bool graphics)
    {
        Life.Reset();
        Time.Reset();
        Input.Reset();
        SystemInfo.graphicsDeviceType = graphics ? GraphicsDeviceType.Direct3D11 : GraphicsDeviceType.Null;
        if (graphics) new GameObject("EventSystem", typeof(EventSystem));
    }

    public static void Step(float dt = 1f / 60f)
    {
        Time.Advance(dt);
        Life.RunStarts();
        Life.RunPhase(Life.M.FixedUpdate);
        try { BeforeUpdate?.Invoke(); }
        catch (Exception e) { Life.Report(e); }
        Life.RunStarts();
        Life.RunPhase(Life.M.Update);
        Life.RunPhase(Life.M.LateUpdate);
        UI.LayoutPass.Run();
        Life.Flush();
        Input.EndFrame();
    }

    public static void Run(float seconds, float dt = 1f / 60f)
    {
        int frames = Math.Max(1, (int)Math.Ceiling(seconds / dt - 1e-4));
        for (int i = 0; i < frames; i++) Step(dt);
    }
}

public static class Time
{
    /// <summary>
    /// time and unscaledTime always advance together, as this stub has no Time.timeScale; in Unity
    /// scaled time slows, stops or speeds with it.
    /// </summary>
    public static float time { get; private set; }
    public static float unscaledTime { get; private set; }
    public static float deltaTime { get; private set; }
    public static int frameCount { get; private set; }

    internal static void Reset() { time = unscaledTime = deltaTime = 0f; frameCount = 0; }
    internal static void Advance(float dt)
    {
        frameCount++;
        deltaTime = dt;
        time += dt;
        unscaledTime += dt;
    }
}

public static class Screen
{
    /// <summary>
    /// Fixed at 1920 by 1080 in this stub; Unity reports the size of the current window or display.
    /// </summary>
    public static int width => 1920;
    public static int height => 1080;
}

public static class SystemInfo
{
    public static GraphicsDeviceType graphicsDeviceType { get; internal set; } = GraphicsDeviceType.Null;
}

// Key state the host sets: down/up flags last until the end of the next frame.
public static class Input
{
    private static readonly HashSet<KeyCode> Held = new(), Down = new HashSet<KeyCode>(), Up = new HashSet<KeyCode>();

    public static Vector3 mousePosition { get; private set; }

    public static bool GetKey(KeyCode key) => Held.Contains(key);
    public static bool GetKeyDown(KeyCode key) => Down.Contains(key);
    public static bool GetKeyUp(KeyCode key) => Up.Contains(key);
    public static bool GetMouseButtonDown(int button) => GetKeyDown(KeyCode.Mouse0 + button);

    public static void Press(KeyCode key) { Held.Add(key); Down.Add(key); Up.Remove(key); }
    public static void Release(KeyCode key) { if (Held.Remove(key)) Up.Add(key); }
    public static void SetMousePosition(Vector3 position) => mousePosition = position;

    internal static void EndFrame() { Down.Clear(); Up.Clear(); }
    internal static void Reset() { Held.Clear(); EndFrame(); mousePosition = Vector3.zero; }
}

/// <summary>
/// A subset of Unity's KeyCode members: the per-joystick button codes, among others, are absent, so
/// numbers above JoystickButton9 name nothing here.
/// </summary>
public enum KeyCode
{
    None = 0,
    Backspace = 8, Tab = 9, Clear = 12, Return = 13, Pause = 19, Escape = 27, Space = 32,
    Exclaim = 33, DoubleQuote = 34, Hash = 35, Dollar = 36, Percent = 37, Ampersand = 38, Quote = 39,
    LeftParen = 40, RightParen = 41, Asterisk = 42, Plus = 43, Comma = 44, Minus = 45, Period = 46, Slash = 47,
    Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
    Colon = 58, Semicolon = 59, Less = 60, Equals = 61, Greater = 62, Question = 63, At = 64,
    LeftBracket = 91, Backslash = 92, RightBracket = 93, Caret = 94, Underscore = 95, BackQuote = 96,
    A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
    LeftCurlyBracket = 123, Pipe = 124, RightCurlyBracket = 125, Tilde = 126, Delete = 127,
    Keypad0 = 256, Keypad1, Keypad2, Keypad3, Keypad4, Keypad5, Keypad6, Keypad7, Keypad8, Keypad9,
    KeypadPeriod = 266, KeypadDivide, KeypadMultiply, KeypadMinus, KeypadPlus, KeypadEnter, KeypadEquals,
    UpArrow = 273, DownArrow, RightArrow, LeftArrow, Insert, Home, End, PageUp, PageDown,
    F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12, F13, F14, F15,
    Numlock = 300, CapsLock, ScrollLock, RightShift, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
    RightCommand = 309, LeftCommand = 310, LeftWindows = 311, RightWindows = 312, AltGr = 313,
    Help = 315, Print, SysReq, Break, Menu,
    Mouse0 = 323, Mouse1, Mouse2, Mouse3, Mouse4, Mouse5, Mouse6,
    JoystickButton0 = 330, JoystickButton1, JoystickButton2, JoystickButton3, JoystickButton4, JoystickButton5, JoystickButton6,
    JoystickButton7, JoystickButton8, JoystickButton9,
}

public enum FindObjectsSortMode { None, InstanceID }
