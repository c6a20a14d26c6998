/*
 * Holds every tuning value with a built-in default and fills them from a flat key=value INI file.
 * Load trims and lowercases each key and passes it to Apply, which either stores a POV or button
 * mapping in ButtonMap or sets one field. A line that fails to parse is dropped, so that field
 * keeps its default. Load always ends with Save, which writes every setting back with its note
 * after a semicolon. As a result a missing file is created, and newly added keys appear in the
 * file after the next load. Save writes to the path that Load stored.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace WheelMod
{
    /// <summary>
    /// Minimal INI file. Every value has a default, so a missing or broken file just uses those.
    /// </summary>
    internal class WheelSettings
    {
        // --- device ---
        public ushort Vid = 0x044F;      // Thrustmaster
        public ushort Pid = 0xB696;      // T248

        // --- pedals ---
        public int ThrottleAxis = 1;
        public int BrakeAxis = 2;
        public int ClutchAxis = 3;
        public bool InvertThrottle = true;   // T248 pedals report 65535 when RELEASED
        public bool InvertBrake = true;
        public bool InvertClutch = true;     // same on throttle / brake / clutch

        // --- steering ---
        public float WheelRotationDeg = 900f;   // must match the wheel's own setting
        public float SteeringRatio = 6f;        // wheel degrees per degree of road-wheel steer
        public float SteerQuickness = 1f;
        public int SteerAxis = 0;
        public bool InvertSteer = false;

        // --- force feedback ---
        public bool FfbEnabled = true;
        public float SpringMin = 0.05f;
        public float SpringMax = 0.1f;
        public float SpringFullSpeed = 30f;      // m/s at which SpringMax is reached
        public float DamperMax = 0.35f;          // 0..1, hardness when stationary
        public float DamperMin = 0.08f;          // 0..1, hardness at speed
        public float DamperFadeSpeed = 15f;      // m/s
        public float SoftLockStrength = 1.0f;    // 0..1
        public float SatGain = 0.8f;             // tyre-grip effect in corners
        public float SatFullSpeed = 12f;         // m/s for full tyre grip effect
        public float SatPeakDeg;                 // slip angle of peak grip, 0 = from the car's handling
        public float DetailGain = 0.4f;          // bumps / body motion
        public float CollisionGain = 0.8f;
        public float CollisionG = 3.0f;          // g before a hit registers
        public bool AirMakesLight = true;        // front clear off the ground -> light
        public float FfbGain = 1.0f;
        public bool FfbInvert = false;           // flip if the wheel pushes the wrong way

        // --- pedal / steer shaping ---
        public float SteerDeadzone = 0.0f;
        public float PedalDeadzone = 0.03f;
        public float PedalSaturation = 0.97f;

        // --- buttons ---
        public bool ButtonSetupDone = false;          // false = open the setup dialog on next use

        // --- button actions, keyed by raw name ("povup".."povleft", "button1".."button32").
        //     Value is an action name or "none". Filled in from defaults + whatever the INI says.
        public Dictionary<string, string> ButtonMap = DefaultButtonMap();
        public string HornKey = "G";                  // the game's horn key ("G" by default)

        /// <summary>
        /// Button numbers use the 1..32 numbering of WheelDevice.Button; the default of 0 is the
        /// none value the saved header describes, and Button(0) always reads as not pressed.
        /// </summary>
        public int HandbrakeButton;
        public int ShiftUpButton = 2;
        public int ShiftDownButton = 1;

        // --- gearbox ---
        public string GearboxMode = "Sequential";     // "Automatic" or "Sequential"
        public bool ThrottleCut = true;               // lift throttle briefly while shifting up
        public int ShiftTimeMs = 150;
        /// <summary>
        /// Apply turns any loaded text into exactly Manual or Auto.
        /// </summary>
        public string ClutchMode = "Auto";            // Auto = mod works the clutch, Manual = you do
        public float EngineBraking = 0.15f;           // extra engine braking off the throttle, 0 = real car
        public float ClutchInTime = 0.35f;            // how long the clutch takes to come back in, seconds

        // --- what the game's own code does while a wheel is plugged in ---
        public bool PatchGearbox = true;              // stop the game shifting by itself in Sequential mode
        public bool ForceClutch;
        public bool TorqueFill;                       // keep pulling in a high gear at low speed
        public float TorqueFillRpm = 0.23f;           // below this (0..1 of game rpm) torque fill applies
        public bool ShowHud = true;
        public bool ShowInputs = true;
        public float ShiftLightRpm = 0.90f;
        public float IdleRpm = 800f;                  // for the rev counter's rpm number
        public float RedlineRpm = 7000f;

        // --- behaviour ---
        public bool TakeOverOnlyWhenMoved = true;     // don't fight the keyboard until the wheel is turned
        public float ReverseSpeed = 1f;               // m/s: below this you can shift into R (and out of it)

        // --- debug ---
        public int GearForceMode = 0;                 // 0 gear only, 1 gear+next, 2 don't touch the game
        public bool AntiStall = false;
        public bool HudDebug = false;

        /// <summary>
        /// Keys are lowercase to match the lowercased keys Apply stores and the lookups Save makes.
        /// Buttons 3..26 are seeded with none so they are written to the file and can be edited
        /// there, while other button numbers appear only after the INI names them.
        /// </summary>
        private static Dictionary<string, string> DefaultButtonMap()
        {
            var m = new Dictionary<string, string>();
            m["povup"] = "Hazards"; m["povright"] = "IndicatorRight";
            m["povdown"] = "Headlights"; m["povleft"] = "IndicatorLeft";
            // buttons 3-26 start unassigned; set them from the button setup screen (F8),
            // or leave them unused.
            for (int i = 3; i <= 26; i++) m["button" + i] = "none";
            return m;
        }

        /// <summary>
        /// Set only by Load; Save writes the file here.
        /// </summary>
        private string path;

        public static WheelSettings Load(string iniPath)
        {
            var s = new WheelSettings();
            s.path = iniPath;
            // When there is no file, one is written with all defaults, and the defaults are
            // returned.
            if (!File.Exists(iniPath)) { s.Save(); return s; }

            foreach (var raw in File.ReadAllLines(iniPath))
            {
                string line = raw.Trim();
                // Section headers are skipped, so sections carry no meaning and a key works under
                // any header; if a key appears twice, the later line wins.
                if (line.Length == 0 || line.StartsWith(";") || line.StartsWith("#") || line.StartsWith("[")) continue;
                int eq = line.IndexOf('=');
                // A line without an equals sign is ignored.
                if (eq < 0) continue;
                // Keys match case-insensitively because they are lowercased, while values keep
                // their case, as HornKey=G needs.
                string key = line.Substring(0, eq).Trim().ToLowerInvariant();
                string val = line.Substring(eq + 1).Trim();
                int comment = val.IndexOf(';');
                // Everything after the first semicolon is dropped, which strips the notes Save
                // appends, so "VID=044F   ; note" yields 044F. A value therefore cannot itself
                // contain a semicolon.
                if (comment >= 0) val = val.Substring(0, comment).Trim();
                // Exceptions from F, Hex or int.Parse are caught per line, so SpringMin=abc leaves
                // SpringMin at its default and later lines still load.
                try { s.Apply(key, val); }
                catch { /* ignore bad lines, keep defaults */ }
            }
            // Save runs after every read, so the file is rewritten in the fixed layout, and lines
            // Save does not produce, such as unknown keys or the user's own comments, are not
            // kept.
            s.Save();   // rewrite so any new keys appear next session
            return s;
        }

        /// <summary>
        /// Invariant culture, so "0.35" parses the same on systems whose decimal separator is a
        /// comma.
        /// </summary>
        private static float F(string v) { return float.Parse(v, CultureInfo.InvariantCulture); }
        private static bool B(string v)
        {
            v = v.ToLowerInvariant();
            // Any other text, including an empty value, reads as false. Save writes bools as True
            // or False, which lowercase to true or false on the next load.
            return v == "1" || v == "true" || v == "yes" || v == "on";
        }
        /// <summary>
        /// Parses base 16 with or without a lowercase 0x prefix, so "0x044F" and "044F" both give
        /// 0x044F; Save writes the unprefixed four-digit form.
        /// </summary>
        private static ushort Hex(string v) { return Convert.ToUInt16(v.Replace("0x", ""), 16); }

        private void Apply(string k, string v)
        {
            // Mapping keys are recognised by shape: anything starting with pov, or button followed
            // by a digit. buttonsetupdone also starts with button, but its seventh character is a
            // letter, so it falls through to the switch.
            if (k.StartsWith("pov") ||
                (k.StartsWith("button") && k.Length > 6 && char.IsDigit(k[6])))
            {
                // Button03 is stored as button3, the key Save and the mapper look up.
                if (k.StartsWith("button") && int.TryParse(k.Substring(6), out int n)) k = "button" + n;
                // An empty value is stored as none rather than as an empty action name.
                ButtonMap[k] = (v.Length == 0 ? "none" : v);
                return;
            }
            // A key that matches no case is ignored without error.
            switch (k)
            {
                case "buttonsetupdone": ButtonSetupDone = B(v); return;
                case "hornkey": HornKey = v; return;
                case "vid": Vid = Hex(v); break;
                case "pid": Pid = Hex(v); break;
                // A name that AxisIndex does not know, such as none, sets the axis to -1.
                case "steeraxis": SteerAxis = Joy.AxisIndex(v); break;
                case "throttleaxis": ThrottleAxis = Joy.AxisIndex(v); break;
                case "brakeaxis": BrakeAxis = Joy.AxisIndex(v); break;
                case "clutchaxis": ClutchAxis = Joy.AxisIndex(v); break;
                case "invertsteer": InvertSteer = B(v); break;
                case "invertthrottle": InvertThrottle = B(v); break;
                case "invertbrake": InvertBrake = B(v); break;
                case "invertclutch": InvertClutch = B(v); break;
                case "wheelrotationdeg": WheelRotationDeg = F(v); break;
                case "steeringratio": SteeringRatio = F(v); break;
                case "steerquickness": SteerQuickness = F(v); break;
                case "ffbenabled": FfbEnabled = B(v); break;
                case "springmin": SpringMin = F(v); break;
                case "springmax": SpringMax = F(v); break;
                case "springfullspeed": SpringFullSpeed = F(v); break;
                case "dampermax": DamperMax = F(v); break;
                case "dampermin": DamperMin = F(v); break;
                case "damperfadespeed": DamperFadeSpeed = F(v); break;
                case "softlockstrength": SoftLockStrength = F(v); break;
                case "ffbgain": FfbGain = F(v); break;
                case "satgain": SatGain = F(v); break;
                case "satfullspeed": SatFullSpeed = F(v); break;
                case "satpeakdeg": SatPeakDeg = F(v); break;
                case "detailgain": DetailGain = F(v); break;
                case "collisiongain": CollisionGain = F(v); break;
                case "collisiong": CollisionG = F(v); break;
                case "airmakeslight": AirMakesLight = B(v); break;
                case "ffbinvert": FfbInvert = B(v); break;
                case "steerdeadzone": SteerDeadzone = F(v); break;
                case "pedaldeadzone": PedalDeadzone = F(v); break;
                case "pedalsaturation": PedalSaturation = F(v); break;
                case "handbrakebutton": HandbrakeButton = int.Parse(v); break;
                case "shiftupbutton": ShiftUpButton = int.Parse(v); break;
                case "shiftdownbutton": ShiftDownButton = int.Parse(v); break;
                // Any value starting with a or A gives Automatic; anything else, including a typo,
                // gives Sequential.
                case "gearboxmode": GearboxMode = v.ToLowerInvariant().StartsWith("a") ? "Automatic" : "Sequential"; break;
                case "throttlecut": ThrottleCut = B(v); break;
                case "shifttimems": ShiftTimeMs = int.Parse(v); break;
                case "showhud": ShowHud = B(v); break;
                case "showinputs": ShowInputs = B(v); break;
                case "huddebug": HudDebug = B(v); break;
                case "gearforcemode": GearForceMode = int.Parse(v); break;
                case "antistall": AntiStall = B(v); break;
                case "torquefill": TorqueFill = B(v); break;
                case "forceclutch": ForceClutch = B(v); break;
                case "patchgearbox": PatchGearbox = B(v); break;
                case "clutchintime": ClutchInTime = F(v); break;
                // Any value starting with m or M gives Manual; anything else gives Auto.
                case "clutchmode": ClutchMode = v.ToLowerInvariant().StartsWith("m") ? "Manual" : "Auto"; break;
                case "enginebraking": EngineBraking = F(v); break;
                case "torquefillrpm": TorqueFillRpm = F(v); break;
                case "shiftlightrpm": ShiftLightRpm = F(v); break;
                case "idlerpm": IdleRpm = F(v); break;
                case "redlinerpm": RedlineRpm = F(v); break;
                case "takeoveronlywhenmoved": TakeOverOnlyWhenMoved = B(v); break;
                case "reversespeed": ReverseSpeed = F(v); break;
            }
        }

        /// <summary>
        /// Reverse of Joy.AxisIndex for saving: 0..5 become their letters, and any other value
        /// becomes none, which AxisIndex reads back as -1.
        /// </summary>
        private static string A(int i) { return i >= 0 && i < 6 ? Joy.AxisNames[i] : "none"; }
        /// <summary>
        /// Writes up to three decimals with invariant culture, so 0.15 stays 0.15, 900 becomes 900
        /// and 0.1234 becomes 0.123. Anything finer is lost through a save and reload.
        /// </summary>
        private static string Fs(float f) { return f.ToString("0.###", CultureInfo.InvariantCulture); }

        /// <summary>
        /// Builds the whole file from the current fields in a fixed order, putting each explanation
        /// after a semicolon that Load strips again.
        /// </summary>
        public void Save()
        {
            var b = new StringBuilder();
            b.AppendLine("; GTA IV Wheel Mod settings. Axes: X Y Z R U V (or none). Buttons: 1-32 (0 = none).");
            b.AppendLine("[Device]");
            // X4 writes four uppercase hex digits without a prefix, so 0x44F becomes 044F, which
            // Hex reads back.
            b.AppendLine("VID=" + Vid.ToString("X4") + "   ; 044F = Thrustmaster");
            b.AppendLine("PID=" + Pid.ToString("X4") + "   ; B696 = T248");
            b.AppendLine();
            b.AppendLine("[Axes]");
            b.AppendLine("SteerAxis=" + A(SteerAxis));
            b.AppendLine("ThrottleAxis=" + A(ThrottleAxis));
            b.AppendLine("BrakeAxis=" + A(BrakeAxis));
            b.AppendLine("ClutchAxis=" + A(ClutchAxis) + "   ; clutch pedal");
            // Concatenating a bool writes True or False, which B accepts on reload.
            b.AppendLine("InvertSteer=" + InvertSteer);
            b.AppendLine("InvertThrottle=" + InvertThrottle + "   ; T248 pedals report 65535 when released");
            b.AppendLine("InvertBrake=" + InvertBrake);
            b.AppendLine("InvertClutch=" + InvertClutch);
            b.AppendLine();
            b.AppendLine("[Tuning]");
            b.AppendLine("WheelRotationDeg=" + Fs(WheelRotationDeg) + "   ; set this to what the wheel is set to in its driver (T248: 900)");
            b.AppendLine("SteeringRatio=" + Fs(SteeringRatio) + "   ; wheel degrees per degree of front-wheel angle. Lower = quicker steering");
            b.AppendLine("SteerQuickness=" + Fs(SteerQuickness) + "   ; extra multiplier, 1 = as the ratio says, 2 = twice as quick");
            b.AppendLine("SteerDeadzone=" + Fs(SteerDeadzone));
            b.AppendLine("PedalDeadzone=" + Fs(PedalDeadzone));
            b.AppendLine("PedalSaturation=" + Fs(PedalSaturation));
            b.AppendLine("ReverseSpeed=" + Fs(ReverseSpeed) + "   ; m/s: below this you can shift into R (and out of it)");
            b.AppendLine();
            b.AppendLine("[ForceFeedback]");
            b.AppendLine("FfbEnabled=" + FfbEnabled);
            b.AppendLine("FfbGain=" + Fs(FfbGain) + "   ; overall strength of everything below");
            b.AppendLine("FfbInvert=" + FfbInvert + "   ; set to True if the wheel pushes AWAY from the centre instead of towards it");
            b.AppendLine("SpringMin=" + Fs(SpringMin) + "   ; centering force when standing still (0..1)");
            b.AppendLine("SpringMax=" + Fs(SpringMax) + "   ; extra fixed centering at speed (0..1); the tyre force does most of the work now");
            b.AppendLine("SpringFullSpeed=" + Fs(SpringFullSpeed) + "   ; m/s at which SpringMax is reached");
            b.AppendLine("DamperMax=" + Fs(DamperMax) + "   ; heaviness when standing still (0..1)");
            b.AppendLine("DamperMin=" + Fs(DamperMin) + "   ; heaviness at speed (0..1)");
            b.AppendLine("DamperFadeSpeed=" + Fs(DamperFadeSpeed) + "   ; m/s at which DamperMin is reached");
            b.AppendLine("SoftLockStrength=" + Fs(SoftLockStrength) + "   ; resistance at the car's steering lock (0..1)");
            b.AppendLine("SatGain=" + Fs(SatGain) + "   ; tyre force: weight that builds in corners and goes light when the front slides (0..1)");
            b.AppendLine("SatFullSpeed=" + Fs(SatFullSpeed) + "   ; m/s at which the tyre force is fully there");
            b.AppendLine("SatPeakDeg=" + Fs(SatPeakDeg) + "   ; slip angle where the front tyres grip most, 0 = from the car's handling");
            b.AppendLine("DetailGain=" + Fs(DetailGain) + "   ; bumps and body movement (0..1)");
            b.AppendLine("CollisionGain=" + Fs(CollisionGain) + "   ; jolt when you hit something (0..1)");
            b.AppendLine("CollisionG=" + Fs(CollisionG) + "   ; how hard an impact must be to count, in g");
            b.AppendLine("AirMakesLight=" + AirMakesLight + "   ; steering goes light when the front wheels leave the ground");
            b.AppendLine();
            b.AppendLine("[Buttons]");
            b.AppendLine("HandbrakeButton=" + HandbrakeButton);
            b.AppendLine("ShiftUpButton=" + ShiftUpButton + "   ; T248 right paddle = 2");
            b.AppendLine("ShiftDownButton=" + ShiftDownButton + "   ; T248 left paddle = 1");
            b.AppendLine();
            b.AppendLine("[ButtonMap]");
            b.AppendLine("; Easiest: press F8 in a car for the button setup dialog. Or edit here.");
            b.AppendLine("; Actions: none, Horn, Hazards, IndicatorLeft, IndicatorRight, Headlights (auto/on/off), Siren, InteriorLight, WheelOnOff,");
            b.AppendLine(";          Key:<key> = hold that keyboard key, e.g. Key:Up (phone), Key:V (camera), Key:F (get out)");
            b.AppendLine("; Buttons 1 and 2 are the T248 paddles, already used for shifting. F6 window shows the last button pressed.");
            b.AppendLine("HornKey=" + HornKey + "   ; the game's horn key, used by the Horn action (check GTA IV Settings > Controls)");
            b.AppendLine("ButtonSetupDone=" + ButtonSetupDone + "   ; False = the setup dialog opens the next time you sit in a car");
            string act;
            // POV entries follow the order of ButtonMapper.PovNames, and a name missing from
            // ButtonMap is written as none. The lookup lowercases the name because Apply stores
            // keys in lowercase.
            foreach (string p in ButtonMapper.PovNames)
            {
                ButtonMap.TryGetValue(p.ToLowerInvariant(), out act);
                b.AppendLine(p + "=" + (act ?? "none"));
            }
            // then every button entry, in number order
            var keys = new List<int>();
            // Only keys made of button plus a number are collected. Sorting the numbers puts
            // Button10 after Button9, where text order would put it after Button1.
            foreach (string key in ButtonMap.Keys)
                if (key.StartsWith("button") && int.TryParse(key.Substring(6), out int bn))
                    keys.Add(bn);
            keys.Sort();
            foreach (int bn in keys)
                b.AppendLine("Button" + bn + "=" + ButtonMap["button" + bn]);
            b.AppendLine();
            b.AppendLine("[Gearbox]");
            b.AppendLine("GearboxMode=" + GearboxMode + "   ; Sequential = you shift with the paddles (R-N-1-2-...). Automatic = game shifts, paddles pick R-N-D");
            b.AppendLine("ThrottleCut=" + ThrottleCut + "   ; lift the throttle briefly on upshifts");
            b.AppendLine("ShiftTimeMs=" + ShiftTimeMs + "   ; how long a shift takes");
            b.AppendLine("ClutchMode=" + ClutchMode + "   ; Auto = the mod works the clutch, pressing the pedal overrides it. Manual = only your pedal (released = engaged)");
            b.AppendLine("EngineBraking=" + Fs(EngineBraking) + "   ; extra engine braking off the throttle, stronger in low gears and at high revs (0 = off)");
            b.AppendLine("ClutchInTime=" + Fs(ClutchInTime) + "   ; seconds for the clutch to come back in after a shift");
            b.AppendLine("PatchGearbox=" + PatchGearbox + "   ; switch off GTA's own automatic shifting while in Sequential mode (the real fix)");
            b.AppendLine("ForceClutch=" + ForceClutch + "   ; keep the clutch closed in gear, so a high gear at low speed still pulls (GTA opens it by itself)");
            b.AppendLine("TorqueFill=" + TorqueFill + "   ; a high gear at low speed still pulls (weaker), like a real road car. GTA alone gives no power there");
            b.AppendLine("TorqueFillRpm=" + Fs(TorqueFillRpm) + "   ; game rpm (0..1) below which TorqueFill helps");
            b.AppendLine("AntiStall=" + AntiStall + "   ; instead: shift down by itself when the gear is too high to pull");
            b.AppendLine("GearForceMode=" + GearForceMode + "   ; TEST: 0 = set gear only, 1 = gear + next gear, 2 = don't touch the game's gearbox");
            b.AppendLine("ShowHud=" + ShowHud + "   ; gear, rev counter and speed in the bottom right corner");
            b.AppendLine("ShowInputs=" + ShowInputs + "   ; clutch / brake / throttle / force feedback bars and steering next to the display");
            b.AppendLine("HudDebug=" + HudDebug + "   ; extra test lines with gearbox data under the display");
            b.AppendLine("IdleRpm=" + Fs(IdleRpm) + "   ; rev counter number at idle");
            b.AppendLine("RedlineRpm=" + Fs(RedlineRpm) + "   ; rev counter number at the limiter");
            b.AppendLine("ShiftLightRpm=" + Fs(ShiftLightRpm) + "   ; rev counter turns red (shift!) from here, 0..1");
            b.AppendLine();
            b.AppendLine("[Behaviour]");
            b.AppendLine("TakeOverOnlyWhenMoved=" + TakeOverOnlyWhenMoved + "   ; wheel takes over the car once you move it");
            // Any write failure is ignored, which leaves the fields in memory unchanged and the
            // file as it was.
            try { File.WriteAllText(path, b.ToString()); } catch { }
        }
    }
}
