using BepInEx.Configuration;
using VikingQoL.Core;

namespace VikingQoL.Modules.SettingsUI;

/// <summary>
/// Bindings for the settings window: the one hotkey that opens it. There's nothing else to configure.
/// </summary>
internal static class SettingsUIConfig
{
    /// <summary>The key that opens the settings window. Empty means no hotkey — open it from the Esc menu.</summary>
    internal static ConfigEntry<KeyboardShortcut> OpenSettingsKey = null!;

    /// <summary>Binds the settings window's config entries into the single config file.</summary>
    internal static void Bind(ConfigFile file)
    {
        // Defaults to KeyboardShortcut.Empty, so no key is taken from anything else until the
        // player sets one.
        OpenSettingsKey = ModConfig.BindPersonal("General", "OpenSettingsKey", KeyboardShortcut.Empty,
            "Opens this settings window. Empty = no key; use Esc, then the VikingQoL button.");
    }
}
