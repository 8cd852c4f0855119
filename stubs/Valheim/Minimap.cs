// Plain stand-in for Valheim: the minimap and the large map (pins, player markers, explored area).
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Awake builds the small and large map roots and one icon per PinType, with every type visible,
/// and starts in small mode. Each Update with a local player recentres the map on the player and
/// toggles the large map on Map or closes it on Esc. It also marks explored cells, keeps one pin
/// per other player, turns the markers, removes expired pins and redraws the pins when
/// m_pinUpdateRequired is set. The explored area is a set of square cells: with radius 100 and cell
/// 64, Explore scans two cells each way and keeps those whose centre lies within about 145.4
/// metres.
/// </summary>
public class Minimap : MonoBehaviour
{
    public enum MapMode { None, Small, Large }

    public enum PinType
    {
        Icon0, Icon1, Icon2, Icon3, Icon4, Death, Bed, Shout, None, Boss, Player, RandomEvent, Ping, EventArea,
    }

    public class PinData
    {
        public string m_name;
        public PinType m_type;
        public Sprite m_icon;
        public Vector3 m_pos;
        public bool m_doubleSize;
        public float m_removeTime;
        public RectTransform m_uiElement;
        public Image m_iconElement;
    }

    public class SpriteData
    {
        public PinType m_name;
        public Sprite m_icon;
    }

    public static Minimap instance;

    public MapMode m_mode = MapMode.Small;
    public GameObject m_smallRoot;
    public GameObject m_largeRoot;
    public Image m_mapImageSmall;
    public Image m_mapImageLarge;
    public RectTransform m_pinRootLarge;
    public RectTransform m_smallMarker;
    public RectTransform m_largeMarker;
    public TMP_Text m_biomeNameSmall;
    public GameObject m_nameInput;

    public List<PinData> m_pins = new List<PinData>();
    public List<PinData> m_playerPins = new List<PinData>();
    public List<ZNet.PlayerInfo> m_tempPlayerInfo = new List<ZNet.PlayerInfo>();
    public List<SpriteData> m_icons = new List<SpriteData>();
    public bool[] m_visibleIconTypes;
    public bool m_pinUpdateRequired;

    public Vector3 m_mapCenter;
    public float m_largeZoom = 2f;     // world metres per screen pixel, large map
    public float m_removeRadius = 20f; // screen pixels
    public float m_exploreRadius = 100f;
    public float m_exploreCell = 64f;
    public float m_pingDuration = 8f;
    public HashSet<(int, int)> m_explored = new HashSet<(int, int)>();

    public float PinInteractRadius => m_removeRadius * m_largeZoom;

    public void Awake()
    {
        instance = this;
        RectTransform canvas = GuiBuild.Canvas("MinimapCanvas", transform);
        var small = GuiBuild.Rect("small", canvas);
        small.sizeDelta = new Vector2(256f, 256f);
        small.anchoredPosition = new Vector2(Screen.width / 2f - 150f, Screen.height / 2f - 150f);
        m_smallRoot = small.gameObject;
        // The map images get no sprite or texture, so unlike the game's minimap this stub draws
        // nothing of the terrain.
        m_mapImageSmall = GuiBuild.Rect("map", small).gameObject.AddComponent<Image>();
        m_mapImageSmall.rectTransform.sizeDelta = small.sizeDelta;
        m_smallMarker = GuiBuild.Rect("player_marker", small);
        GuiBuild.Rect("icon", m_smallMarker).gameObject.AddComponent<Image>();
        m_biomeNameSmall = GuiBuild.Text("biome_name", small, "");
        ((RectTransform)m_biomeNameSmall.transform).anchoredPosition = new Vector2(0f, -140f);

        var large = GuiBuild.Rect("large", canvas);
        large.sizeDelta = new Vector2(Screen.width, Screen.height);
        m_largeRoot = large.gameObject;
        m_mapImageLarge = GuiBuild.Rect("map", large).gameObject.AddComponent<Image>();
        m_mapImageLarge.rectTransform.sizeDelta = large.sizeDelta;
        m_pinRootLarge = GuiBuild.Rect("pin_root", large);
        m_largeMarker = GuiBuild.Rect("player_marker", large);
        GuiBuild.Rect("icon", m_largeMarker).gameObject.AddComponent<Image>();
        m_nameInput = GuiBuild.Rect("pin_name_input", large).gameObject;
        m_nameInput.SetActive(false);

        PinType[] types = (PinType[])Enum.GetValues(typeof(PinType));
        m_visibleIconTypes = new bool[types.Length];
        foreach (PinType type in types)
        {
            m_visibleIconTypes[(int)type] = true;
            m_icons.Add(new SpriteData { m_name = type, m_icon = new Sprite { name = "mapicon_" + type.ToString().ToLowerInvariant() } });
        }
        SetMapMode(MapMode.Small);
    }

    public void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public static bool IsOpen() => instance != null && instance.m_mode == MapMode.Large;

    public void SetMapMode(MapMode mode)
    {
        m_mode = mode;
        m_smallRoot.SetActive(mode == MapMode.Small);
        m_largeRoot.SetActive(mode == MapMode.Large);
        if (mode != MapMode.Large) HidePinTextInput(false);
        m_pinUpdateRequired = true;
    }

    public void Update()
    {
        Player player = Player.m_localPlayer;
        if (player == null) return;
        m_mapCenter = player.transform.position;
        if (ZInput.GetButtonDown("Map") && !Console.IsVisible() && !TextInput.IsVisible())
            SetMapMode(m_mode == MapMode.Large ? MapMode.Small : MapMode.Large);
        else if (m_mode == MapMode.Large && ZInput.GetKeyDown(KeyCode.Escape))
            SetMapMode(MapMode.Small);
        if (m_mode == MapMode.Large && Input.GetMouseButtonDown(2)) OnMapMiddleClick();

        Explore(player.transform.position);
        UpdatePlayerPins(Time.deltaTime);
        UpdatePlayerMarker(player, player.transform.rotation);
        for (int i = m_pins.Count - 1; i >= 0; i--)
            if (m_pins[i].m_removeTime > 0f && Time.time >= m_pins[i].m_removeTime) RemovePin(m_pins[i]);
        if (m_pinUpdateRequired)
        {
            m_pinUpdateRequired = false;
            UpdatePins();
        }
    }

    public void Explore(Vector3 p)
    {
        int reach = Mathf.CeilToInt(m_exploreRadius / m_exploreCell);
        int cx = Mathf.FloorToInt(p.x / m_exploreCell), cz = Mathf.FloorToInt(p.z / m_exploreCell);
        for (int x = cx - reach; x <= cx + reach; x++)
            for (int z = cz - reach; z <= cz + reach; z++)
            {
                Vector3 cell = new Vector3((x + 0.5f) * m_exploreCell, p.y, (z + 0.5f) * m_exploreCell);
                if (Utils.DistanceXZ(cell, p) <= m_exploreRadius + m_exploreCell * 0.71f) m_explored.Add((x, z));
            }
    }

    public bool IsExplored(Vector3 worldPoint) =>
        m_explored.Contains((Mathf.FloorToInt(worldPoint.x / m_exploreCell), Mathf.FloorToInt(worldPoint.z / m_exploreCell)));

    // The other players, each with a pin, index-aligned with m_tempPlayerInfo.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdatePlayerPins(float dt)
    {
        m_tempPlayerInfo.Clear();
        ZDOID own = Player.m_localPlayer != null ? Player.m_localPlayer.GetZDOID() : ZDOID.None;
        if (ZNet.instance != null)
            foreach (ZNet.PlayerInfo info in ZNet.instance.GetPlayerList())
                if (info.m_characterID != own) m_tempPlayerInfo.Add(info);

        while (m_playerPins.Count > m_tempPlayerInfo.Count)
        {
            RemovePin(m_playerPins[m_playerPins.Count - 1]);
        }
        while (m_playerPins.Count < m_tempPlayerInfo.Count)
            m_playerPins.Add(AddPin(Vector3.zero, PinType.Player, "", false, false));
        for (int i = 0; i < m_tempPlayerInfo.Count; i++)
        {
            PinData pin = m_playerPins[i];
            if (pin.m_name != m_tempPlayerInfo[i].m_name || pin.m_pos != m_tempPlayerInfo[i].m_position)
            {
                pin.m_name = m_tempPlayerInfo[i].m_name;
                pin.m_pos = m_tempPlayerInfo[i].m_position;
                m_pinUpdateRequired = true;
            }
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdatePlayerMarker(Player player, Quaternion playerRot)
    {
        m_smallMarker.anchoredPosition = Vector2.zero;
        m_smallMarker.localRotation = Quaternion.Euler(0f, 0f, -playerRot.eulerAngles.y);
        Vector3 p = player.transform.position;
        m_largeMarker.anchoredPosition = new Vector2((p.x - m_mapCenter.x) / m_largeZoom, (p.z - m_mapCenter.z) / m_largeZoom);
        m_largeMarker.localRotation = m_smallMarker.localRotation;
    }

    // Redraws the pins on both maps, leaving out the hidden icon types.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdatePins()
    {
        foreach (PinData pin in m_pins)
        {
            if (pin.m_uiElement == null)
            {
                pin.m_uiElement = GuiBuild.Rect("pin", m_pinRootLarge);
                pin.m_iconElement = pin.m_uiElement.gameObject.AddComponent<Image>();
                GuiBuild.Text("name", pin.m_uiElement, "");
            }
            pin.m_iconElement.sprite = pin.m_icon;
            float size = pin.m_doubleSize ? 64f : 32f;
            pin.m_uiElement.sizeDelta = new Vector2(size, size);
            pin.m_uiElement.anchoredPosition = new Vector2((pin.m_pos.x - m_mapCenter.x) / m_largeZoom, (pin.m_pos.z - m_mapCenter.z) / m_largeZoom);
            pin.m_uiElement.GetComponentInChildren<TMP_Text>(true).text = Localization.instance.Localize(pin.m_name ?? "");
            pin.m_uiElement.gameObject.SetActive(m_visibleIconTypes[(int)pin.m_type]);
        }
    }

    public Sprite GetSprite(PinType type) => m_icons.Find(s => s.m_name == type)?.m_icon;

    public PinData AddPin(Vector3 pos, PinType type, string name, bool save, bool isChecked, long ownerID = 0L, Splatform.PlatformUserID author = default)
    {
        var pin = new PinData
        {
            m_pos = pos, m_type = type, m_name = name, m_icon = GetSprite(type),
        };
        m_pins.Add(pin);
        m_pinUpdateRequired = true;
        return pin;
    }

    public void RemovePin(PinData pin)
    {
        if (pin == null) return;
        if (pin.m_uiElement != null) Destroy(pin.m_uiElement.gameObject);
        pin.m_uiElement = null;
        m_pins.Remove(pin);
        m_playerPins.Remove(pin);
        m_pinUpdateRequired = true;
    }

    public void HidePinTextInput(bool delayTextInput)
    {
        if (m_nameInput != null) m_nameInput.SetActive(false);
    }

    // A screen point on the large map to the world point under it.
    public Vector3 ScreenToWorldPoint(Vector3 mousePos) =>
        new Vector3(m_mapCenter.x + (mousePos.x - Screen.width / 2f) * m_largeZoom, m_mapCenter.y,
            m_mapCenter.z + (mousePos.y - Screen.height / 2f) * m_largeZoom);

    // A middle click on the large map pings that point.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnMapMiddleClick()
    {
        HidePinTextInput(false);
        Vector3 point = ScreenToWorldPoint(ZInput.pointerPosition);
        if (Chat.instance != null) Chat.instance.SendPing(point);
        else ShowPing(point, Player.m_localPlayer ? Player.m_localPlayer.GetPlayerName() : "");
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShowPing(Vector3 point, string name)
    {
        PinData pin = AddPin(point, PinType.Ping, name, false, false);
        pin.m_removeTime = Time.time + m_pingDuration;
    }
}
