/*
 * Builds and runs each row of the settings window for one config entry. Create picks the subclass
 * from the entry's type. A constructor builds its controls inside the row area and connects their
 * callbacks to SettingsWindow.Write or WriteLater. Refresh later reads Entry.BoxedValue back into
 * the controls using the WithoutNotify setters, so a refresh does not write the value again. Some
 * rows work out state during Refresh, such as key clashes or text that was not understood. Their
 * Description, read each time the tooltip appears, then adds that state to the entry's own text.
 * ServerRow only shows the synced value currently in force.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;
using VikingQoL.Core;
using VikingQoL.Modules.Map;
using VikingQoL.Modules.Storage;
using VikingQoL.Modules.Storage.Extras;

namespace VikingQoL.Modules.SettingsUI
{
    /// <summary>One setting in the settings window. Rows look after themselves from then on.</summary>
    internal abstract class SettingRow
    {
        /// <summary>
        /// For a ServerRow this is the local copy of the synced entry, not the value shown.
        /// </summary>
        internal readonly ConfigEntryBase Entry;
        internal readonly SettingLabels.Def Def;

        /// <summary>
        /// The tooltip text. Rows may add sentences to it, such as a key clashing with another.
        /// Read every time the tip is shown.
        /// </summary>
        internal virtual string Description
        {
            get
            {
                // A missing description becomes "". At most one leading tag is removed, and only
                // when the text starts with it exactly, trailing space included. Example:
                // "[Personal] Shows pins" becomes "Shows pins".
                string text = Entry.Description?.Description ?? "";
                foreach (string tag in new[] { "[Personal] ", "[Server-locked] " })
                {
                    if (text.StartsWith(tag, StringComparison.Ordinal))
                        return text.Substring(tag.Length);
                }
                return text;
            }
        }

        /// <summary>Can this setting be shown here at all? Some kinds have no row of their own yet.</summary>
        internal static bool IsSupported(ConfigEntryBase entry)
        {
            // Numbers count only when they carry an int or float AcceptableValueRange. An int
            // without a range, or any other type, is not supported.
            Type type = entry.SettingType;
            return type == typeof(bool) || type.IsEnum || type == typeof(string)
                || type == typeof(KeyboardShortcut) || TryGetRange(entry, out _, out _);
        }

        /// <summary>
        /// The checks run from the top, and any type not matched falls through to SliderRow. For an
        /// entry with no range, TryGetRange gives 0..0 and the slider gets a single step.
        /// </summary>
        internal static SettingRow Create(ConfigEntryBase entry, SettingLabels.Def def, RectTransform area)
        {
            Type type = entry.SettingType;
            if (type == typeof(bool)) return new ToggleRow(entry, def, area);
            if (type.IsEnum) return new StepperRow(entry, def, area);
            if (type == typeof(KeyboardShortcut)) return new KeyRow(entry, def, area);
            if (type == typeof(string))
                return entry == MapConfig.MyColor ? (SettingRow)new ColorRow(entry, def, area) : new TextRow(entry, def, area);
            return new SliderRow(entry, def, area);
        }

        /// <summary>A control occupying the left part of the row, sitting on the line.</summary>
        protected static RectTransform Slot(RectTransform area, string name, float x, Vector2 size)
        {
            // Callers pass x just past the previous control, so controls sit side by side. For
            // example, the key box is 210 wide and its mark sits at 216.
            return UiKit.Place(UiKit.Child(area, name), new Vector2(0f, 0.5f), new Vector2(0f, 0.5f), new Vector2(x, 0f), size);
        }

        /// <summary>
        /// Callers pass at least one name. Example: ["A", "B", "C"] becomes "A", "B" and "C", each
        /// in double quotes.
        /// </summary>
        protected static string Quoted(List<string> names)
        {
            var quoted = names.ConvertAll(n => "\"" + n + "\"");
            return quoted.Count == 1
                ? quoted[0]
                : string.Join(", ", quoted.GetRange(0, quoted.Count - 1)) + " and " + quoted[quoted.Count - 1];
        }

        /// <summary>
        /// Only int and float ranges are recognised, and ints are widened to float.
        /// </summary>
        internal static bool TryGetRange(ConfigEntryBase entry, out float min, out float max)
        {
            // A null description or a null AcceptableValues matches no case, so the result is
            // false with 0 for both bounds.
            switch (entry.Description?.AcceptableValues)
            {
                case AcceptableValueRange<int> ints:
                    min = ints.MinValue;
                    max = ints.MaxValue;
                    return true;
                case AcceptableValueRange<float> floats:
                    min = floats.MinValue;
                    max = floats.MaxValue;
                    return true;
            }
            min = max = 0;
            return false;
        }

        /// <summary>Re-read the value so the marks stay right when the screen changes.</summary>
        internal abstract void Refresh();

        /// <summary>
        /// Only subclasses construct rows, and Create picks which one.
        /// </summary>
        protected SettingRow(ConfigEntryBase entry, SettingLabels.Def def)
        {
            Entry = entry;
            Def = def;
        }
    }

    /// <summary>A toggle.</summary>
    internal sealed class ToggleRow : SettingRow
    {
        private readonly UnityEngine.UI.Toggle _toggle;

        internal ToggleRow(ConfigEntryBase entry, SettingLabels.Def def, RectTransform area) : base(entry, def)
        {
            RectTransform box = UiKit.Place(UiKit.Child(area, "Toggle"),
                new Vector2(0, 0.5f), new Vector2(0, 0.5f), Vector2.zero, new Vector2(22, 22));
            // Each flip is written at once. Sliders are the only rows that use WriteLater.
            _toggle = UiKit.Toggle(box, on => SettingsWindow.Write(Entry, on));
        }

        internal override void Refresh()
        {
            bool on = (bool)Entry.BoxedValue;
            // Setting the toggle without notify stops a refresh from calling Write again.
            if (_toggle.isOn != on) _toggle.SetIsOnWithoutNotify(on);
        }
    }

    /// <summary>A slider with the value beside it. Step and range come from the setting's label.</summary>
    internal sealed class SliderRow : SettingRow
    {
        private readonly UnityEngine.UI.Slider _slider;
        private readonly TMPro.TextMeshProUGUI _value;
        private readonly float _min;
        private readonly float _max;
        private readonly float _step;
        private readonly bool _isInt;

        internal SliderRow(ConfigEntryBase entry, SettingLabels.Def def, RectTransform area) : base(entry, def)
        {
            // UI bounds can only narrow the entry's range. Example: an entry limited to 0..5000
            // with UiMax 1000 gives a slider over 0..1000.
            TryGetRange(entry, out float min, out float max);
            _min = float.IsNaN(def.UiMin) ? min : Mathf.Max(min, def.UiMin);
            _max = float.IsNaN(def.UiMax) ? max : Mathf.Min(max, def.UiMax);
            // Guards the divisions below against a zero or negative step.
            _step = def.Step > 0 ? def.Step : 1f;
            _isInt = entry.SettingType == typeof(int);

            // Slider positions run from 0 to steps. Example: 10..1000 at step 10 gives 99 steps.
            // The minimum of 1 keeps a zero-width range usable.
            int steps = Mathf.Max(1, Mathf.RoundToInt((_max - _min) / _step));
            RectTransform track = UiKit.Place(UiKit.Child(area, "Slider"),
                new Vector2(0, 0.5f), new Vector2(0, 0.5f), new Vector2(4, 0), new Vector2(210, 20));
            _slider = UiKit.Slider(track, steps, OnSlide);

            RectTransform number = UiKit.Place(UiKit.Child(area, "Value"),
                new Vector2(0, 0.5f), new Vector2(0, 0.5f), new Vector2(228, 0), new Vector2(90, 24));
            _value = UiKit.Text(number, "", UiKit.Font.Value, 15, Color.white,
                TMPro.TextAlignmentOptions.MidlineLeft);
        }

        private void OnSlide(int index)
        {
            // Rounding the step count can overshoot, so the value is capped at _max. Example: 0..8
            // at step 5 rounds to 2 steps, and index 2 gives 10, which is capped to 8.
            float v = Mathf.Min(_min + index * _step, _max);
            _value.text = Format(v);
            // Boxed as int or float to match the entry's type, and the int value is rounded.
            SettingsWindow.WriteLater(Entry, _isInt ? (object)Mathf.RoundToInt(v) : (object)v);
        }

        internal override void Refresh()
        {
            if (SettingsWindow.HasPending(Entry)) return; // showing what we just wrote, not the old value
            float v = Convert.ToSingle(Entry.BoxedValue);
            // A stored value that falls between steps snaps to the nearest index. Values outside
            // the range are clamped onto the slider, but the label below still shows the real
            // number.
            int index = Mathf.Clamp(Mathf.RoundToInt((v - _min) / _step), 0, Mathf.RoundToInt(_slider.maxValue));
            if (Mathf.RoundToInt(_slider.value) != index) _slider.SetValueWithoutNotify(index);
            _value.text = Format(v);
        }

        private string Format(float v)
        {
            // Some settings mean something special at zero.
            if (Def.ZeroText != null && Mathf.Approximately(v, 0)) return Def.ZeroText;
            // Whole numbers show with no decimals, and others show one, so 3 becomes "3" and 2.5
            // becomes "2.5" before the unit is added.
            string number = _isInt || Mathf.Approximately(v, Mathf.Round(v))
                ? Mathf.RoundToInt(v).ToString() : v.ToString("0.0");
            return number + Def.Unit;
        }
    }

    /// <summary>An enum, stepped through with prev/next.</summary>
    internal sealed class StepperRow : SettingRow
    {
        private readonly TMPro.TextMeshProUGUI _value;
        private readonly Array _values;

        internal StepperRow(ConfigEntryBase entry, SettingLabels.Def def, RectTransform area) : base(entry, def)
        {
            // Enum.GetValues returns the values in order of their underlying numbers, which sets
            // the stepping order.
            _values = Enum.GetValues(entry.SettingType);
            RectTransform box = UiKit.Place(UiKit.Child(area, "Stepper"),
                new Vector2(0, 0.5f), new Vector2(0, 0.5f), Vector2.zero, new Vector2(240, 32));
            _value = UiKit.Stepper(box, Step);
        }

        private void Step(int direction)
        {
            int current = Array.IndexOf(_values, Entry.BoxedValue);
            // Wraps at both ends. Example: with 3 values, +1 from index 2 goes to 0 and -1 from
            // index 0 goes to 2. A value not in the list counts as index 0.
            int next = ((current < 0 ? 0 : current) + direction + _values.Length) % _values.Length;
            SettingsWindow.Write(Entry, _values.GetValue(next));
            // Redraws at once, so the new name appears straight after a click.
            Refresh();
        }

        internal override void Refresh()
        {
            _value.text = SettingLabels.EnumName(Def, Entry.BoxedValue);
        }
    }

    /// <summary>A hotkey, shown as a field to click and press.</summary>
    internal sealed class KeyRow : SettingRow
    {
        private readonly TMPro.TextMeshProUGUI _label;
        private readonly TMPro.TextMeshProUGUI _mark;
        /// <summary>
        /// True while a key is being captured, so Refresh leaves "Press a key..." in place.
        /// </summary>
        private bool _waiting;
        /// <summary>
        /// Set by each Refresh and read by Description, so the tooltip lists the clashes found at
        /// the last refresh.
        /// </summary>
        private List<string> _shared = new List<string>();

        internal KeyRow(ConfigEntryBase entry, SettingLabels.Def def, RectTransform area) : base(entry, def)
        {
            UiKit.KeyBox(Slot(area, "Key", 0, new Vector2(210, 30)), StartCapture, out _label);
            _mark = UiKit.Text(Slot(area, "Shared", SharedMarkX, new Vector2(24, 30)), "", UiKit.Font.Value, 20,
                UiKit.Orange, TMPro.TextAlignmentOptions.Center);
        }

        private const float SharedMarkX = 216;

        private KeyboardShortcut Current => (KeyboardShortcut)Entry.BoxedValue;

        private void StartCapture()
        {
            _waiting = true;
            _label.text = "Press a key...";
            _label.color = UiKit.Orange;
            // The second callback runs when capture ends without a key and puts the current key
            // back on the label.
            KeyCapture.Begin(OnKey, () => { _waiting = false; Refresh(); });
        }

        private void OnKey(KeyboardShortcut key)
        {
            _waiting = false;
            // Pressing the key already set writes nothing.
            if (key.Equals(Current)) { Refresh(); return; }

            // A clash writes only after the person confirms. The Refresh below runs at once, so
            // until then the box still shows the old key.
            List<string> taken = KeyConflicts.Find(key, Entry);
            if (taken.Count == 0)
                SettingsWindow.Write(Entry, key);
            else
                SettingsWindow.Confirm("Hotkey taken",
                    "Hotkey taken by " + Quoted(taken) + ", are you sure?",
                    () => SettingsWindow.Write(Entry, key));
            Refresh();
        }

        internal override void Refresh()
        {
            if (_waiting) return;
            KeyboardShortcut key = Current;
            _label.text = KeyCapture.Describe(key);
            // A shortcut without a main key is shown dimmed.
            _label.color = key.MainKey == KeyCode.None ? UiKit.DimText : Color.white;

            _shared = KeyConflicts.Find(key, Entry);
            _mark.text = _shared.Count > 0 ? "<b>!</b>" : "";
        }

        /// <summary>
        /// Adds the clash list from the last Refresh, then the capture hint, which is always shown.
        /// </summary>
        internal override string Description =>
            base.Description
            + (_shared.Count > 0 ? "\n<color=#FFA400>Also used by: " + string.Join(", ", _shared) + ".</color>" : "")
            + "\n<color=#9A9184>Click the box, then press a key (Shift, Ctrl or Alt combos work). Esc = cancel, Backspace = no key.</color>";
    }

    /// <summary>A player color: Auto or one of the named ones.</summary>
    internal sealed class ColorRow : SettingRow
    {
        private readonly TMPro.TextMeshProUGUI _autoLabel;
        /// <summary>
        /// One frame per palette entry, at the same index as Palette.Entries.
        /// </summary>
        private readonly UnityEngine.UI.Image[] _frames = new UnityEngine.UI.Image[Palette.Entries.Length];

        internal ColorRow(ConfigEntryBase entry, SettingLabels.Def def, RectTransform area) : base(entry, def)
        {
            UnityEngine.UI.Button auto = UiKit.Button(Slot(area, "Auto", 0, new Vector2(58, 30)), "Auto", 14,
                () => SettingsWindow.Write(Entry, "auto"));
            _autoLabel = auto.GetComponentInChildren<TMPro.TextMeshProUGUI>(true);

            for (int i = 0; i < Palette.Entries.Length; i++)
            {
                // A fresh local on each pass, so every swatch's callback writes its own color
                // name.
                string name = Palette.Entries[i].Item1;
                _frames[i] = UiKit.Swatch(Slot(area, name, 64 + i * 22, new Vector2(20, 20)),
                    Palette.Entries[i].Item2, () => SettingsWindow.Write(Entry, name));
            }
        }

        internal override void Refresh()
        {
            string raw = (string)Entry.BoxedValue;
            bool auto = PlayerColors.IsAuto(raw);
            // Under auto, every frame stays plain. Otherwise the frame whose palette name matches
            // the stored value is highlighted.
            Palette.TryGet(raw, out string name, out _);
            for (int i = 0; i < _frames.Length; i++)
                _frames[i].color = !auto && Palette.Entries[i].Item1 == name ? UiKit.Orange : UiKit.Hex(0, 0.6f);
            _autoLabel.color = auto ? UiKit.Orange : UiKit.DimText;
        }

        internal override string Description
        {
            get
            {
                // Trimmed and null-safe, so a value with spaces around "auto" is still judged by
                // IsAuto on clean text.
                string raw = ((string)Entry.BoxedValue ?? "").Trim();
                string shown = PlayerColors.IsAuto(raw) ? "Auto (a color picked from your name)" : raw;
                return "Your color on everyone's map. Now: " + shown + ". A #RRGGBB color can be set with /vqol color.";
            }
        }
    }

    /// <summary>A line of text, with a flag while part of it is not understood.</summary>
    internal sealed class TextRow : SettingRow
    {
        private readonly TMPro.TMP_InputField _input;
        private readonly TMPro.TextMeshProUGUI _mark;
        /// <summary>
        /// Filled by Refresh and read by Description, the same way KeyRow uses _shared.
        /// </summary>
        private readonly List<string> _problems = new List<string>();

        internal TextRow(ConfigEntryBase entry, SettingLabels.Def def, RectTransform area) : base(entry, def)
        {
            _input = UiKit.InputField(Slot(area, "Text", 0, new Vector2(296, 30)), def.Placeholder ?? "", 500,
                value => SettingsWindow.Write(Entry, value.Trim()));
            _mark = UiKit.Text(Slot(area, "Problem", 302, new Vector2(24, 30)), "", UiKit.Font.Value, 20,
                UiKit.Hex(0xFF6B5A, 1f), TMPro.TextAlignmentOptions.Center);
        }

        internal override void Refresh()
        {
            if (_input.isFocused) return; // never overwrite what the person is typing
            string raw = (string)Entry.BoxedValue ?? "";
            if (_input.text != raw) _input.SetTextWithoutNotify(raw);

            _problems.Clear();
            // Only the restock list is checked, and only once ObjectDB.instance exists. Before
            // that no flag is shown, whatever the text.
            if (Entry == StorageConfig.RestockItems && ObjectDB.instance != null)
                StorageExtras.ParseRestockList(raw, _problems);
            _mark.text = _problems.Count > 0 ? "<b>!</b>" : "";
        }

        internal override string Description =>
            base.Description + (_problems.Count > 0
                ? "\n<color=#FF6B5A>Not understood: " + string.Join(", ", _problems) + ". Use the item's name and an amount, like Wood:50.</color>"
                : "");
    }

    /// <summary>A server setting, showing the value in force.</summary>
    internal sealed class ServerRow : SettingRow
    {
        /// <summary>
        /// The source of the value shown. The Entry held by the base class is the local copy.
        /// </summary>
        private readonly ISyncedEntry _synced;
        private readonly TMPro.TextMeshProUGUI _value;

        /// <summary>
        /// The base class gets the local entry so the shared Entry and Description members still
        /// work.
        /// </summary>
        internal ServerRow(ISyncedEntry synced, SettingLabels.Def def, RectTransform area) : base(synced.LocalEntryBase, def)
        {
            _synced = synced;
            _value = UiKit.Text(Slot(area, "Value", 0, new Vector2(320, 30)), "", UiKit.Font.Value, 15,
                UiKit.DescriptionText, TMPro.TextAlignmentOptions.MidlineLeft);
        }

        internal override void Refresh()
        {
            // Shows the effective value as a string, run through Format.
            _value.text = Format(_synced.EffectiveValueAsString());
        }

        private string Format(string raw)
        {
            raw = (raw ?? "").Trim();
            // Matched case-sensitively after trimming, so only lower-case "true" and "false"
            // become On and Off.
            if (raw == "true") return "On";
            if (raw == "false") return "<color=#9A9184>" + "Off" + "</color>";
            if (raw.Length == 0) return "<color=#9A9184>" + "None" + "</color>";
            // Numbers are parsed with invariant culture, and only when the label has a unit.
            // Example: "2.50" with "×" shows "2.5×".
            if (Def.Unit.Length > 0 && float.TryParse(raw, System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out float number))
            {
                // Zero on any Stacks multiplier except StackMultiplier shows "Same as stack size".
                // Stacks.Enabled has no unit, so it never reaches this check.
                if (number == 0 && Def.Id.StartsWith("Stacks.", StringComparison.Ordinal)
                    && Def.Id != "Stacks.StackMultiplier")
                    return "<color=#9A9184>" + "Same as stack size" + "</color>";
                return number.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture) + Def.Unit;
            }
            // Lists, names and numbers without a unit are shown exactly as received.
            return raw;
        }
    }
}
