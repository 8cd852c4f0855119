/*
 * Harmony postfix on Hud.UpdateCrosshair that, in hammer placement mode, writes the hovered
 * comfort piece's name and a grey line from ComfortInfo.HoverLine into the hover name. Pieces
 * without comfort and hovers the game has already labeled are left alone.
 */
using System;
using HarmonyLib;
using TMPro;
using UnityEngine;
using VikingQoL.Core;

namespace VikingQoL.Modules.Base
{
    [HarmonyPatch]
    internal static class ComfortHover
    {
        private const string LineColor = "#C0C0C0";

        private static bool _failed;

        // Only fills the hover text when the game left it empty.
        [HarmonyPatch(typeof(Hud), nameof(Hud.UpdateCrosshair))]
        [HarmonyPostfix]
        private static void UpdateCrosshair(Hud __instance, Player player)
        {
            // A non-empty hover name means the game already labeled the target, and that text
            // wins.
            if (_failed || !BaseConfig.ShowComfortOnHammerHover.Value
                || player == null || !player.InPlaceMode() || __instance.m_hoverName.text.Length > 0)
            {
                return;
            }

            try
            {
                var piece = player.GetHoveringPiece();
                // Pieces with no nominal comfort get no line.
                if (piece == null || piece.m_comfort <= 0) { return; }

                __instance.m_hoverName.text = ComfortInfo.Name(piece)
                    + "\n<color=" + LineColor + ">" + ComfortInfo.HoverLine(player, piece) + "</color>";
            }
            catch (Exception ex)
            {
                // After the first exception the patch turns itself off, so the warning is logged
                // once instead of every frame.
                _failed = true;
                Log.Warn("Comfort hover line unavailable: " + ex);
            }
        }
    }
}
