using System.Collections.Generic;
using System.Linq;
using IVSDKDotNet;

namespace WheelMod
{
    /// <summary>
    /// The button setup dialog: asks for one action at a time and assigns it to the next button
    /// or POV direction pressed. Shift up skips an action; F8 closes the dialog.
    /// </summary>
    internal class ButtonWizard
    {
        /// <summary>The actions the INI header lists for buttons, in the order they are asked for.</summary>
        static readonly string[] Steps = new[] { "Horn", "Hazards", "IndicatorLeft", "IndicatorRight", "Headlights", "Siren", "InteriorLight", "WheelOnOff" };

        public bool Active;
        public bool Finished;
        int step;
        /// <summary>Null right after Start, so whatever is held then counts only once released.</summary>
        HashSet<string> held;

        public void Start()
        {
            Active = true;
            Finished = false;
            step = 0;
            held = null;
        }

        /// <summary>Keeps what was assigned so far and counts as finished, so it does not reopen.</summary>
        public void Close()
        {
            Active = false;
            Finished = true;
        }

        public void Update(WheelDevice wheel, Dictionary<string, string> map, int shiftUp, int shiftDown)
        {
            if (!Active) return;
            var now = ButtonMapper.Held(wheel);
            var before = held ?? now;
            held = now;
            foreach (string k in now)
            {
                // The shift buttons are never assigned: shift up skips the step, shift down does nothing.
                if (before.Contains(k) || k == "button" + shiftDown) continue;
                if (k != "button" + shiftUp)
                {
                    // An action sits on one button only; its earlier entry becomes "none".
                    foreach (string other in map.Keys.Where(o => map[o] == Steps[step]).ToList()) map[other] = "none";
                    map[k] = Steps[step];
                }
                if (++step == Steps.Length) Close();
                return;
            }
        }

        public void Draw(Dictionary<string, string> map)
        {
            if (!Active) return;
            bool open = true;
            if (ImGuiIV.Begin("Wheel button setup", ref open, IVSDKDotNet.Enums.eImGuiWindowFlags.AlwaysAutoResize))
            {
                ImGuiIV.TextUnformatted("Step " + (step + 1) + " of " + Steps.Length + ": press the wheel button for " + Steps[step]);
                ImGuiIV.TextUnformatted("Shift up skips this step. F8 closes the setup and keeps what is assigned.");
                ImGuiIV.Separator();
                foreach (var e in map.Where(e => e.Value != "none"))
                    ImGuiIV.TextUnformatted(e.Key + " = " + e.Value);
            }
            ImGuiIV.End();
            if (!open) Close();
        }
    }
}
