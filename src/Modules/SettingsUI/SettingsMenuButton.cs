using HarmonyLib;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using VikingQoL.Core;
using MenuType = global::Menu;

namespace VikingQoL.Modules.SettingsUI;

/// <summary>
/// Injects a "VikingQoL" entry into the Esc / start menu. The button is cloned from the game's own
/// Settings button, so it keeps that button's look, and its click handler is replaced to open our window.
/// </summary>
[HarmonyPatch]
internal static class SettingsMenuButton
{
    // The clone is placed right after the menu's own settings button.
    [HarmonyPatch(typeof(MenuType), nameof(MenuType.Start))]
    [HarmonyPostfix]
    private static void AddButton(MenuType __instance)
    {
        // Any failure here is caught and logged, so the menu still opens, just without this
        // button.
        try
        {
            // Checked before anything is cloned, so a failed init leaves the menu untouched.
            if (!UiKit.Init(__instance.m_settingsPrefab))
            {
                return;
            }

            var settingsButton = __instance.m_settingsButton;
            var clone = Object.Instantiate(settingsButton.gameObject, settingsButton.transform.parent);
            clone.name = "VikingQoL";
            clone.transform.SetSiblingIndex(settingsButton.transform.GetSiblingIndex() + 1);

            // Remove the cloned gamepad hints, hiding any hint object they show.
            foreach (var pad in clone.GetComponentsInChildren<UIGamePad>(true))
            {
                if (pad.m_hint != null)
                {
                    pad.m_hint.SetActive(false);
                }

                // DestroyImmediate removes the component right away rather than at the end of the
                // frame, as Destroy would.
                Object.DestroyImmediate(pad);
            }

            // Localize would reset the label to its source key whenever the menu localizes;
            // removed, the label keeps whatever we've set.
            foreach (var localize in clone.GetComponentsInChildren<Localize>(true))
            {
                Object.DestroyImmediate(localize);
            }

            // The clone carries the settings button's listeners; leaving them would open both panels.
            var button = clone.GetComponent<Button>();
            button.onClick = new Button.ButtonClickedEvent();
            button.onClick.AddListener(SettingsWindow.Open);

            // Navigation is a struct, so it is copied, changed and assigned back; None keeps gamepad
            // navigation off the clone.
            var navigation = button.navigation;
            navigation.mode = Navigation.Mode.None;
            button.navigation = navigation;

            // Toggle the cloned ButtonSfx components so they run their disable/enable handling on the clone.
            foreach (var sfx in clone.GetComponents<ButtonSfx>())
            {
                sfx.enabled = false;
                sfx.enabled = true;
            }

            // Takes the first text component, inactive ones included; if none is found, the clone
            // keeps the settings button's label.
            var label = clone.GetComponentInChildren<TMPro.TMP_Text>(true);
            if (label != null)
            {
                label.text = "VikingQoL";
            }

            // Have the menu rebuild its layout so the new button is placed.
            __instance.m_rebuildLayout = true;
        }
        catch (System.Exception e)
        {
            Log.Warn("Couldn't add the VikingQoL button to the Esc menu: " + e.Message);
        }
    }

    // Let the settings window react when the menu hides.
    [HarmonyPatch(typeof(MenuType), nameof(MenuType.Hide))]
    [HarmonyPostfix]
    private static void MenuHidden() => SettingsWindow.OnMenuHidden();
}
