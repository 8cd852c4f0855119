using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;
using VikingQoL.Core;

namespace VikingQoL.Modules.SettingsUI
{
    /// <summary>
    /// Captures the next key combination pressed as a binding. Escape or a left/right click cancels,
    /// Backspace or Delete clears the binding. Input in the frame the capture began is ignored, so
    /// the click that starts the capture doesn't capture itself.
    /// </summary>
    internal static class KeyCapture
    {
        private static readonly KeyCode[] Modifiers =
        {
            KeyCode.LeftControl, KeyCode.RightControl,
            KeyCode.LeftShift, KeyCode.RightShift,
            KeyCode.LeftAlt, KeyCode.RightAlt,
            KeyCode.LeftCommand, KeyCode.RightCommand,
        };

        private static Action<KeyboardShortcut> _done;
        private static Action _cancelled;
        private static int _startFrame;
        private static KeyCode _soloModifier;

        internal static bool IsCapturing => _done != null;

        internal static void Begin(Action<KeyboardShortcut> done, Action cancelled)
        {
            Cancel();
            _done = done;
            _cancelled = cancelled;
            _startFrame = Time.frameCount;
            _soloModifier = KeyCode.None;
        }

        internal static void Cancel()
        {
            var cancelled = _cancelled;
            _done = null;
            _cancelled = null;
            cancelled?.Invoke();
        }

        private static void Finish(KeyboardShortcut key)
        {
            var done = _done;
            _done = null;
            _cancelled = null;
            done?.Invoke(key);
        }

        /// <summary>Reads the keyboard once; returns true while a capture is running.</summary>
        internal static bool Tick()
        {
            if (!IsCapturing) return false;
            if (Time.frameCount == _startFrame) return true; // the key that started this is still down

            var input = BepInEx.UnityInput.Current;
            if (input.GetKeyDown(KeyCode.Escape) || input.GetKeyDown(KeyCode.Mouse0) || input.GetKeyDown(KeyCode.Mouse1))
            {
                Cancel();
                return true;
            }
            if (input.GetKeyDown(KeyCode.Backspace) || input.GetKeyDown(KeyCode.Delete))
            {
                Finish(KeyboardShortcut.Empty);
                return true;
            }

            foreach (var code in input.SupportedKeyCodes)
            {
                // Left and right click cancel above; joystick buttons never bind.
                if (code == KeyCode.None || code >= KeyCode.JoystickButton0 || code == KeyCode.Mouse0 || code == KeyCode.Mouse1)
                    continue;

                if (Modifiers.Contains(code))
                {
                    if (input.GetKeyDown(code)) _soloModifier = code;
                    continue;
                }
                if (!input.GetKeyDown(code)) continue;

                var held = Modifiers.Where(input.GetKey).ToArray();
                Finish(new KeyboardShortcut(code, held));
                return true;
            }

            // A modifier pressed on its own binds when it's released, so it can still start a combination.
            if (_soloModifier != KeyCode.None && input.GetKeyUp(_soloModifier))
                Finish(new KeyboardShortcut(_soloModifier, Array.Empty<KeyCode>()));
            return true;
        }

        internal static string Describe(KeyboardShortcut key)
        {
            if (key.MainKey == KeyCode.None) return "None";
            return string.Join(" + ", key.Modifiers.Select(Name).Concat(new[] { Name(key.MainKey) }));
        }

        private static string Name(KeyCode code) => code switch
        {
            KeyCode.Mouse2 => "Middle mouse",
            KeyCode.Mouse3 => "Mouse 4 (Back)",
            KeyCode.Mouse4 => "Mouse 5 (Forward)",
            KeyCode.Mouse5 => "Mouse 6",
            KeyCode.Mouse6 => "Mouse 7",
            KeyCode.LeftControl => "Left Ctrl",
            KeyCode.RightControl => "Right Ctrl",
            KeyCode.LeftCommand => "Left Cmd",
            KeyCode.RightCommand => "Right Cmd",
            KeyCode.Return => "Enter",
            KeyCode.BackQuote => "`",
            KeyCode.Minus => "-",
            KeyCode.Equals => "=",
            KeyCode.LeftBracket => "[",
            KeyCode.RightBracket => "]",
            KeyCode.Semicolon => ";",
            KeyCode.Quote => "'",
            KeyCode.Comma => ",",
            KeyCode.Period => ".",
            KeyCode.Slash => "/",
            KeyCode.Backslash => "\\",
            _ => code >= KeyCode.Alpha0 && code <= KeyCode.Alpha9
                ? code.ToString()[5..]
                : code.ToString().StartsWith("Keypad", StringComparison.Ordinal) ? "Num " + code.ToString()[6..] : SplitWords(code.ToString()),
        };

        /// <summary>Spaces out a CamelCase name: a space before each capital that follows a non-capital.</summary>
        internal static string SplitWords(string text)
        {
            var words = new System.Text.StringBuilder(text.Length + 4);
            for (int i = 0; i < text.Length; i++)
            {
                if (i > 0 && char.IsUpper(text[i]) && !char.IsUpper(text[i - 1])) words.Append(' ');
                words.Append(text[i]);
            }
            return words.ToString();
        }
    }

    /// <summary>
    /// What else is bound to a key — this mod's other hotkeys, the game's own controls, or the
    /// middle-click slot lock — as display names.
    /// </summary>
    internal static class KeyConflicts
    {
        private static List<(string Action, string Label)> _gameKeys;

        internal static List<string> Find(KeyboardShortcut key, ConfigEntryBase self)
        {
            var names = new List<string>();
            if (key.MainKey == KeyCode.None) return names;
            // The look-ping key is not checked against the game's Remove control or the middle-click lock.
            bool lookPing = ReferenceEquals(self, Map.MapConfig.LookPingKey);

            // Ours — every other hotkey in the file with the same binding, whichever section it's filed under.
            foreach (var entry in ModConfig.File)
            {
                if (ReferenceEquals(entry.Value, self)) continue;
                if (entry.Value.SettingType != typeof(KeyboardShortcut)) continue;
                if (!(entry.Value.BoxedValue is KeyboardShortcut other) || !other.Equals(key)) continue;
                names.Add(SettingLabels.Get(SectionOf(entry.Key), entry.Key.Key).Label + " (VikingQoL)");
            }

            // The game's controls whose bound path is this key's path.
            string path = PathOf(key.MainKey);
            if (path != null && ZInput.instance != null)
            {
                foreach (var (action, display) in GameKeys())
                {
                    if (lookPing && action == "Remove") continue;
                    string bound = ZInput.instance.GetButtonDef(action)?.GetActionPath(true);
                    if (!string.IsNullOrEmpty(bound) && Normalize(bound) == path && !names.Contains(display))
                        names.Add(display);
                }
            }

            // The middle-click slot lock isn't one of ZInput's buttons.
            if (key.MainKey == KeyCode.Mouse2 && !lookPing && Storage.StorageConfig.LockSlotMiddleClick.Value)
                names.Add("Lock a slot (VikingQoL)");
            return names;
        }

        /// <summary>The section name without its "Personal - " prefix.</summary>
        private static string SectionOf(ConfigDefinition definition) =>
            definition.Section.StartsWith("Personal - ", StringComparison.Ordinal)
                ? definition.Section["Personal - ".Length..]
                : definition.Section;

        /// <summary>The path ZInput writes for a button, lower-cased and brackets-less so it compares with GetActionPath().</summary>
        private static string PathOf(KeyCode code)
        {
            // The mouse buttons' paths are fixed.
            if (code == KeyCode.Mouse0) return Normalize("<Mouse>/leftButton");
            if (code == KeyCode.Mouse1) return Normalize("<Mouse>/rightButton");
            if (code == KeyCode.Mouse2) return Normalize("<Mouse>/middleButton");
            if (code == KeyCode.Mouse3) return Normalize("<Mouse>/backButton");
            if (code == KeyCode.Mouse4) return Normalize("<Mouse>/forwardButton");
            // No path to compare for these.
            if (code == KeyCode.Mouse5 || code == KeyCode.Mouse6) return null;
            try
            {
                string path = ZInput.KeyCodeToPath(code, false);
                return string.IsNullOrEmpty(path) || path.EndsWith("/None", StringComparison.OrdinalIgnoreCase) ? null : Normalize(path);
            }
            catch (Exception) { return null; }
        }

        private static string Normalize(string path) => path.Trim().Replace("<", "").Replace(">", "").TrimStart('/').ToLowerInvariant();

        /// <summary>ZInput's buttons in display order, paired with the game's own label where its UI reads one.</summary>
        private static List<(string Action, string Label)> GameKeys()
        {
            if (_gameKeys != null) return _gameKeys;
            _gameKeys = new List<(string, string)>();

            // The game's controls page lists its buttons in order with a localized label on each.
            try
            {
                var rows = UiKit.SettingsPrefab != null ? UiKit.SettingsPrefab.GetComponentInChildren<Valheim.SettingsGui.KeyboardMouseSettings>(true) : null;
                if (rows != null)
                {
                    foreach (var row in rows.m_keys)
                    {
                        if (string.IsNullOrEmpty(row.m_keyName) || row.m_keyTransform == null) continue;
                        var text = row.m_keyTransform.Find("Label")?.GetComponent<TMPro.TMP_Text>();
                        _gameKeys.Add((row.m_keyName, Translate(text != null ? text.text : null, row.m_keyName)));
                    }
                }
            }
            catch (Exception e) { Log.Warn($"Settings window: couldn't read the game's controls list: {e.Message}"); }

            // Buttons not read from the page are added by name.
            string[] extra = { "Hotbar1", "Hotbar2", "Hotbar3", "Hotbar4", "Hotbar5", "Hotbar6", "Hotbar7", "Hotbar8", "Inventory", "Map", "Chat", "Console", "Remove" };
            foreach (string button in extra)
            {
                if (!_gameKeys.Any(k => k.Action == button))
                    _gameKeys.Add((button, Translate("$settings_" + button.ToLowerInvariant(),
                        button.StartsWith("Hotbar", StringComparison.Ordinal) ? "Hotbar " + button[6..] : button == "Remove" ? "Remove building piece" : button)));
            }

            Log.Debug($"Settings window: {_gameKeys.Count} game controls known for the hotkey check.");
            return _gameKeys;
        }

        /// <summary>The control's label as the game's own UI shows it, or the action name spaced out.</summary>
        private static string Translate(string token, string fallback)
        {
            string text = token == null || Localization.instance == null ? null : Localization.instance.Localize(token);
            text = text?.Trim().TrimEnd(':').Trim();
            return string.IsNullOrEmpty(text) || text.StartsWith("[") || text.StartsWith("$") ? KeyCapture.SplitWords(fallback) : text;
        }
    }
}
