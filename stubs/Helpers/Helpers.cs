// Replacements for the small outside helpers the scripts name: SimpleInput (axes and buttons fed by
// the host or a test; a pressed button is down for one frame), Guirao's UltimateTextDamageManager
// (prints the floating text) and EasyTween (shows its object).
using System;
using System.Collections.Generic;
using UnityEngine;

public static class SimpleInput
{
    static readonly Dictionary<string, float> axes = new Dictionary<string, float>();
    static readonly Presses<string> buttons = new Presses<string>();

    public static void SetAxis(string axis, float value) { axes[axis] = value; }
    public static void PressButton(string button) { buttons.Press(button); }
    public static float GetAxis(string axis) { float v; return axes.TryGetValue(axis, out v) ? v : 0f; }
    public static bool GetButtonDown(string button) { return buttons.IsDown(button); }
}

public class EasyTween : MonoBehaviour
{
    public void OpenObjectAnimation() { gameObject.SetActive(true); }
}

namespace Guirao.UltimateTextDamage
{
    public class UltimateTextDamageManager : MonoBehaviour
    {
        public void Add(string text, Transform target, string style)
        {
            Console.Out.WriteLine("[" + target.name + "] " + text + " (" + style + ")");
        }
    }
}
