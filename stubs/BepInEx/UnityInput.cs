// Plain stand-in for BepInEx: UnityInput, the input object over UnityEngine.Input.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace BepInEx;

public interface IInputSystem
{
    IEnumerable<KeyCode> SupportedKeyCodes { get; }
    bool GetKey(KeyCode key);
    bool GetKeyDown(KeyCode key);
    bool GetKeyUp(KeyCode key);
}

public static class UnityInput
{
    public static IInputSystem Current { get; } = new LegacyInput();

    // One overload per method: KeyCapture passes GetKey as a method group to Where.
    private sealed class LegacyInput : IInputSystem
    {
        private static readonly KeyCode[] Codes =
            ((KeyCode[])Enum.GetValues(typeof(KeyCode))).Where(k => k != KeyCode.None).Distinct().ToArray();

        public IEnumerable<KeyCode> SupportedKeyCodes => Codes;
        public bool GetKey(KeyCode key) => Input.GetKey(key);
        public bool GetKeyDown(KeyCode key) => Input.GetKeyDown(key);
        public bool GetKeyUp(KeyCode key) => Input.GetKeyUp(key);
    }
}
