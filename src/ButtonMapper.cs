using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using static IVSDKDotNet.Native.Natives;

namespace WheelMod
{
    /// <summary>
    /// Turns wheel buttons and POV directions into car actions, using the map from the INI
    /// ("button5" = "Horn", "povup" = "Hazards", ...).
    /// </summary>
    internal class ButtonMapper
    {
        /// <summary>POV directions in order of their angle: 0, 9000, 18000 and 27000.</summary>
        public static readonly string[] PovNames = new[] { "PovUp", "PovRight", "PovDown", "PovLeft" };

        [DllImport("user32.dll")]
        static extern void keybd_event(byte vk, byte scan, int flags, UIntPtr extra);
        [DllImport("user32.dll")]
        static extern uint MapVirtualKey(uint code, uint mapType);
        const int KEYEVENTF_KEYUP = 2;

        public Keys HornKey = Keys.G;
        public bool WheelToggleRequested;
        public int Indicator;             // -1 left, 0 off, 1 right
        public bool Hazards;
        public string LastPressed = "none";
        public string LastAction = "none";

        int lightStep;                    // 0 auto, 1 on, 2 off
        bool interiorLight;
        HashSet<string> held = new HashSet<string>();
        HashSet<string> pressed = new HashSet<string>();
        readonly HashSet<Keys> keysDown = new HashSet<Keys>();

        /// <summary>Map keys of every button and POV direction held now, e.g. "button5" and "povup".</summary>
        public static HashSet<string> Held(WheelDevice wheel)
        {
            var now = new HashSet<string>();
            for (int b = 1; b <= 32; b++)
                if (wheel.Button(b)) now.Add("button" + b);
            // The POV reads hundredths of a degree, 65535 (or -1) when centred. A direction is held
            // within 45 degrees of it, so a diagonal holds two.
            if (wheel.Pov >= 0 && wheel.Pov < 36000)
                for (int i = 0; i < 4; i++)
                {
                    int d = Math.Abs(wheel.Pov - i * 9000);
                    if (Math.Min(d, 36000 - d) <= 4500) now.Add(PovNames[i].ToLowerInvariant());
                }
            return now;
        }

        /// <summary>Every frame: notes the buttons newly pressed since the last call.</summary>
        public void Track(WheelDevice wheel)
        {
            var now = Held(wheel);
            pressed = new HashSet<string>(now.Where(k => !held.Contains(k)));
            held = now;
            foreach (string k in pressed)
                LastPressed = k.StartsWith("pov") ? PovNames.First(p => p.ToLowerInvariant() == k) : "Button" + k.Substring(6);
        }

        /// <summary>
        /// Holds the keys of the held buttons mapped to Horn or Key:&lt;key&gt; and does the other
        /// actions once per press. Runs after Track in the same frame.
        /// </summary>
        public void Update(WheelDevice wheel, Dictionary<string, string> map, int car)
        {
            var want = new HashSet<Keys>();
            foreach (string k in held)
                if (map.TryGetValue(k, out string a) && KeyOf(a) is Keys key) want.Add(key);
            foreach (Keys k in keysDown.Where(k => !want.Contains(k)).ToList()) Send(k, false);
            foreach (Keys k in want) Send(k, true);

            foreach (string k in pressed)
                if (map.TryGetValue(k, out string a)) Act(a, car);
            pressed.Clear();
        }

        /// <summary>The key an action holds, or null for actions that are not keys.</summary>
        Keys? KeyOf(string action)
        {
            if (action.Equals("Horn", StringComparison.OrdinalIgnoreCase)) return HornKey;
            // Unknown key names hold nothing.
            if (action.StartsWith("Key:", StringComparison.OrdinalIgnoreCase) &&
                Enum.TryParse(action.Substring(4).Trim(), true, out Keys k)) return k;
            return null;
        }

        void Act(string action, int car)
        {
            if (KeyOf(action) is Keys key) { LastAction = action.Equals("Horn", StringComparison.OrdinalIgnoreCase) ? "Horn" : "Key " + key; return; }
            switch (action.ToLowerInvariant())
            {
                case "hazards":
                    Hazards = !Hazards;
                    LastAction = Hazards ? "Hazards on" : "Hazards off";
                    break;
                case "indicatorleft":
                    Indicator = Indicator == -1 ? 0 : -1;
                    LastAction = Indicator == -1 ? "Indicator left" : "Indicator off";
                    break;
                case "indicatorright":
                    Indicator = Indicator == 1 ? 0 : 1;
                    LastAction = Indicator == 1 ? "Indicator right" : "Indicator off";
                    break;
                case "headlights":
                    // Steps auto, on, off; FORCE_CAR_LIGHTS takes 0 = the game decides, 1 = off, 2 = on.
                    lightStep = (lightStep + 1) % 3;
                    FORCE_CAR_LIGHTS(car, new[] { 0, 2, 1 }[lightStep]);
                    LastAction = "Headlights " + new[] { "auto", "on", "off" }[lightStep];
                    break;
                case "siren":
                    bool siren = !IS_CAR_SIREN_ON(car);
                    SWITCH_CAR_SIREN(car, siren);
                    LastAction = siren ? "Siren on" : "Siren off";
                    break;
                case "interiorlight":
                    interiorLight = !interiorLight;
                    SET_VEH_INTERIORLIGHT(car, interiorLight);
                    LastAction = interiorLight ? "Interior light on" : "Interior light off";
                    break;
                case "wheelonoff":
                    WheelToggleRequested = true;
                    LastAction = "Wheel on/off";
                    break;
            }
        }

        /// <summary>The game reads the keyboard by scan code, so each event carries one.</summary>
        void Send(Keys k, bool down)
        {
            if (down ? !keysDown.Add(k) : !keysDown.Remove(k)) return;
            keybd_event((byte)k, (byte)MapVirtualKey((uint)k, 0), down ? 0 : KEYEVENTF_KEYUP, UIntPtr.Zero);
        }

        /// <summary>A new car: indicators, hazards and lights start over, and held keys are let go.</summary>
        public void NewCar()
        {
            Indicator = 0;
            Hazards = false;
            lightStep = 0;
            interiorLight = false;
            ReleaseAll();
        }

        public void ReleaseAll()
        {
            foreach (Keys k in keysDown.ToList()) Send(k, false);
        }
    }
}
