// Plain stand-in for Valheim: the Esc menu with its Settings prefab, and the small UI components the game's prefabs carry.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Awake makes the hidden menu root on a canvas, and Start adds the buttons and takes the Settings
/// prefab. SettingsPrefab builds that prefab once under an inactive root and keeps it in s_asset.
/// Update stacks the active buttons m_entrySpacing apart whenever m_rebuildLayout is set. On Esc,
/// an open menu hides unless a settings copy is up, and a closed one opens only for a local player
/// while no inventory, map, console, text input, popup or chat is in use. OnSettings keeps at most
/// one settings copy, which OnSettingsClosed destroys.
/// </summary>
public class Menu : MonoBehaviour
{
    public static Menu instance;

    public RectTransform m_root;
    public RectTransform m_menuEntries;
    public Button m_settingsButton;
    public GameObject m_settingsPrefab;
    public GameObject m_settingsInstance { get; set; }
    public bool m_rebuildLayout;
    public float m_entrySpacing = 40f;

    public void Awake()
    {
        instance = this;
        // The settings panels are built under the menu, so the menu sits on a canvas.
        if (GetComponentInParent<Canvas>() == null) gameObject.AddComponent<Canvas>();
        m_root = GuiBuild.Rect("Menu", transform);
        m_root.gameObject.SetActive(false);
    }

    public void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    // The menu's buttons and the game's Settings prefab.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Start()
    {
        m_menuEntries = GuiBuild.Rect("MenuEntries", m_root);
        GuiBuild.Button("Continue", m_menuEntries, "$menu_continue").onClick.AddListener(Hide);
        m_settingsButton = GuiBuild.Button("Settings", m_menuEntries, "$menu_settings");
        m_settingsButton.onClick.AddListener(OnSettings);
        // Logout and Exit get no listener in this stub, so clicking them does nothing, unlike the
        // game's menu, where they log out and quit.
        GuiBuild.Button("Logout", m_menuEntries, "$menu_logout");
        GuiBuild.Button("Exit", m_menuEntries, "$menu_exit");
        m_settingsPrefab = SettingsPrefab.Asset();
        m_rebuildLayout = true;
    }

    public static bool IsVisible() => instance != null && instance.m_root.gameObject.activeInHierarchy;

    public void Show()
    {
        m_root.gameObject.SetActive(true);
        m_rebuildLayout = true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Hide()
    {
        m_root.gameObject.SetActive(false);
    }

    // The game's settings panel opens as a copy of the prefab.
    public void OnSettings()
    {
        if (m_settingsInstance != null) return;
        m_settingsInstance = Instantiate(m_settingsPrefab, transform);
        m_settingsInstance.SetActive(true);
    }

    public void OnSettingsClosed()
    {
        if (m_settingsInstance != null) Destroy(m_settingsInstance);
        m_settingsInstance = null;
    }

    public void Update()
    {
        if (m_rebuildLayout && m_menuEntries != null)
        {
            m_rebuildLayout = false;
            int row = 0;
            foreach (Transform child in m_menuEntries)
                if (child.gameObject.activeSelf && child is RectTransform rt)
                    rt.anchoredPosition = new Vector2(0f, -m_entrySpacing * row++);
        }
        if (!ZInput.GetKeyDown(KeyCode.Escape)) return;
        if (m_root.gameObject.activeSelf)
        {
            // An open settings panel closes first.
            if (m_settingsInstance == null) Hide();
            return;
        }
        bool busy = InventoryGui.IsVisible() || (InventoryGui.instance != null && InventoryGui.instance.m_hiddenFrame == Time.frameCount)
            || Minimap.IsOpen() || Console.IsVisible() || TextInput.IsVisible() || UnifiedPopup.IsVisible()
            || (Chat.instance != null && Chat.instance.HasFocus());
        if (!busy && Player.m_localPlayer != null) Show();
    }
}

// The game's Settings prefab in its plainest form: the pieces the settings window reads its look from.
internal static class SettingsPrefab
{
    public static GameObject s_asset;

    // A prefab is an asset: built once, outside any world (an inactive root), so it outlives every menu.
    internal static GameObject Asset()
    {
        if (s_asset != null) return s_asset;
        var templates = GuiBuild.Rect("Templates", null).gameObject;
        templates.SetActive(false);
        return s_asset = Build(templates.transform);
    }

    internal static GameObject Build(Transform parent)
    {
        var root = GuiBuild.Rect("Settings", parent);
        var shader = new Shader("UI/Default");
        Image panel = root.gameObject.AddComponent<Image>();
        panel.sprite = Named("woodpanel_settings");
        panel.material = new Material(shader) { name = "litpanel" };
        Images(root, "panel_interior_bkg_128", "panel_separator", "checkbox", "checkbox_marker", "UISprite", "Background");

        var serif = GuiBuild.Serif;
        var sans = new TMP_FontAsset { name = "AveriaSansLibre-Bold SDF" };
        Label(root, "Title", "$settings_controls", serif, new Material(shader) { name = "AveriaSerifLibre-Bold SDF Outline" });
        Label(root, "Caption", "$settings_gamepad", serif, new Material(shader) { name = "AveriaSerifLibre-Bold SDF Outline (Thin)" });
        Label(root, "Value", "100", sans, new Material(shader) { name = "AveriaSansLibre-Bold SDF Outline" });

        Button button = GuiBuild.Button("Ok", root, "$settings_ok");
        button.GetComponent<Image>().sprite = Named("button");
        button.spriteState = new SpriteState { highlightedSprite = Named("button_highlight"), pressedSprite = Named("button_pressed"), selectedSprite = Named("button_highlight") };
        ButtonSfx sfx = button.GetComponent<ButtonSfx>();
        sfx.m_sfxPrefab = new GameObject("sfx_gui_button");
        sfx.m_selectSfxPrefab = new GameObject("sfx_gui_select");
        sfx.m_sfxPrefab.transform.SetParent(parent, false);
        sfx.m_selectSfxPrefab.transform.SetParent(parent, false);

        Button tab = GuiBuild.Button("Tab", root, "$settings_controls");
        tab.GetComponent<Image>().sprite = Named("button_tab");
        tab.spriteState = new SpriteState { highlightedSprite = Named("button_tab_hover"), pressedSprite = Named("button_tab_selected"), selectedSprite = Named("button_tab_selected") };

        var sliderRt = GuiBuild.Rect("Slider", root);
        sliderRt.gameObject.AddComponent<Slider>();
        SliderSfx slider = sliderRt.gameObject.AddComponent<SliderSfx>();
        slider.m_valueChangedSoundPrefab = new GameObject("sfx_gui_slider");
        slider.m_valueChangedSoundPrefab.transform.SetParent(parent, false);
        GuiBuild.Rect("Toggle", root).gameObject.AddComponent<Toggle>();

        // The controls page: one row per game button, each with its "Label".
        var keys = GuiBuild.Rect("KeyboardMouse", root);
        var settings = keys.gameObject.AddComponent<Valheim.SettingsGui.KeyboardMouseSettings>();
        foreach (var (action, label) in new[] {
            ("Forward", "$settings_move_forward"), ("Backward", "$settings_move_back"), ("Left", "$settings_move_left"),
            ("Right", "$settings_move_right"), ("Jump", "$settings_jump"), ("Crouch", "$settings_crouch"),
            ("Use", "$settings_use"), ("Inventory", "$settings_inventory"), ("Map", "$settings_map") })
        {
            var row = GuiBuild.Rect(action, keys);
            Label(row, "Label", label, serif, null);
            GuiBuild.Text("Key", row, "");
            settings.m_keys.Add(new Valheim.SettingsGui.KeyboardMouseSettings.KeySetting { m_keyName = action, m_keyTransform = row });
        }
        return root.gameObject;
    }

    public static Sprite Named(string name) => new Sprite { name = name };

    public static void Images(Transform parent, params string[] sprites)
    {
        foreach (string name in sprites) GuiBuild.Rect(name, parent).gameObject.AddComponent<Image>().sprite = Named(name);
    }

    public static void Label(Transform parent, string name, string text, TMP_FontAsset font, Material material)
    {
        TextMeshProUGUI label = GuiBuild.Text(name, parent, text);
        label.font = font;
        if (material != null) label.fontSharedMaterial = material;
        label.gameObject.AddComponent<Localize>();
    }
}

public class UITooltip : MonoBehaviour
{
    public GameObject m_tooltipPrefab { get; set; }
    public string m_topic { get; set; } = "";
    public string m_text { get; set; } = "";
}

public class UIGamePad : MonoBehaviour
{
    public GameObject m_hint;
}

// Translates the text on its object whenever it is enabled.
public class Localize : MonoBehaviour
{
    public string m_key;

    public void OnEnable()
    {
        TMP_Text text = GetComponent<TMP_Text>();
        if (text == null || Localization.instance == null) return;
        m_key ??= text.text;
        text.text = Localization.instance.Localize(m_key);
    }
}

// The sounds of a button (prefabs spawned on click, select and hover).
public class ButtonSfx : MonoBehaviour
{
    public GameObject m_sfxPrefab { get; set; }
    public GameObject m_sfxPrefabVibrationOnly { get; set; }
    public GameObject m_selectSfxPrefab { get; set; }
    public GameObject m_selectSfxPrefabVibrationOnly { get; set; }
    public GameObject m_enterSfxPrefab { get; set; }
    public GameObject m_enterSfxPrefabVibrationOnly { get; set; }
}

public class SliderSfx : MonoBehaviour
{
    public GameObject m_valueChangedSoundPrefab { get; set; }
    public GameObject m_valueChangedVibrationPrefab { get; set; }
}

namespace Valheim.SettingsGui
{
    // The controls page of the settings: one row per game button.
    public class KeyboardMouseSettings : MonoBehaviour
    {
        public class KeySetting
        {
            public string m_keyName;
            public Transform m_keyTransform;
        }

        public List<KeySetting> m_keys = new List<KeySetting>();
    }
}
