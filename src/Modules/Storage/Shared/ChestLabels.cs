using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using VikingQoL.Core;

namespace VikingQoL.Modules.Storage.Shared
{
    /// <summary>
    /// Custom names for player-built chests. The name is stored on the chest itself, so every player who uses it sees the same
    /// name.
    /// <para>
    /// Writing it locally is authoritative on the chest's owner, and a remote caller otherwise asks the owner over routed RPC.
    /// </para>
    /// </summary>
    [HarmonyPatch]
    internal static class ChestLabels
    {
        private const string Key = "vqol_label";
        /// <summary>
        /// Reads go by this hash of the same name the writes use, so both must come from Key.
        /// </summary>
        private static readonly int KeyHash = Key.GetStableHashCode();
        private const string ColorKey = "vqol_label_color";
        private static readonly int ColorKeyHash = ColorKey.GetStableHashCode();

        private const string RpcSetLabel = "VikingQoL_SetLabel";
        private const string RpcSetColor = "VikingQoL_SetLabelColor";
        internal const int MaxLength = 32;
        private const float ConfirmAfter = 1.5f;
        private const int MaxRetries = 2;
        private static readonly List<Pending> PendingChanges = new List<Pending>();

        /// <summary>
        /// One pending wish per chest: the label and its color are separate settings, so each is tracked and waited on on its own,
        /// told apart by IsColor.
        /// </summary>
        private sealed class Pending
        {
            public Container Chest;
            public bool IsColor;
            public string Value;
            public float SentAt;
            public int Retries;
        }

        [HarmonyPatch(typeof(Container), nameof(Container.Awake))]
        [HarmonyPostfix]
        private static void ContainerAwake(Container __instance)
        {
            // GetZDO, not IsValid; the writes still need a real ZDO and are gated on IsValid at use.
            ZNetView nview = __instance.m_nview;
            if (nview == null || nview.GetZDO() == null) return;

            Container chest = __instance;
            nview.Register<string>(RpcSetLabel, (_, text) => Apply(chest, text));
            nview.Register<string>(RpcSetColor, (_, name) => ApplyColor(chest, name));
        }

        /// <summary>The chest's custom name, or null when it has none (or the setting is off).</summary>
        internal static string Label(Container chest)
        {
            if (!StorageConfig.ChestLabelsEnabled.Value || chest == null || chest.m_nview == null || !chest.m_nview.IsValid()) return null;

            string label = chest.m_nview.GetZDO().GetString(KeyHash, "");
            // An empty stored string means no label, which is how Apply clears one.
            return string.IsNullOrEmpty(label) ? null : label;
        }

        /// <summary>The chest's label color as a palette name, or null when it's the plain default (no color stored).</summary>
        internal static string ColorName(Container chest)
        {
            if (Label(chest) == null) return null;

            string stored = chest.m_nview.GetZDO().GetString(ColorKeyHash, "");
            return Core.Palette.TryGet(stored, out string name, out _) ? name : null;
        }

        /// <summary>The label's color in the form hover text uses, or null for the plain default.</summary>
        internal static string ColorHex(Container chest) => Core.Palette.TryGet(ColorName(chest), out _, out Color color) ? Core.Palette.ToHex(color) : null;

        /// <summary>The color name a pending wish would put, for cycling past an unconfirmed change.</summary>
        internal static string EffectiveColorName(Container chest)
        {
            foreach (Pending p in PendingChanges)
                if (p.IsColor && p.Chest == chest)
                    return p.Value.Length == 0 ? null : p.Value;

            return ColorName(chest);
        }

        /// <summary>Whether the local player may rename this chest.</summary>
        internal static bool CanRename(Container chest) =>
            StorageConfig.ChestLabelsEnabled.Value
            && ChestRules.IsPlayerChest(chest)
            && chest.CheckAccess(Game.instance.GetPlayerProfile().GetPlayerID());

        /// <summary>Trims whitespace, drops characters hover-text tags could break, caps the length.</summary>
        internal static string Sanitize(string text)
        {
            text = (text ?? "").Replace("<", "").Replace(">", "").Replace("\n", " ").Trim();
            // For example, 40 characters keep the first 32, minus any trailing spaces there;
            // all-whitespace input becomes empty, which clears the label.
            return text.Length <= MaxLength ? text : text.Substring(0, MaxLength).TrimEnd();
        }

        private static void Apply(Container chest, string text)
        {
            // The owner check stops a non-owner from writing even if this is reached there.
            if (!chest.m_nview.IsValid() || !chest.m_nview.IsOwner() || !StorageConfig.ChestLabelsEnabled.Value || !ChestRules.IsPlayerChest(chest)) return;

            string name = Sanitize(text);
            ZDO zdo = chest.m_nview.GetZDO();
            // Written only on change, so a retry of the same value does not write again.
            if (zdo.GetString(KeyHash, "") != name) zdo.Set(Key, name);

            // A cleared label takes its color with it: the color would otherwise sit dormant on a chest nobody can tell it colors.
            if (name.Length == 0 && zdo.GetString(ColorKeyHash, "").Length > 0) zdo.Set(ColorKey, "");
        }

        private static void ApplyColor(Container chest, string name)
        {
            if (!chest.m_nview.IsValid() || !chest.m_nview.IsOwner() || !StorageConfig.ChestLabelsEnabled.Value || !ChestRules.IsPlayerChest(chest)) return;

            ZDO zdo = chest.m_nview.GetZDO();

            // Written only onto a chest that has a label: a color with nothing to color could leak onto the next label put there.
            bool clear = string.IsNullOrWhiteSpace(name);
            string stored = "";
            // stored is the palette's own name for the entry; a clear leaves it empty so the
            // stored color is removed.
            if (!clear && (!Core.Palette.TryGet(name, out stored, out _) || zdo.GetString(KeyHash, "").Length == 0)) return;

            if (zdo.GetString(ColorKeyHash, "") != stored) zdo.Set(ColorKey, stored);
        }

        /// <summary>Renames from any player's client: the chest's owner decides and publishes, so late joiners see the same name.</summary>
        internal static void Set(Container chest, string text)
        {
            if (chest == null || !chest.m_nview.IsValid()) return;

            string name = Sanitize(text);
            // The sanitized value is tracked, since that is what the owner stores and what
            // Confirmed compares against.
            Track(new Pending { Chest = chest, Value = name, SentAt = Time.unscaledTime });
            Send(chest, name, isColor: false);
        }

        internal static void SetColor(Container chest, string colorName)
        {
            if (chest == null || !chest.m_nview.IsValid()) return;

            // Null is sent as empty, the same as choosing no color.
            string name = colorName ?? "";
            Track(new Pending { Chest = chest, IsColor = true, Value = name, SentAt = Time.unscaledTime });
            Send(chest, name, isColor: true);
        }

        /// <summary>Picks the next color for the chest's label, starting from the one it already has (or from none).</summary>
        internal static void CycleColor(Container chest, int direction)
        {
            if (Label(chest) == null) return;

            string current = EffectiveColorName(chest);
            int slots = Core.Palette.Entries.Length + 1; // One more for "none", past the end of the row.
            int index = 0;
            if (current != null)
            {
                index = System.Array.FindIndex(Core.Palette.Entries, e => e.Item1 == current) + 1;
            }
            // Slot 0 is no color and slot i is entry i-1; with 5 entries (6 slots), -1 from no
            // color gives ((0-1)%6+6)%6 = 5, the last entry. A current name not in the row gives
            // FindIndex -1, so it starts from no color.
            index = ((index + direction) % slots + slots) % slots;
            SetColor(chest, index == 0 ? "" : Core.Palette.Entries[index - 1].Item1);
        }

        /// <summary>One wish per chest and kind: a second change before the first confirms replaces it instead of always flipping back.</summary>
        private static void Track(Pending change)
        {
            // Keyed by chest and kind, so a label change never drops a pending color change.
            PendingChanges.RemoveAll(p => p.Chest == change.Chest && p.IsColor == change.IsColor);
            PendingChanges.Add(change);
        }

        private static void Send(Container chest, string value, bool isColor)
        {
            ZNetView nview = chest.m_nview;

            // A chest nobody has a connection for has no owner, and only the owner hears remote writes: claim it.
            if (!nview.HasOwner()) nview.ClaimOwnership();

            // The owner applies at once; any other client asks the owner, and Tick checks the ZDO
            // for the result.
            if (nview.IsOwner())
            {
                if (isColor) ApplyColor(chest, value);
                else Apply(chest, value);
            }
            else nview.InvokeRPC(isColor ? RpcSetColor : RpcSetLabel, value);
        }

        /// <summary>Re-asks a few times if the chest doesn't confirm, then says so on screen.</summary>
        internal static void Tick()
        {
            if (PendingChanges.Count == 0) return;

            float now = Time.unscaledTime;
            // Iterates a copy because entries are removed inside the loop.
            foreach (Pending pending in PendingChanges.ToList())
            {
                // Unscaled time, so a paused or slowed game clock does not hold back the check.
                if (now - pending.SentAt < ConfirmAfter) continue;

                // Confirmed (by anyone's echo), or the chest went away.
                if (pending.Chest == null || !pending.Chest.m_nview.IsValid() || Confirmed(pending))
                {
                    PendingChanges.Remove(pending);
                    continue;
                }

                // With MaxRetries 2 that is three sends in all: retries at about 1.5 s and 3 s,
                // giving up at about 4.5 s.
                if (pending.Retries >= MaxRetries)
                {
                    PendingChanges.Remove(pending);
                    Player.m_localPlayer?.Message(MessageHud.MessageType.Center, "The chest didn't respond, try again.");
                    continue;
                }

                pending.Retries++;
                pending.SentAt = now;
                Log.Debug($"Chest {(pending.IsColor ? "label color" : "label")} not confirmed, asking again (try {pending.Retries})."); Send(pending.Chest, pending.Value, pending.IsColor);
            }
        }

        private static bool Confirmed(Pending pending)
        {
            ZDO zdo = pending.Chest.m_nview.GetZDO();

            if (!pending.IsColor) return (zdo.GetString(KeyHash, "") ?? "") == pending.Value;

            // A color sent with no label behind it is dropped by the owner, so "the label is gone" is just as much a confirmation.
            return (zdo.GetString(ColorKeyHash, "") ?? "") == pending.Value || (zdo.GetString(KeyHash, "") ?? "").Length == 0;
        }
    }
}
