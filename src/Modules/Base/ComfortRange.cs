/*
 * Holds the configured comfort radius and redirects the game's comfort calculation to it. A
 * Harmony transpiler swaps the single call to SE_Rested.GetNearbyComfortPieces inside
 * CalculateComfortLevel for GetNearby, so the game and ComfortInfo collect pieces within the same
 * radius. GetNearby reuses one shared list, so a caller has to copy it before calling again.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using VikingQoL.Core;

namespace VikingQoL.Modules.Base
{
    [HarmonyPatch]
    internal static class ComfortRange
    {
        /// <summary>
        /// Shared buffer, cleared on every call; callers must not hold on to it.
        /// </summary>
        private static readonly List<Piece> Nearby = new List<Piece>();

        internal static float Radius
        {
            get { return BaseConfig.ComfortRange.Value; }
        }

        // Both the status effect and the panel ask through this.
        internal static List<Piece> GetNearby(Vector3 point)
        {
            Nearby.Clear();
            Piece.GetAllComfortPiecesInRadius(point, Radius, Nearby);
            return Nearby;
        }

        // Redirects SE_Rested's lookup of comfort pieces to the configured radius.
        [HarmonyPatch(typeof(SE_Rested), nameof(SE_Rested.CalculateComfortLevel), new System.Type[] { typeof(bool), typeof(Vector3) })]
        [HarmonyTranspiler]
        private static System.Collections.Generic.IEnumerable<CodeInstruction> CalculateComfortLevel(
            System.Collections.Generic.IEnumerable<CodeInstruction> instructions)
        {
            // Only the call's operand is swapped, so the arguments already pushed stay in place
            // and GetNearby has to accept and return what the original call does.
            var source = AccessTools.Method(typeof(SE_Rested), nameof(SE_Rested.GetNearbyComfortPieces));
            var replacement = AccessTools.Method(typeof(ComfortRange), nameof(ComfortRange.GetNearby));
            var list = new System.Collections.Generic.List<CodeInstruction>(instructions);

            var redirected = 0;
            foreach (var ins in list)
            {
                if (ins.Calls(source))
                {
                    ins.operand = replacement;
                    redirected++;
                }
            }

            // Zero or several matches throw instead of returning a partly changed method.
            if (redirected != 1)
            {
                throw new System.InvalidOperationException(
                    $"expected 1 GetNearbyComfortPieces call in CalculateComfortLevel, found {redirected}");
            }

            return list;
        }
    }
}
