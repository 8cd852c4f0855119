/*
 * Draws the chest peek as a row of item pictures with totals, placed under the HUD's hover text.
 * HudAwake builds an empty, hidden row beside the hover text. Each Tick finds the chest the local
 * player is hovering, gets its summary from ChestPeekData when the icon style is chosen, and hands
 * it to Show for layout. Slot objects are made on demand and then reused. Any exception while
 * building or ticking goes to Fail, which hides the row for good.
 */
using System.Collections.Generic;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using VikingQoL.Core;

namespace VikingQoL.Modules.Storage.Shared;

// The chest peek as item pictures with totals, in a row under the hover text. While it works,
// ChestHover leaves the text list out; if it ever fails, the text list comes back.
[HarmonyPatch]
internal static class ChestPeekIcons
{
    /// <summary>
    /// Each slot takes Size + Gap = 46 units, so slot i sits at x = 46 × i.
    /// </summary>
    private const float Size = 40f;
    private const float Gap = 6f;

    private static RectTransform _row;
    private static TMP_Text _more;
    private static readonly List<(Image Icon, TMP_Text Total)> Slots = new();
    private static bool _failed;

    internal static bool Working => !_failed && _row != null;

    // Built with the HUD, beside the hover text it belongs to.
    [HarmonyPatch(typeof(Hud), nameof(Hud.Awake)), HarmonyPostfix]
    private static void HudAwake(Hud __instance)
    {
        if (_failed) return;
        try
        {
            // Slots made for an earlier HUD are children of the old row, so the list starts over
            // with the new one.
            Slots.Clear();
            _row = NewRect("VikingQoL_PeekIcons", __instance.m_hoverName.transform.parent);
            _more = NewText("More", _row, __instance.m_hoverName);
            _row.gameObject.SetActive(false);
        }
        catch (System.Exception e)
        {
            Fail(e);
        }
    }

    internal static void Tick()
    {
        if (!Working) return;
        try
        {
            Player player = Player.m_localPlayer;
            GameObject hover = player ? player.GetHoverObject() : null;
            Container chest = hover ? hover.GetComponentInParent<Container>() : null;
            // Any other style, or no chest under the hover, gives null, and Show then hides the
            // row.
            ChestPeekData.Result peek = chest != null && StorageConfig.ChestPeekStyle.Value == ChestPeekStyle.Icons
                ? ChestPeekData.Get(chest) : null;
            Show(peek);
        }
        catch (System.Exception e)
        {
            Fail(e);
        }
    }

    private static void Show(ChestPeekData.Result peek)
    {
        // Empty hover text means nothing is hovered, so the row hides along with it.
        bool visible = peek != null && Hud.instance != null && Hud.instance.m_hoverName.text.Length > 0;
        if (_row.gameObject.activeSelf != visible) _row.gameObject.SetActive(visible);
        if (!visible) return;

        // Under the hover text, whatever its height.
        TMP_Text hoverText = Hud.instance.m_hoverName;
        RectTransform hoverRect = (RectTransform)hoverText.transform;
        // For example, hover text at (0, 100) with a preferred height of 30 puts the row at (0,
        // 64).
        _row.anchoredPosition = hoverRect.anchoredPosition - new Vector2(0f, hoverText.preferredHeight + Gap);

        while (Slots.Count < peek.Items.Count) Slots.Add(NewSlot(Slots.Count, hoverText));
        for (int i = 0; i < Slots.Count; i++)
        {
            bool used = i < peek.Items.Count;
            if (Slots[i].Icon.gameObject.activeSelf != used) Slots[i].Icon.gameObject.SetActive(used);
            if (!used) continue;
            Slots[i].Icon.sprite = peek.Items[i].Icon;
            Slots[i].Total.text = peek.Items[i].Total.ToString();
        }

        _more.gameObject.SetActive(peek.More > 0);
        _more.text = $"+{peek.More} more";
        ((RectTransform)_more.transform).anchoredPosition = new Vector2(peek.Items.Count * (Size + Gap) + Size, 0f);
    }

    private static (Image, TMP_Text) NewSlot(int index, TMP_Text style)
    {
        RectTransform slot = NewRect("Item" + index, _row);
        slot.sizeDelta = new Vector2(Size, Size);
        slot.anchoredPosition = new Vector2(index * (Size + Gap), 0f);
        Image icon = slot.gameObject.AddComponent<Image>();
        icon.raycastTarget = false;
        TMP_Text total = NewText("Total", slot, style);
        ((RectTransform)total.transform).anchoredPosition = new Vector2(0f, -Size / 2f);
        return (icon, total);
    }

    private static RectTransform NewRect(string name, Transform parent)
    {
        var rect = (RectTransform)new GameObject(name, typeof(RectTransform)).transform;
        rect.SetParent(parent, false);
        return rect;
    }

    private static TMP_Text NewText(string name, Transform parent, TMP_Text style)
    {
        TextMeshProUGUI text = NewRect(name, parent).gameObject.AddComponent<TextMeshProUGUI>();
        text.font = style.font;
        // A 20-point hover font gives 14-point totals.
        text.fontSize = style.fontSize * 0.7f;
        text.alignment = TextAlignmentOptions.Center;
        text.raycastTarget = false;
        return text;
    }

    // A hover tip is cosmetic: say so once and fall back to the text list.
    private static void Fail(System.Exception e)
    {
        // Never cleared here, so Working stays false and both HudAwake and Tick return early from
        // now on.
        _failed = true;
        Log.Warn($"Chest peek icons unavailable, using the text list: {e.Message}");
        if (_row != null) _row.gameObject.SetActive(false);
    }
}
