// Plain stand-in for Valheim: the HUD (crosshair and hover text), the hover/interact interfaces and a small UI builder.
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

// What the crosshair can show text for.
public interface Hoverable
{
    string GetHoverText();
}

// What the Use key (and an item dropped on it) acts on.
public interface Interactable
{
    bool Interact(Humanoid user, bool hold, bool alt);
    bool UseItem(Humanoid user, ItemDrop.ItemData item);
}

public class Hud : MonoBehaviour
{
    public static Hud instance;

    public GameObject m_rootObject;
    public TMP_Text m_hoverName;
    public Image m_crosshair;
    public Image m_crosshairBow;
    public GameObject m_buildHud;
    public GameObject m_pieceSelectionWindow;
    public GameObject m_radialMenu;
    public GameObject[] m_requirementItems;
    public bool m_userHidden;

    public void Awake()
    {
        instance = this;
        var canvas = GuiBuild.Canvas("HudCanvas", transform);
        m_rootObject = GuiBuild.Rect("hudroot", canvas).gameObject;
        var crosshair = GuiBuild.Rect("crosshair", m_rootObject.transform);
        m_crosshair = crosshair.gameObject.AddComponent<Image>();
        m_crosshairBow = GuiBuild.Rect("crosshair_bow", crosshair).gameObject.AddComponent<Image>();
        m_hoverName = GuiBuild.Text("HoverName", crosshair, "");
        m_buildHud = GuiBuild.Rect("BuildHud", m_rootObject.transform).gameObject;
        m_pieceSelectionWindow = GuiBuild.Rect("PieceSelection", m_buildHud.transform).gameObject;
        m_pieceSelectionWindow.SetActive(false);
        // The selected piece's cost boxes, laid out like the crafting panel's.
        m_requirementItems = new GameObject[4];
        for (int i = 0; i < m_requirementItems.Length; i++)
        {
            RectTransform req = InventoryGui.Panel("req" + i, m_buildHud.transform, new Vector2(-90f + i * 60f, -300f), new Vector2(56f, 72f));
            req.gameObject.AddComponent<UITooltip>();
            GuiBuild.Rect("res_icon", req).gameObject.AddComponent<Image>();
            GuiBuild.Text("res_name", req, "");
            GuiBuild.Text("res_amount", req, "");
            req.gameObject.SetActive(false);
            m_requirementItems[i] = req.gameObject;
        }
        m_radialMenu = GuiBuild.Rect("Radial", m_rootObject.transform).gameObject;
        m_radialMenu.SetActive(false);
        GuiBuild.Rect("HotKeyBar", m_rootObject.transform).gameObject.AddComponent<HotkeyBar>();
    }

    public void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public void Update()
    {
        if (m_rootObject.activeSelf == m_userHidden) m_rootObject.SetActive(!m_userHidden);
        UpdateCrosshair(Player.m_localPlayer, 0f);
        UpdateBuild(Player.m_localPlayer);
    }

    // With the hammer out: the selected piece's costs, each box set up as the crafting panel's are.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateBuild(Player player)
    {
        Piece piece = player != null ? player.GetSelectedPiece() : null;
        for (int i = 0; i < m_requirementItems.Length; i++)
            if (piece == null || i >= piece.m_resources.Length
                || !InventoryGui.SetupRequirement(m_requirementItems[i].transform, piece.m_resources[i], player, false, 0, 1))
                m_requirementItems[i].SetActive(false);
    }

    // The hover text of what the player points at; building shows none.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateCrosshair(Player player, float bowDrawPercentage)
    {
        GameObject hover = player != null && !player.InPlaceMode() ? player.GetHoverObject() : null;
        Hoverable hoverable = hover ? hover.GetComponentInParent<Hoverable>() : null;
        string text = hoverable != null ? hoverable.GetHoverText() : "";
        m_hoverName.text = text ?? "";
        m_crosshair.color = m_hoverName.text.Length > 0 ? new Color(1f, 1f, 0f, 1f) : new Color(1f, 1f, 1f, 0.5f);
        m_crosshairBow.gameObject.SetActive(bowDrawPercentage > 0f);
    }

    public static bool IsPieceSelectionVisible() =>
        instance != null && instance.m_buildHud.activeInHierarchy && instance.m_pieceSelectionWindow.activeSelf;

    public static bool InRadial() => instance != null && instance.m_radialMenu.activeSelf;
}

// Builds the plain UI objects the game's prefabs would hold.
internal static class GuiBuild
{
    public static TMP_FontAsset _serif;

    // The game's word face; the settings window reads its look from texts carrying it.
    internal static TMP_FontAsset Serif => _serif ??= new TMP_FontAsset { name = "AveriaSerifLibre-Bold SDF" };

    internal static RectTransform Rect(string name, Transform parent)
    {
        var go = new GameObject(name, typeof(RectTransform));
        var rt = (RectTransform)go.transform;
        if (parent != null) rt.SetParent(parent, false);
        return rt;
    }

    // A canvas of its own, so each screen has a root canvas the way the game's UI does.
    internal static RectTransform Canvas(string name, Transform parent)
    {
        var rt = Rect(name, parent);
        rt.gameObject.AddComponent<Canvas>();
        rt.sizeDelta = new Vector2(Screen.width, Screen.height);
        return rt;
    }

    internal static TextMeshProUGUI Text(string name, Transform parent, string text)
    {
        var t = Rect(name, parent).gameObject.AddComponent<TextMeshProUGUI>();
        t.font = Serif;
        t.text = text;
        return t;
    }

    // A button the way the game's prefabs carry one: image, label, sounds, tooltip, gamepad hint, localisation.
    internal static Button Button(string name, Transform parent, string label, GameObject tooltipPrefab = null)
    {
        var rt = Rect(name, parent);
        rt.sizeDelta = new Vector2(160f, 30f);
        rt.gameObject.AddComponent<Image>();
        var button = rt.gameObject.AddComponent<Button>();
        rt.gameObject.AddComponent<ButtonSfx>();
        var tip = rt.gameObject.AddComponent<UITooltip>();
        tip.m_tooltipPrefab = tooltipPrefab;
        tip.m_text = label;
        var text = Text("Text", rt, label);
        text.gameObject.AddComponent<Localize>();
        var pad = rt.gameObject.AddComponent<UIGamePad>();
        pad.m_hint = Rect("gamepad_hint", rt).gameObject;
        pad.m_hint.SetActive(false);
        return button;
    }
}
