using System.Collections.Generic;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;
using VikingQoL.Core;

namespace VikingQoL.Modules.Storage
{
    /// <summary>
    /// Stop Inventory.AddItem clamping a stack that's above the item's max back down to
    /// the max. Without this, picking up from a pile or dropping from inventory into a chest
    /// slams enlarged stacks straight back to the max size.
    ///
    /// Transpiler not a postfix: by the time a postfix runs the clamp has already happened.
    /// </summary>
    [HarmonyPatch]
    internal static class KeepOversizedStacks
    {
        // There are several AddItem overloads, pin this one.
        private static System.Reflection.MethodBase TargetMethod()
            => AccessTools.Method(typeof(Inventory), "AddItem",
                new[] { typeof(int), typeof(int), typeof(float), typeof(Vector2i),
                        typeof(bool), typeof(int), typeof(int), typeof(long), typeof(string),
                        typeof(Dictionary<string, string>), typeof(int), typeof(bool),
                        typeof(bool), typeof(bool) });

        // The IL is `min(stack, maxStackSize)`; swap the Mathf.Min call for ours.
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            var min = AccessTools.Method(typeof(Mathf), nameof(Mathf.Min), new[] { typeof(int), typeof(int) });
            var keep = AccessTools.Method(typeof(KeepOversizedStacks), nameof(KeepStack));

            var code = new List<CodeInstruction>(instructions);
            var patched = 0;
            foreach (var inst in code)
            {
                if (inst.Calls(min))
                {
                    inst.opcode = OpCodes.Call;
                    inst.operand = keep;
                    patched++;
                }
            }

            if (patched != 1)
                throw new System.InvalidOperationException(
                    $"expected 1 stack clamp in Inventory.AddItem, found {patched}");

            return code;
        }

        // Stands in for Mathf.Min: the stack is kept as it is.
        private static int KeepStack(int stack, int maxStackSize)
        {
            if (stack > maxStackSize)
                Log.Debug($"Kept oversized stack: {stack} (max {maxStackSize}).");
            return stack;
        }
    }
}
