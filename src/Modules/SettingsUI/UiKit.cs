/*
 * Reads the game's Settings prefab once through Init and keeps what it finds in static fields and
 * a sprite dictionary keyed by sprite name. The builders then add UGUI components to
 * RectTransforms they are given and look those pieces up as they go. Init must run first, because
 * Text and the control builders read the font and outline fields directly. When a named sprite or
 * a material is absent, Image paints a flat fallback colour and buttons keep the default colour
 * tint instead of sprite swapping. Each control builder creates named children with Child, turns
 * off keyboard navigation, clears the event system's selection after its callback and copies the
 * game's sound prefabs onto the new control.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using VikingQoL.Core;

namespace VikingQoL.Modules.SettingsUI {
    /// <summary>
    /// Everything the settings window needs to look like the game's own settings menu.
    ///
    /// The sprites, materials, fonts and sounds are read from the game's Settings prefab.
    /// The builders below put the window together out of those pieces. Where a piece wasn't
    /// found, they use a plain stand-in.
    /// </summary>
    internal static class UiKit {
        /// <summary>
        /// Chooses face and outline in Text: Value uses the sans face with its outline, Title uses
        /// the serif face with the thin outline (or the plain one when there is no thin one), and
        /// Label uses the serif face with the plain outline.
        /// </summary>
        internal enum Font { Label, Title, Value }

        /// <summary>The Settings prefab's own scale, clamped to 0.5..2.</summary>
        internal static float WindowScale { get; private set; } = 1f;

        /// <summary>
        /// Shared colours: Orange is used for the slider handle and the input caret, ButtonText for
        /// button labels and the selected tab's label, and TabText for a tab's normal label.
        /// </summary>
        internal static readonly Color Orange = Hex(0xFFA400);
        internal static readonly Color ButtonText = Hex(0xFFA13C);
        internal static readonly Color TabText = Hex(0xB8B8B8);
        internal static readonly Color DescriptionText = Hex(0xE6DCCB);
        internal static readonly Color DimText = Hex(0x9A9184);

        /// <summary>Set once the game's prefab was found and the fonts were read from it.</summary>
        internal static bool Ready { get; private set; }

        /// <summary>
        /// Replaced on every Init call with a non-null prefab, even after Ready; a null argument
        /// never clears it.
        /// </summary>
        internal static GameObject SettingsPrefab { get; private set; }

        /// <summary>
        /// Only taken when the panel image carries a material other than its default one, so Panel
        /// only overrides the material when the game itself used a custom one.
        /// </summary>
        private static Material _panelMaterial;
        private static TMP_FontAsset _serif;
        private static TMP_FontAsset _sans;
        // The outline materials the game's own labels use: a thin one for the title, plain ones for words and numbers.
        private static Material _serifOutline, _serifThin, _sansOutline;
        /// <summary>
        /// Templates only: AddButtonSound and AddSliderSound copy their prefab fields onto each new
        /// control, and a null template leaves new controls without a sound component.
        /// </summary>
        private static ButtonSfx _buttonSfx;
        private static SliderSfx _sliderSfx;

        // Art pieces worth using, as found in the game's settings window.
        private static readonly string[] WantedSprites = {
            "woodpanel_settings",        // the panel
            "panel_interior_bkg_128",
            "panel_separator",           // the rule under a title
            "button", "button_highlight", "button_pressed",
            "button_tab", "button_tab_hover", "button_tab_selected",
            "checkbox", "checkbox_marker",
            "UISprite", "Background"     // scrollbar handle and rail
        };

        /// <summary>
        /// Filled by AddSprite during Init, where the first sprite seen under a name wins, and read
        /// by GetSprite; nothing ever removes entries.
        /// </summary>
        private static readonly Dictionary<string, Sprite> Sprites = new Dictionary<string, Sprite>();

        /// <summary>
        /// Found the game's prefab? Remembers it (the window opens from the resident one), takes
        /// the scale it's placed at as the window's own, and reads sprites, materials, fonts and
        /// sounds from it. Safe to call more than once.
        /// </summary>
        internal static bool Init(GameObject settingsPrefab) {
            // Stored before the Ready check, so a repeat call with another prefab updates which
            // prefab is remembered but does not re-read its look.
            if (settingsPrefab != null) SettingsPrefab = settingsPrefab;
            // Once ready, this returns true at once, even when the argument is null.
            if (Ready) return true;
            // Ready stays false after a failed call, so a later call with a non-null prefab tries
            // the whole read again.
            if (settingsPrefab == null) {
                Log.Warn("Settings window: the game's Settings prefab wasn't found, so there's no VikingQoL button. The config file still works.");
                return false;
            }

            // A throw part way through keeps whatever was collected up to that point and still
            // falls through to the fallbacks and the logging below.
            try {
                // Only the x scale is read; for example, 0.3 becomes 0.5 and 3 becomes 2.
                WindowScale = Mathf.Clamp(settingsPrefab.transform.localScale.x, 0.5f, 2f);

                // The true argument also includes inactive children, so images on hidden tabs are
                // gathered as well.
                foreach (Image image in settingsPrefab.GetComponentsInChildren<Image>(true)) {
                    AddSprite(image.sprite);
                    if (image.sprite != null && image.sprite.name == "woodpanel_settings"
                        && image.material != null && image.material != image.defaultMaterial)
                        _panelMaterial = image.material;
                }

                // Hover, pressed and selected sprites live only in the Selectables' sprite states,
                // not on any Image, so they have to be collected from here.
                foreach (Selectable selectable in settingsPrefab.GetComponentsInChildren<Selectable>(true)) {
                    SpriteState state = selectable.spriteState;
                    AddSprite(state.highlightedSprite);
                    AddSprite(state.pressedSprite);
                    AddSprite(state.selectedSprite);
                }

                // Text: the game's two faces (Averia Serif for words, Averia Sans for numbers)
                // and their outline materials.
                foreach (TMP_Text label in settingsPrefab.GetComponentsInChildren<TMP_Text>(true)) {
                    // Labels without a font give neither a face nor a material.
                    if (label.font == null) continue;
                    string fontName = label.font.name;
                    // When there is no material, the name is empty and matches neither suffix
                    // test, so only the face is taken.
                    string materialName = label.fontSharedMaterial ? label.fontSharedMaterial.name : "";
                    // The first match for each slot is kept through the ?? operator. A name ending
                    // in "Outline (Thin)" does not end in "Outline", so the two tests never claim
                    // the same material.
                    if (fontName.Contains("AveriaSerif")) {
                        _serif = _serif ?? label.font;
                        if (materialName.EndsWith("Outline (Thin)"))
                            _serifThin = _serifThin ?? label.fontSharedMaterial;
                        else if (materialName.EndsWith("Outline"))
                            _serifOutline = _serifOutline ?? label.fontSharedMaterial;
                    } else if (fontName.Contains("AveriaSans")) {
                        // The sans face has no thin slot; only a plain outline is looked for.
                        _sans = _sans ?? label.font;
                        if (materialName.EndsWith("Outline"))
                            _sansOutline = _sansOutline ?? label.fontSharedMaterial;
                    }
                }

                // The game's sounds: the first button sound with a prefab, and a slider sound
                // (preferably one with a prefab).
                _buttonSfx = settingsPrefab.GetComponentsInChildren<ButtonSfx>(true)
                    .FirstOrDefault(s => s.m_sfxPrefab != null);
                // Prefers a slider sound with a prefab, otherwise takes the first SliderSfx found
                // at all, whose fields are then copied as they are.
                SliderSfx[] sliderSfxs = settingsPrefab.GetComponentsInChildren<SliderSfx>(true);
                _sliderSfx = sliderSfxs.FirstOrDefault(s => s.m_valueChangedSoundPrefab != null)
                    ?? sliderSfxs.FirstOrDefault();
            } catch (Exception e) {
                // Only the message is logged; the partial results stay in use.
                Log.Warn($"Settings window: couldn't read the game's look: {e.Message}");
            }

            // Each face falls back on the other, so one found face serves both Label and Value
            // text; Ready needs at least one of them.
            _serif = _serif ?? _sans;
            _sans = _sans ?? _serif;
            Ready = _serif != null;

            // The list only feeds the log below; each builder already handles a missing piece on
            // its own.
            List<string> missing = WantedSprites.Where(n => !Sprites.ContainsKey(n)).ToList();
            if (_panelMaterial == null) missing.Add("panel material");
            if (_serifOutline == null) missing.Add("label font outline");
            if (_sansOutline == null) missing.Add("value font outline");
            if (_buttonSfx == null) missing.Add("button sound");
            if (_sliderSfx == null) missing.Add("slider sound");

            if (!Ready)
                Log.Warn("Settings window: the game's fonts weren't found, so there's no VikingQoL button. The config file still works.");
            else if (missing.Count > 0)
                Log.Warn($"Settings window: using plain stand-ins for: {string.Join(", ", missing)} (a game update probably renamed them).");
            else
                Log.Debug("Settings window: all pieces of the game's look found.");

            // When the debug logging option is on, the prefab's whole hierarchy is logged,
            // including the sprite names that the lookups above match against.
            if (ModConfig.DebugLogging.Value)
                Log.Debug("Settings prefab tree:\n" + DumpTree(settingsPrefab.transform));
            // A non-null prefab can still give false here, when no label in it uses either face.
            return Ready;
        }

        /// <summary>
        /// The first sprite under a given name is kept, and later ones with the same name are
        /// ignored.
        /// </summary>
        private static void AddSprite(Sprite sprite) {
            if (sprite != null && !Sprites.ContainsKey(sprite.name)) Sprites[sprite.name] = sprite;
        }

        /// <summary>
        /// Returns null for names that were never collected; the builders treat null as "use the
        /// fallback".
        /// </summary>
        private static Sprite GetSprite(string name) => Sprites.TryGetValue(name, out var sprite) ? sprite : null;

        /// <summary>
        /// Splits a 24-bit RGB value into channels; for example 0xFFA400 gives r = 255/255 = 1, g =
        /// 0xA4 = 164/255 ≈ 0.643 and b = 0, with the given alpha.
        /// </summary>
        internal static Color Hex(uint rgb, float alpha = 1f) => new Color(
            ((rgb >> 16) & 0xFF) / 255f, ((rgb >> 8) & 0xFF) / 255f, (rgb & 0xFF) / 255f, alpha);

        // --- building blocks -------------------------------------------------

        internal static RectTransform Child(Transform parent, string name) {
            // The new object takes the parent's layer so it is drawn and hit-tested like its
            // siblings. SetParent with false keeps the default local values instead of a world
            // position, and the cast holds because the object is created with a RectTransform.
            var go = new GameObject(name, typeof(RectTransform)) { layer = parent.gameObject.layer };
            go.transform.SetParent(parent, false);
            return (RectTransform)go.transform;
        }

        /// <summary>
        /// Fills the parent minus the given insets; for example, Stretch(6, 6, 4, 4) leaves 6 units
        /// at each side and 4 at the top and bottom. The right and top values are negated because
        /// offsetMax is measured from the top-right corner.
        /// </summary>
        internal static RectTransform Stretch(this RectTransform rt, float left = 0, float right = 0, float top = 0, float bottom = 0) {
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.offsetMin = new Vector2(left, bottom);
            rt.offsetMax = new Vector2(-right, -top);
            return rt;
        }

        /// <summary>
        /// Both anchors sit on one point, so sizeDelta is the absolute size; anchor and pivot (0,
        /// 0.5) at position zero put the rect's left-middle on the parent's left-middle.
        /// </summary>
        internal static RectTransform Place(this RectTransform rt, Vector2 anchor, Vector2 pivot, Vector2 position, Vector2 size) {
            rt.anchorMin = anchor;
            rt.anchorMax = anchor;
            rt.pivot = pivot;
            rt.anchoredPosition = position;
            rt.sizeDelta = size;
            return rt;
        }

        /// <summary>
        /// A full-width strip hanging fromTop below the parent's top edge; sizeDelta.x of -2 ×
        /// margin makes it narrower by margin at each side, so a margin of 10 leaves it 20 units
        /// narrower and centred.
        /// </summary>
        internal static RectTransform TopBand(this RectTransform rt, float fromTop, float height, float margin = 0f) {
            rt.anchorMin = new Vector2(0f, 1f);
            rt.anchorMax = new Vector2(1f, 1f);
            rt.pivot = new Vector2(0.5f, 1f);
            rt.anchoredPosition = new Vector2(0f, -fromTop);
            rt.sizeDelta = new Vector2(-2f * margin, height);
            return rt;
        }

        /// <summary>Stop the event system keeping a button lit after a click.</summary>
        internal static void Deselect() {
            // Does nothing when there is no event system.
            if (EventSystem.current != null) EventSystem.current.SetSelectedGameObject(null);
        }

        /// <summary>
        /// Navigation is a struct, so it is copied, changed and assigned back.
        /// </summary>
        private static void NoNavigation(Selectable selectable) {
            var nav = selectable.navigation;
            nav.mode = Navigation.Mode.None;
            selectable.navigation = nav;
        }

        /// <summary>
        /// Sliced only when slicing is asked for, the shape needn't be kept, the sprite was found
        /// and it has a border; otherwise Simple. The colour is white when the sprite was found or
        /// no sprite was asked for, so the fallback shows only when a named sprite is missing. For
        /// example, a found "checkbox" with keepShape gives Simple, preserveAspect on and white.
        /// </summary>
        internal static Image Image(RectTransform rt, string sprite, Color fallback, bool sliced = true, bool keepShape = false) {
            var image = rt.gameObject.AddComponent<Image>();
            Sprite s = sprite != null ? GetSprite(sprite) : null;
            image.sprite = s;
            image.type = sliced && !keepShape && s != null && s.border != Vector4.zero ? UnityEngine.UI.Image.Type.Sliced : UnityEngine.UI.Image.Type.Simple;
            image.preserveAspect = keepShape && s != null;
            image.color = s != null || sprite == null ? Color.white : fallback;
            return image;
        }

        /// <summary>The game's wood panel (woodpanel_settings), with its material when it could be read.</summary>
        internal static Image Panel(RectTransform rt) {
            // The material is only applied together with the found sprite, never to the flat
            // fallback colour.
            Image image = Image(rt, "woodpanel_settings", Hex(0x3A2A1C, 0.98f));
            if (_panelMaterial != null && image.sprite != null) image.material = _panelMaterial;
            return image;
        }

        /// <summary>The game's rule under a table title (panel_separator).</summary>
        internal static Image Separator(RectTransform rt) =>
            Image(rt, "panel_separator", Hex(0x8C6A3F, 0.8f), sliced: false);

        /// <summary>
        /// Text in the game's fonts, with their outline materials ("Thin" for the title, plain
        /// for the rest).
        /// </summary>
        internal static TextMeshProUGUI Text(RectTransform rt, string text, Font font, float size, Color color,
                TextAlignmentOptions align = TextAlignmentOptions.MidlineLeft) {
            // If the chosen outline is null, the label keeps the face's default material.
            var label = rt.gameObject.AddComponent<TextMeshProUGUI>();
            label.font = font == Font.Value ? _sans : _serif;
            Material outline = font == Font.Title ? _serifThin ?? _serifOutline
                : font == Font.Value ? _sansOutline : _serifOutline;
            if (outline != null) label.fontSharedMaterial = outline;
            label.fontSize = size;
            label.color = color;
            label.alignment = align;
            // Long text stays on one line and is cut with an ellipsis. raycastTarget is off so
            // clicks fall through to the control underneath.
            label.textWrappingMode = TextWrappingModes.NoWrap;
            label.overflowMode = TextOverflowModes.Ellipsis;
            label.raycastTarget = false;
            label.richText = true;
            label.text = text;
            return label;
        }

        /// <summary>A game button (images button, button_highlight, button_pressed): orange label.</summary>
        internal static Button Button(RectTransform rt, string label, float fontSize, Action onClick) {
            // Sprite swapping is only switched on when all three sprites were found; otherwise the
            // Button keeps its default colour tint over the flat colour.
            Image background = Image(rt, "button", Hex(0x5A4330, 1f));
            var button = rt.gameObject.AddComponent<Button>();
            button.targetGraphic = background;
            Sprite highlight = GetSprite("button_highlight");
            Sprite pressed = GetSprite("button_pressed");
            if (background.sprite != null && highlight != null && pressed != null) {
                button.transition = Selectable.Transition.SpriteSwap;
                button.spriteState = new SpriteState {
                    highlightedSprite = highlight,
                    pressedSprite = pressed,
                    selectedSprite = highlight
                };
            }
            NoNavigation(button);

            RectTransform face = Stretch(Child(rt, "Label"), 6, 6, 4, 4);
            Text(face, label, Font.Label, fontSize, ButtonText, TextAlignmentOptions.Center);
            // Clearing the selection after the callback stops the selected sprite, which is the
            // highlight, from staying on after a click.
            button.onClick.AddListener(() => { onClick(); Deselect(); });
            // Adds no sound when Init found no button sound.
            AddButtonSound(button.gameObject);
            return button;
        }

        /// <summary>
        /// A page tab (images button_tab/button_tab_hover/button_tab_selected); the "Selected"
        /// child is shown from code on whichever tab is open.
        /// </summary>
        internal static Button TabButton(RectTransform rt, string label, Action onClick, out GameObject selected) {
            // Works like Button, except that the pressed sprite is the tab's selected sprite.
            Image face = Image(rt, "button_tab", Hex(0x4A3828, 1f));
            var button = rt.gameObject.AddComponent<Button>();
            button.targetGraphic = face;
            Sprite highlight = GetSprite("button_tab_hover");
            Sprite pressed = GetSprite("button_tab_selected");
            if (face.sprite != null && highlight != null && pressed != null) {
                button.transition = Selectable.Transition.SpriteSwap;
                button.spriteState = new SpriteState {
                    highlightedSprite = highlight,
                    pressedSprite = pressed,
                    selectedSprite = highlight
                };
            }
            NoNavigation(button);

            RectTransform normalLabel = Stretch(Child(rt, "Label"), 6, 6, 4, 4);
            Text(normalLabel, label, Font.Label, 15f, TabText, TextAlignmentOptions.Center);

            // The "Selected" child covers the whole tab and, as the later sibling, draws over the
            // normal label with a larger orange label. It is left active as created, so it shows
            // until the caller hides it, and it takes no raycasts so clicks still reach the
            // button.
            RectTransform bookmark = Stretch(Child(rt, "Selected"), 0, 0, 0, 0);
            Image bookmarkFace = Image(bookmark, "button_tab_selected", Hex(0x6B5034));
            bookmarkFace.raycastTarget = false;
            Text(Stretch(Child(bookmark, "Label"), 4, 4, 0, 0), label, Font.Label, 17f, ButtonText, TextAlignmentOptions.Center);
            selected = bookmark.gameObject;

            button.onClick.AddListener(() => { onClick(); Deselect(); });
            AddButtonSound(button.gameObject);
            return button;
        }

        /// <summary>A checkbox (images checkbox, checkbox_marker).</summary>
        internal static Toggle Toggle(RectTransform rt, Action<bool> onChange) {
            // keepShape forces a Simple image with preserved aspect, whatever sliced says.
            Image box = Image(rt, "checkbox", Hex(0x1E1A16, 1f), sliced: true, keepShape: true);
            RectTransform markerRect = Stretch(Child(rt, "Checkmark"), 0, 0, 0, 0);
            Image marker = Image(markerRect, "checkbox_marker", Hex(0xFFAD1A), sliced: true, keepShape: true);
            // Without the marker sprite, the flat square is inset 5 units on each side so the box
            // still shows around it.
            if (marker.sprite == null) Stretch(markerRect, 5, 5, 5, 5);
            // Set again after Image, which turns a found sprite white, so the found sprite is
            // tinted as well.
            marker.color = Hex(0xFFAD1A);
            marker.raycastTarget = false;

            var toggle = rt.gameObject.AddComponent<Toggle>();
            toggle.targetGraphic = box;
            toggle.graphic = marker;
            toggle.transition = Selectable.Transition.ColorTint;
            toggle.colors = Tint(Hex(0x9C9C9C), Hex(0xF5F5F5), Hex(0xC8C8C8), Hex(0xC8C8C8, 0.5f));
            NoNavigation(toggle);
            // Assigning isOn from code also runs onChange and plays no part in the tint;
            // SetIsOnWithoutNotify skips the listener.
            toggle.onValueChanged.AddListener(v => { onChange(v); Deselect(); });
            AddButtonSound(toggle.gameObject);
            return toggle;
        }

        /// <summary>A slider in whole steps: a plain rail with a fill, and the checkbox_marker sprite as its handle.</summary>
        internal static Slider Slider(RectTransform rt, int steps, Action<int> onChange) {
            // Rail and fill area take the middle half of the slider's height (0.25 to 0.75).
            RectTransform rail = Child(rt, "Background");
            rail.anchorMin = new Vector2(0f, 0.25f);
            rail.anchorMax = new Vector2(1f, 0.75f);
            rail.offsetMin = rail.offsetMax = Vector2.zero;
            Image railImage = rail.gameObject.AddComponent<Image>();

            RectTransform area = Child(rt, "Fill Area");
            area.anchorMin = new Vector2(0f, 0.25f);
            area.anchorMax = new Vector2(1f, 0.75f);
            area.offsetMin = new Vector2(2f, 2f);
            area.offsetMax = new Vector2(-2f, -2f);
            RectTransform fillRect = Child(area, "Fill");
            // The Slider sets the fill's anchors from the value, so only its offsets are zeroed
            // here.
            fillRect.offsetMin = fillRect.offsetMax = Vector2.zero;
            Image fill = fillRect.gameObject.AddComponent<Image>();
            fill.color = Hex(0xA5A5A5);
            fill.raycastTarget = false;

            // Inset 5 units at each side, so the handle's centre travels within the rail's inner
            // width.
            RectTransform slideArea = Stretch(Child(rt, "Handle Slide Area"), 5, 5, 0, 0);
            RectTransform handleRect = Child(slideArea, "Handle");
            Image handle = Image(handleRect, "checkbox_marker", Orange);
            // With the sprite the handle is 28 × 8, without it 12 × 8; the Slider sets its
            // anchors.
            handleRect.sizeDelta = handle.sprite != null ? new Vector2(28f, 8f) : new Vector2(12f, 8f);
            handle.color = Orange;

            var slider = rt.gameObject.AddComponent<Slider>();
            slider.fillRect = fillRect;
            slider.handleRect = handleRect;
            // The colour tint acts on the rail, not on the handle.
            slider.targetGraphic = railImage;
            slider.direction = UnityEngine.UI.Slider.Direction.LeftToRight;
            slider.colors = Tint(Hex(0x454545), Hex(0x6E6E6E), Hex(0x8A8A8A), Hex(0, 0.5f));
            slider.minValue = 0;
            // The maximum is at least 1; steps of 0 or less give a 0..1 range, and 10 gives values
            // 0 to 10 (eleven positions).
            slider.maxValue = Mathf.Max(1, steps);
            slider.wholeNumbers = true;
            NoNavigation(slider);
            // wholeNumbers already keeps the value whole; rounding turns the float into the int
            // the callback takes.
            slider.onValueChanged.AddListener(v => onChange(Mathf.RoundToInt(v)));
            AddSliderSound(slider);
            return slider;
        }

        /// <summary>Numeric stepper: a dark value slot with the value drawn into it, and arrow buttons at either end.</summary>
        internal static TextMeshProUGUI Stepper(RectTransform rt, Action<int> onStep) {
            // Arrow buttons are square with sides equal to rt.sizeDelta.y, so the caller must size
            // rt before this call. A height of 30, for example, gives 30 × 30 arrows and a value
            // slot inset 34 at each side.
            float arrow = rt.sizeDelta.y;
            RectTransform slot = Stretch(Child(rt, "Value"), arrow + 4, arrow + 4, 2, 2);
            var background = slot.gameObject.AddComponent<Image>();
            background.color = Hex(0, 0.47f);
            background.raycastTarget = false;
            // Returned so the caller can write the value into it; the arrows only report -1 or +1
            // through onStep.
            var label = Text(Stretch(Child(slot, "Text"), 4, 4, 0, 0), "", Font.Value, 16f, Color.white, TextAlignmentOptions.Center);

            // Built through Button with an empty label and size 0; ArrowLabel then sets the real
            // text.
            Button left = Button(Place(Child(rt, "Left"), new Vector2(0, .5f), new Vector2(0, .5f), Vector2.zero, new Vector2(arrow, arrow)),
                "", 0f, () => onStep(-1));
            Button right = Button(Place(Child(rt, "Right"), new Vector2(1, .5f), new Vector2(1, .5f), Vector2.zero, new Vector2(arrow, arrow)),
                "", 0f, () => onStep(1));
            ArrowLabel(left, "<");
            ArrowLabel(right, ">");
            return label;
        }

        /// <summary>
        /// Finds the label Button created and switches it to the sans face at 22 points, lifted 2
        /// units from the bottom.
        /// </summary>
        private static void ArrowLabel(Button button, string arrow) {
            TMP_Text text = button.GetComponentInChildren<TMP_Text>(true);
            text.font = _sans;
            if (_sansOutline != null) text.fontSharedMaterial = _sansOutline;
            text.fontSize = 22f;
            text.text = arrow;
            Stretch((RectTransform)text.transform, 0, 0, 0, 2f);
        }

        /// <summary>A key box: a dark slot that shows the key bind and calls back when pressed.</summary>
        internal static Button KeyBox(RectTransform rt, Action onClick, out TextMeshProUGUI label) {
            Image background = rt.gameObject.AddComponent<Image>();
            var button = rt.gameObject.AddComponent<Button>();
            button.targetGraphic = background;
            // The image has no sprite and stays white, so these tint colours are all the box
            // shows: half-transparent black when idle.
            button.colors = Tint(Hex(0, 0.5f), Hex(0x949494), Hex(0xC7C7C7), Hex(0, 0.25f));
            NoNavigation(button);
            label = Text(Stretch(Child(rt, "Label"), 6, 6, 2, 2), "", Font.Value, 15f, Color.white, TextAlignmentOptions.Center);
            button.onClick.AddListener(() => { onClick(); Deselect(); });
            AddButtonSound(button.gameObject);
            return button;
        }

        /// <summary>A single-line text field on a dark slot.</summary>
        internal static TMP_InputField InputField(RectTransform rt, string placeholder, int limit, Action<string> onDone) {
            Image background = rt.gameObject.AddComponent<Image>();
            background.color = Hex(0, 0.47f);

            RectTransform area = Stretch(Child(rt, "Text Area"), 8, 8, 2, 2);
            // Clips the text to the area while the field scrolls long input sideways.
            area.gameObject.AddComponent<RectMask2D>();
            var place = Text(Stretch(Child(area, "Placeholder"), 0, 0, 0, 0), placeholder,
                Font.Value, 14f, Hex(0xFFFFFF, 0.35f), TextAlignmentOptions.MidlineLeft);
            place.fontStyle = FontStyles.Italic;
            var ink = Text(Stretch(Child(area, "Text"), 0, 0, 0, 0), "", Font.Value, 15f, Color.white, TextAlignmentOptions.MidlineLeft);
            // Overflow instead of the ellipsis Text set, so typed text is not cut with an ellipsis
            // and the mask clips it instead.
            ink.overflowMode = TextOverflowModes.Overflow;

            var field = rt.gameObject.AddComponent<TMP_InputField>();
            field.targetGraphic = background;
            field.textViewport = area;
            field.textComponent = ink;
            field.placeholder = place;
            field.fontAsset = ink.font;
            field.pointSize = 15f;
            field.lineType = TMP_InputField.LineType.SingleLine;
            // In TextMeshPro's input field, a limit of 0 means no limit.
            field.characterLimit = limit;
            field.caretColor = Orange;
            // Without customCaretColor the caretColor is not used.
            field.customCaretColor = true;
            field.selectionColor = Hex(0xFFA400, 0.35f);
            field.colors = Tint(Color.white, Hex(0xE0E0E0), Color.white, Hex(0xFFFFFF, 0.5f));
            NoNavigation(field);
            // onEndEdit fires both on submit and when the field loses focus.
            field.onEndEdit.AddListener(value => onDone(value));
            return field;
        }

        /// <summary>A clickable colour swatch: a bordered slot with the colour inside.</summary>
        internal static Image Swatch(RectTransform rt, Color color, Action onClick) {
            // The returned Image is the dark border; the colour sits on the child "Color", which
            // is also the tint target, so pressing darkens the colour itself.
            Image border = rt.gameObject.AddComponent<Image>();
            border.color = Hex(0, 0.6f);
            Image face = Stretch(Child(rt, "Color"), 3, 3, 3, 3).gameObject.AddComponent<Image>();
            face.color = color;
            face.raycastTarget = false;
            var button = rt.gameObject.AddComponent<Button>();
            button.targetGraphic = face;
            button.colors = Tint(Color.white, Color.white, Hex(0xC8C8C8), Hex(0xFFFFFF, 0.5f));
            NoNavigation(button);
            button.onClick.AddListener(() => { onClick(); Deselect(); });
            AddButtonSound(button.gameObject);
            return border;
        }

        /// <summary>A vertical scroll view with a scrollbar at its right; returns the content area the rows go into.</summary>
        internal static RectTransform ScrollList(RectTransform rt, out WheelScrollRect scroll) {
            // 18 units are left free at the right for the scrollbar, which sits 4 to 12 units in
            // from the edge. The clear Image gives the viewport a raycast surface so scrolling
            // over empty space still works.
            RectTransform viewport = Stretch(Child(rt, "Viewport"), 0, 18, 0, 0);
            viewport.gameObject.AddComponent<RectMask2D>();
            viewport.gameObject.AddComponent<Image>().color = Color.clear;

            RectTransform content = Child(viewport, "Content");
            // Content hangs from the top; the layout group sizes each row's width and height and
            // widens rows to the full width, while the size fitter sets the content's height to
            // the sum.
            content.anchorMin = new Vector2(0f, 1f);
            content.anchorMax = new Vector2(1f, 1f);
            content.pivot = new Vector2(0.5f, 1f);
            content.anchoredPosition = Vector2.zero;
            content.sizeDelta = Vector2.zero;
            var layout = content.gameObject.AddComponent<VerticalLayoutGroup>();
            layout.padding = new RectOffset(20, 20, 12, 16);
            layout.spacing = 2f;
            layout.childControlWidth = true;
            layout.childControlHeight = true;
            layout.childForceExpandWidth = true;
            layout.childForceExpandHeight = false;
            content.gameObject.AddComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;

            RectTransform bar = Child(rt, "Scrollbar");
            bar.anchorMin = new Vector2(1f, 0f);
            bar.anchorMax = new Vector2(1f, 1f);
            bar.pivot = new Vector2(1f, 0.5f);
            bar.offsetMin = new Vector2(-12f, 4f);
            bar.offsetMax = new Vector2(-4f, -4f);
            Image barRail = Image(bar, "Background", Hex(0, 0.59f));
            barRail.color = Hex(0, 0.59f);
            // A "Sliding Area" stretched over the bar holds the handle; the Scrollbar moves and
            // resizes the handle through its anchors.
            RectTransform handleSlot = Stretch(Child(Stretch(Child(bar, "Sliding Area"), 0, 0, 0, 0), "Handle"), 0, 0, 0, 0);
            Image handle = Image(handleSlot, "UISprite", Hex(0xE39E53), sliced: true);
            var scrollbar = bar.gameObject.AddComponent<Scrollbar>();
            scrollbar.handleRect = handleSlot;
            scrollbar.targetGraphic = handle;
            // BottomToTop matches the vertical scroll position, where 1 is the top.
            scrollbar.direction = Scrollbar.Direction.BottomToTop;
            scrollbar.colors = Tint(Hex(0xE39E53), Hex(0xF2B877), Hex(0xC98A44), Hex(0xC8C8C8, 0.5f));
            NoNavigation(scrollbar);

            scroll = rt.gameObject.AddComponent<WheelScrollRect>();
            scroll.viewport = viewport;
            scroll.content = content;
            scroll.horizontal = false;
            scroll.vertical = true;
            scroll.movementType = ScrollRect.MovementType.Clamped;
            scroll.verticalScrollbar = scrollbar;
            // AutoHide hides the bar while the content fits in the viewport.
            scroll.verticalScrollbarVisibility = ScrollRect.ScrollbarVisibility.AutoHide;
            scroll.scrollSensitivity = 90f;
            return content;
        }

        /// <summary>
        /// The selected colour equals normal, so a control left selected does not look highlighted;
        /// changes fade over 0.1 seconds.
        /// </summary>
        private static ColorBlock Tint(Color normal, Color highlighted, Color pressed, Color disabled) {
            ColorBlock colors = ColorBlock.defaultColorBlock;
            colors.normalColor = normal;
            colors.highlightedColor = highlighted;
            colors.pressedColor = pressed;
            colors.selectedColor = normal;
            colors.disabledColor = disabled;
            colors.colorMultiplier = 1f;
            colors.fadeDuration = 0.1f;
            return colors;
        }

        // --- sounds: the game's own prefabs ----------------------------------

        private static void AddButtonSound(GameObject go) {
            // Only the six prefab references are copied from the template.
            if (_buttonSfx == null) return;
            var sound = go.AddComponent<ButtonSfx>();
            sound.m_sfxPrefab = _buttonSfx.m_sfxPrefab;
            sound.m_sfxPrefabVibrationOnly = _buttonSfx.m_sfxPrefabVibrationOnly;
            sound.m_selectSfxPrefab = _buttonSfx.m_selectSfxPrefab;
            sound.m_selectSfxPrefabVibrationOnly = _buttonSfx.m_selectSfxPrefabVibrationOnly;
            sound.m_enterSfxPrefab = _buttonSfx.m_enterSfxPrefab;
            sound.m_enterSfxPrefabVibrationOnly = _buttonSfx.m_enterSfxPrefabVibrationOnly;
        }

        /// <summary>
        /// Copies the value-changed sound and vibration prefabs from the template, if Init found
        /// one.
        /// </summary>
        private static void AddSliderSound(Slider slider) {
            if (_sliderSfx == null) return;
            var sound = slider.gameObject.AddComponent<SliderSfx>();
            sound.m_valueChangedSoundPrefab = _sliderSfx.m_valueChangedSoundPrefab;
            sound.m_valueChangedVibrationPrefab = _sliderSfx.m_valueChangedVibrationPrefab;
        }

        // --- debugging -------------------------------------------------------

        private static string DumpTree(Transform root) {
            // Each line is indented two spaces per level and holds the object's name, a bar and
            // its components, minus RectTransform and CanvasRenderer, with an Image's sprite name
            // in brackets; null entries are skipped.
            var sb = new System.Text.StringBuilder();
            void Walk(Transform t, int depth) {
                sb.Append(' ', depth * 2).Append(t.name).Append(" |");
                foreach (Component c in t.GetComponents<Component>()) {
                    if (c == null || c is RectTransform || c is CanvasRenderer) continue;
                    sb.Append(' ').Append(c.GetType().Name);
                    if (c is Image img && img.sprite != null) sb.Append('[').Append(img.sprite.name).Append(']');
                }
                sb.Append('\n');
                // Recurses once per child, so the recursion is as deep as the hierarchy.
                foreach (Transform child in t) Walk(child, depth + 1);
            }
            Walk(root, 0);
            return sb.ToString();
        }
    }
}
