/*
 * Holds every storage setting as a static field and registers all of them on a BepInEx ConfigFile
 * in one pass. Bind sets each field from ModConfig: BindServer gives the SyncedEntry fields, which
 * hold world rules like stack sizes, chest sharing, radii and weight, and BindPersonal gives the
 * plain ConfigEntry fields, which hold per-player buttons, hotkeys and display choices. Every
 * field stays null until Bind has run, so Bind must be called before any other code reads these
 * settings.
 */
using BepInEx.Configuration;
using UnityEngine;
using VikingQoL.Core;

namespace VikingQoL.Modules.Storage;

internal static class StorageConfig
{
    /// <summary>
    /// Stack-size settings. The category multipliers use 0 to mean "no value of its own", and their
    /// descriptions say StackMultiplier applies in that case. ItemOverrides and ExcludedItems are
    /// free-text lists of prefab names that are stored as typed.
    /// </summary>
    internal static SyncedEntry<bool> StacksEnabled;
    internal static SyncedEntry<int> StackMultiplier;
    internal static SyncedEntry<int> MaterialMultiplier;
    internal static SyncedEntry<int> ConsumableMultiplier;
    internal static SyncedEntry<int> AmmoMultiplier;
    internal static SyncedEntry<int> TrophyMultiplier;
    internal static SyncedEntry<string> ItemOverrides;
    internal static SyncedEntry<string> ExcludedItems;

    /// <summary>
    /// Settings for shared chests. SharedChestsEnabled is the main switch, and the Share* flags
    /// widen sharing to world chests, ships and carts. The two Ignore* flags drop the
    /// personal-chest lock and the ward check when a chest is opened.
    /// </summary>
    internal static SyncedEntry<bool> SharedChestsEnabled;
    internal static SyncedEntry<bool> ShareWorldChests;
    internal static SyncedEntry<bool> ShareShipCargo;
    internal static SyncedEntry<bool> ShareCartCargo;
    internal static SyncedEntry<bool> ShowViewersInHoverText;
    internal static SyncedEntry<bool> IgnorePersonalChestLock;
    internal static SyncedEntry<bool> IgnoreWardOnChests;

    /// <summary>
    /// Settings for crafting from chests. There are three separate radii, each measured in meters
    /// from a different point: from the crafting station, from the player while building, and from
    /// other stations such as smelters or fires.
    /// </summary>
    internal static SyncedEntry<bool> CraftFromChestsEnabled;
    internal static SyncedEntry<float> CraftingRadius;
    internal static SyncedEntry<float> BuildingRadius;
    internal static SyncedEntry<float> StationRadius;
    internal static SyncedEntry<bool> InventoryFirst;

    /// <summary>
    /// Quick stack has its own radius, separate from the crafting and restock radii.
    /// </summary>
    internal static SyncedEntry<bool> QuickStackEnabled;
    internal static SyncedEntry<float> QuickStackRadius;

    /// <summary>
    /// Both lock switches sit in the "Quick Stack" section, but they affect Sort, Restock, crafting
    /// and Take all as well.
    /// </summary>
    internal static SyncedEntry<bool> LockedSlotsEnabled;
    internal static SyncedEntry<bool> LockedChestSlotsEnabled;

    internal static SyncedEntry<bool> SortEnabled;

    internal static SyncedEntry<bool> RestockEnabled;
    internal static SyncedEntry<float> RestockRadius;

    /// <summary>
    /// WeightMultiplier is the only setting in the "Difficulty" section. It allows 0 to 5, so
    /// unlike the stack multipliers it can go below 1.
    /// </summary>
    internal static SyncedEntry<float> WeightMultiplier;

    /// <summary>
    /// These are the server-side switches for chest peek and chest labels. The personal
    /// ShowChestPeek, ChestPeekStyle and ChestPeekItems entries only control how peek is shown to
    /// each player.
    /// </summary>
    internal static SyncedEntry<bool> ChestPeekEnabled;
    internal static SyncedEntry<bool> ChestLabelsEnabled;

    /// <summary>
    /// From here on the fields are plain BepInEx ConfigEntry values returned by BindPersonal, not
    /// SyncedEntry.
    /// </summary>
    internal static ConfigEntry<bool> ShowSortButton;
    internal static ConfigEntry<bool> ShowQuickStackButton;
    internal static ConfigEntry<bool> ShowRestockButton;
    internal static ConfigEntry<bool> ShowCraftToggleButton;
    /// <summary>
    /// The hotkey fields default to KeyboardShortcut.Empty, which the descriptions state means no
    /// key is bound. LockSlotHoldKey is the only one that starts with a key.
    /// </summary>
    internal static ConfigEntry<KeyboardShortcut> QuickStackKey;
    internal static ConfigEntry<KeyboardShortcut> RestockKey;
    internal static ConfigEntry<KeyboardShortcut> ToggleCraftFromChestsKey;
    internal static ConfigEntry<KeyboardShortcut> SortKey;
    internal static ConfigEntry<bool> LockSlotMiddleClick;
    internal static ConfigEntry<KeyboardShortcut> LockSlotHoldKey;

    /// <summary>
    /// CurrentSortMode is saved under the key "SortMode", not under its field name. Per its
    /// description, right-clicking the Sort button also changes it.
    /// </summary>
    internal static ConfigEntry<SortMode> CurrentSortMode;
    internal static ConfigEntry<bool> ShowChestCountTooltip;
    internal static ConfigEntry<bool> RestockEquippedAmmo;
    /// <summary>
    /// RestockAmmoTarget is the count that equipped ammo is filled up to. RestockItems holds its
    /// own per-item amounts as Name:Amount pairs.
    /// </summary>
    internal static ConfigEntry<int> RestockAmmoTarget;
    internal static ConfigEntry<string> RestockItems;

    internal static ConfigEntry<bool> ShowChestPeek;
    /// <summary>
    /// The field has the same name as its enum type. Inside this class the plain name
    /// ChestPeekStyle therefore means the field, which is why Bind spells out the enum default with
    /// a global:: path.
    /// </summary>
    internal static ConfigEntry<ChestPeekStyle> ChestPeekStyle;
    internal static ConfigEntry<int> ChestPeekItems;
    /// <summary>
    /// ChestLabelSize is a percentage of the hover text size and must be between 100 and 150. With
    /// the default of 120, a chest name is drawn at 1.2 times the size of the rest of the hover
    /// text.
    /// </summary>
    internal static ConfigEntry<int> ChestLabelSize;

    internal static ConfigEntry<bool> ShowHaveCount;
    internal static ConfigEntry<bool> ShowHaveCountBuilding;

    /// <summary>
    /// RecipeSortMode has the same name clash as ChestPeekStyle: the field hides the enum of the
    /// same name, so its default in Bind also needs the global:: qualification.
    /// </summary>
    internal static ConfigEntry<RecipeSortMode> RecipeSortMode;
    internal static ConfigEntry<bool> ShowRecipeSortButton;

    internal static ConfigEntry<bool> ShowChestSearch;
    internal static ConfigEntry<bool> ShowRecipeSearch;

    /// <summary>
    /// Bind assigns every field, each one exactly once per call. A section/key pair appears again
    /// only in different sections; for example, "Enabled" is reused across several sections.
    /// Calling Bind again replaces all the fields with whatever ModConfig returns the second time.
    /// </summary>
    internal static void Bind(ConfigFile file)
    {
        // These three range objects are shared by several entries. "one" is for the main
        // multiplier, where 0 would be meaningless. "zero" is for the category multipliers, where
        // 0 is the fallback value. "range" is for the distance radii in meters, from 1 to 100.
        var one = new AcceptableValueRange<int>(1, 100);
        var zero = new AcceptableValueRange<int>(0, 100);
        var range = new AcceptableValueRange<float>(1f, 100f);

        StacksEnabled = ModConfig.BindServer("Stacks", "Enabled", true, "Bigger stack sizes.");
        // StackMultiplier gets the range of 1 to 100, so it cannot be set to 0. The category
        // multipliers below allow 0, which means they use this value instead.
        StackMultiplier = ModConfig.BindServer("Stacks", "StackMultiplier", 5,
            "Multiplies the max stack of every item that stacks.\nItems that don't stack (weapons, armor, tools, Megingjord, Wisplight, ...) never change.\nItemOverrides and the category multipliers below win over this one.", one);
        MaterialMultiplier = ModConfig.BindServer("Stacks", "MaterialMultiplier", 0,
            "Stack multiplier for materials (wood, ore, hides, ...). 0 = same as StackMultiplier.", zero);
        ConsumableMultiplier = ModConfig.BindServer("Stacks", "ConsumableMultiplier", 0,
            "Stack multiplier for food, potions and meads. 0 = same as StackMultiplier.", zero);
        AmmoMultiplier = ModConfig.BindServer("Stacks", "AmmoMultiplier", 0,
            "Stack multiplier for arrows, bolts and missiles. 0 = same as StackMultiplier.", zero);
        TrophyMultiplier = ModConfig.BindServer("Stacks", "TrophyMultiplier", 0,
            "Stack multiplier for trophies. 0 = same as StackMultiplier.", zero);
        // ItemOverrides defaults to an empty string, meaning no per-item overrides. Its
        // description says that items which don't stack are skipped even if they are listed here.
        ItemOverrides = ModConfig.BindServer("Stacks", "ItemOverrides", "",
            "Exact max stack for single items, by prefab name, comma separated. Example: Coins:5000, Wood:1000\nItems that don't stack are skipped.");
        ExcludedItems = ModConfig.BindServer("Stacks", "ExcludedItems", "",
            "Items that keep their vanilla stack size, by prefab name, comma separated. Example: Coins, Amber");

        SharedChestsEnabled = ModConfig.BindServer("Shared Chests", "Enabled", true,
            "Several players can use the same chest at the same time. Graves stay vanilla.");
        ShareWorldChests = ModConfig.BindServer("Shared Chests", "ShareWorldChests", true,
            "Chests found in the world (dungeons, sky towers, Dvergr crates, sunken chests) are shared too, not only chests players built.");
        ShareShipCargo = ModConfig.BindServer("Shared Chests", "ShareShipCargo", true,
            "A ship's cargo is shared too. Opening it never takes the ship away from the player sailing it.");
        ShareCartCargo = ModConfig.BindServer("Shared Chests", "ShareCartCargo", true,
            "A cart's cargo is shared too, even while someone pulls the cart.");
        ShowViewersInHoverText = ModConfig.BindServer("Shared Chests", "ShowViewersInHoverText", true,
            "Hovering a chest shows who has it open.");
        IgnorePersonalChestLock = ModConfig.BindServer("Shared Chests", "IgnorePersonalChestLock", true,
            "Everyone can open personal (private) chests, not only the player who built them.");
        IgnoreWardOnChests = ModConfig.BindServer("Shared Chests", "IgnoreWardOnChests", true,
            "Wards don't stop anyone from opening chests.");

        // The three radius entries below all default to 20 meters and share the float range of 1
        // to 100.
        CraftFromChestsEnabled = ModConfig.BindServer("Craft From Chests", "Enabled", true,
            "Crafting, building, cooking, smelting and refueling use items from nearby chests.");
        CraftingRadius = ModConfig.BindServer("Craft From Chests", "CraftingRadius", 20f,
            "Chests within this many meters of a crafting station (workbench, forge, ...) are used.", range);
        BuildingRadius = ModConfig.BindServer("Craft From Chests", "BuildingRadius", 20f,
            "Chests within this many meters of you are used when building with the hammer, hoe or cultivator.", range);
        StationRadius = ModConfig.BindServer("Craft From Chests", "StationRadius", 20f,
            "Chests within this many meters of a smelter, kiln, cooking station, fire, fermenter, turret and so on are used.", range);
        InventoryFirst = ModConfig.BindServer("Craft From Chests", "InventoryFirst", true,
            "Use items in your inventory before taking from chests.");

        QuickStackEnabled = ModConfig.BindServer("Quick Stack", "Enabled", true,
            "Quick-stack button: puts your items into nearby chests that already have the same item.");
        QuickStackRadius = ModConfig.BindServer("Quick Stack", "Radius", 20f,
            "Chests within this many meters of you are used.", range);
        LockedSlotsEnabled = ModConfig.BindServer("Quick Stack", "LockedSlotsEnabled", true,
            "Players can lock inventory slots (middle-click a slot). Quick stack, Place stacks and Sort leave locked slots alone.");
        // Three string pieces are joined with + into the description. Per the text, turning this
        // off stops locks from being enforced but does not delete the saved locks.
        LockedChestSlotsEnabled = ModConfig.BindServer("Quick Stack", "LockedChestSlotsEnabled", true,
            "Players can lock slots in player-built chests. "
            + "Crafting, building, stations, Restock, Take all and Sort leave them alone. Adding items and moving them by hand still work. "
            + "Off = locks are ignored but kept in the world.");

        SortEnabled = ModConfig.BindServer("Sort", "Enabled", true, "Sort button for your inventory and chests.");

        RestockEnabled = ModConfig.BindServer("Restock", "Enabled", true,
            "Restock button: tops up your ammo and your restock list from nearby chests.");
        RestockRadius = ModConfig.BindServer("Restock", "Radius", 20f,
            "Chests within this many meters of you are used.", range);

        // WeightMultiplier gets its own inline range of 0 to 5 instead of the shared "range",
        // because "range" would forbid the 0.5 example given in its own description.
        WeightMultiplier = ModConfig.BindServer("Difficulty", "WeightMultiplier", 1f,
            "How much carried items weigh. 1.0 = vanilla, 0.5 = half.", new AcceptableValueRange<float>(0f, 5f));

        ChestPeekEnabled = ModConfig.BindServer("Chests", "ChestPeekEnabled", true,
            "Hovering a chest shows what's inside. Carts, ships and graves stay vanilla.");
        // Per its description, turning this off only hides chest names and the Rename and Color
        // buttons. The saved names stay in the world.
        ChestLabelsEnabled = ModConfig.BindServer("Chests", "ChestLabelsEnabled", true,
            "Chests can be renamed and given a name color (Rename and Color buttons in the chest window). "
            + "Off = names are hidden and the buttons are gone; saved names stay in the world.");

        // The button toggles are bound with BindPersonal, so each player decides what appears on
        // their own screen. Whether a button does anything still depends on the matching
        // server-side Enabled switch.
        ShowSortButton = ModConfig.BindPersonal("Buttons", "ShowSortButton", true, "Show the Sort button.");
        ShowQuickStackButton = ModConfig.BindPersonal("Buttons", "ShowQuickStackButton", true, "Show the Quick-stack button.");
        ShowRestockButton = ModConfig.BindPersonal("Buttons", "ShowRestockButton", true, "Show the Restock button.");
        ShowCraftToggleButton = ModConfig.BindPersonal("Buttons", "ShowCraftToggleButton", true, "Show the button that switches crafting from chests on and off for you.");
        ShowRecipeSortButton = ModConfig.BindPersonal("Buttons", "ShowRecipeSortButton", true,
            "Show the Sort button in the crafting window (workbench, forge, ...).");
        ShowChestSearch = ModConfig.BindPersonal("Buttons", "ShowChestSearch", true,
            "Show a search box beside the chest window. Slots whose item doesn't match go dim.");
        ShowRecipeSearch = ModConfig.BindPersonal("Buttons", "ShowRecipeSearch", true,
            "Show a search box in the crafting window. The list shows recipes whose name matches, then recipes that use a matching ingredient.");

        QuickStackKey = ModConfig.BindPersonal("Hotkeys", "QuickStackKey", KeyboardShortcut.Empty, "Puts your items into nearby chests, like the Quick-stack button. Empty = no key.");
        RestockKey = ModConfig.BindPersonal("Hotkeys", "RestockKey", KeyboardShortcut.Empty, "Tops up from nearby chests, like the Restock button. Empty = no key.");
        ToggleCraftFromChestsKey = ModConfig.BindPersonal("Hotkeys", "ToggleCraftFromChestsKey", KeyboardShortcut.Empty, "Switches crafting from chests on and off. Empty = no key.");
        SortKey = ModConfig.BindPersonal("Hotkeys", "SortKey", KeyboardShortcut.Empty, "Sorts your inventory, like the Sort button. Empty = no key.");
        LockSlotMiddleClick = ModConfig.BindPersonal("Hotkeys", "LockSlotMiddleClick", true,
            "Middle-click (press the mouse wheel) on an inventory slot to lock or unlock it.");
        // LockSlotHoldKey defaults to F4, unlike the other hotkeys. Its description says that
        // setting it to Empty switches the hold-to-lock feature off.
        LockSlotHoldKey = ModConfig.BindPersonal("Hotkeys", "LockSlotHoldKey", new KeyboardShortcut(KeyCode.F4),
            "Hold this key and left-click an inventory slot to lock or unlock it (for mice without a wheel button). Empty = off.");

        CurrentSortMode = ModConfig.BindPersonal("Options", "SortMode", SortMode.Name,
            "How the Sort button sorts your inventory: by name, type or weight. Right-clicking the Sort button changes it too.");
        // The global:: path is needed here because, inside this class, RecipeSortMode refers to
        // the field declared above rather than to the enum.
        RecipeSortMode = ModConfig.BindPersonal("Options", "RecipeSortMode", global::VikingQoL.Modules.Storage.RecipeSortMode.Name,
            "How the recipe list in crafting windows is sorted: Original (the game's order), Name, Type or Weight. Recipes you can make always come first. "
            + "The Sort button in the crafting window changes it too.");
        ShowHaveCount = ModConfig.BindPersonal("Options", "ShowHaveCount", true,
            "Crafting window: under each ingredient, show how many you have (inventory and nearby chests) and how many you need, like 100/6.");
        ShowHaveCountBuilding = ModConfig.BindPersonal("Options", "ShowHaveCountBuilding", true,
            "The same counts in the building menu (hammer, hoe, cultivator).");
        ShowChestCountTooltip = ModConfig.BindPersonal("Options", "ShowChestCountTooltip", true,
            "Item tooltips show how many are in nearby chests.");
        RestockEquippedAmmo = ModConfig.BindPersonal("Options", "RestockEquippedAmmo", true,
            "Restock tops up the arrows or bolts you have equipped.");
        // RestockAmmoTarget allows 1 to 10000, so an equipped ammo target can never be 0.
        RestockAmmoTarget = ModConfig.BindPersonal("Options", "RestockAmmoTarget", 100,
            "Restock fills your equipped ammo up to this many.", new AcceptableValueRange<int>(1, 10000));
        RestockItems = ModConfig.BindPersonal("Options", "RestockItems", "",
            "Items Restock keeps topped up, as Name:Amount, comma separated. Example: MeadHealthMinor:10, CookedMeat:20");

        ShowChestPeek = ModConfig.BindPersonal("Chests", "ShowChestPeek", true, "Show what's inside when you hover a chest.");
        // As with RecipeSortMode, the global:: prefix reaches the enum value Icons, because the
        // bare name ChestPeekStyle refers to the field being assigned on this line.
        ChestPeekStyle = ModConfig.BindPersonal("Chests", "ChestPeekStyle", global::VikingQoL.Modules.Storage.ChestPeekStyle.Icons,
            "How the chest hover shows what's inside: Icons (item pictures with totals) or Text (a grey list).");
        // ChestPeekItems limits how many different items the chest hover lists, from 1 to 15. Per
        // its description, the biggest stacks are shown first.
        ChestPeekItems = ModConfig.BindPersonal("Chests", "ChestPeekItems", 6,
            "How many different items the chest hover shows, biggest stacks first.", new AcceptableValueRange<int>(1, 15));
        ChestLabelSize = ModConfig.BindPersonal("Chests", "ChestLabelSize", 120,
            "Size of a chest's name in the hover text, in percent. 100 = same size as the rest of the text.", new AcceptableValueRange<int>(100, 150));
    }
}
