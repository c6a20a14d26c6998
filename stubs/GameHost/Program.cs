// The example host: a console program that plays the game's part for the WheelMod script. It
// loads the built script through the IVSDKDotNet stand-in, sets the wheel through the native
// stand-ins, and runs typed commands (or a file of them); `help` lists them.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using IVSDKDotNet;

namespace GameHost
{
    /// <summary>The host-facing calls of the native stand-ins in stubs/native.</summary>
    public static class Devices
    {
        /// <summary>
        /// The real winmm.dll has no wheel_* exports; these come only from the winmm in
        /// stubs/native.
        /// </summary>
        [DllImport("winmm.dll")] public static extern void wheel_plug(int on);
        [DllImport("winmm.dll")] public static extern void wheel_axis(int index, int value);
        [DllImport("winmm.dll")] public static extern void wheel_buttons(int mask);
        [DllImport("winmm.dll")] public static extern void wheel_pov(int hundredths);
        [DllImport("winmm.dll")] public static extern void wheel_reset();
        /// <summary>
        /// The real user32.dll exports no key_state or keys_reset; these come only from
        /// stubs/native. Show counts any nonzero key_state as held.
        /// </summary>
        [DllImport("user32.dll")] public static extern int key_state(int vk);
        [DllImport("user32.dll")] public static extern void keys_reset();
        [DllImport("dinput8.dll")] public static extern int dinput8_state(int[] state, int n);
        [DllImport("dinput8.dll")] public static extern void dinput8_reset();
        /// <summary>
        /// Windows has GetModuleHandle in kernel32.dll, where a null name gives the base of the
        /// running exe. Here it is imported from libkernel32.so, and PatchBytes reads its result as
        /// the game image based at 0x400000.
        /// </summary>
        [DllImport("libkernel32.so")] public static extern IntPtr GetModuleHandle(IntPtr name);
        [DllImport("libkernel32.so")] public static extern void image_reset();

        /// <summary>Last magnitude, updates, device, acquired, playing, last command, gain, autocentre.</summary>
        public static int[] Force() { var s = new int[8]; dinput8_state(s, 8); return s; }

        /// <summary>The game's code at the two sites the gearbox patch changes, as hex.</summary>
        public static string PatchBytes()
        {
            IntPtr image = GetModuleHandle(IntPtr.Zero);
            Func<int, int, string> hex = (va, n) => string.Join(" ", Enumerable.Range(0, n).Select(i => Marshal.ReadByte(image, va - 0x400000 + i).ToString("X2")));
            return hex(0xC7EEB9, 6) + " / " + hex(0xC7EF01, 2);
        }
    }

    public class Host
    {
        const string Help = @"wheel:   axis X|Y|Z|R|U|V <0..65535>   button <1..32> down|up   pov <0..35999>|centre   plug in|out
         (X steers, 32768 = centre; the pedals Y gas, Z brake, R clutch read 65535 released, 0 pressed)
car:     enter | exit | car speed|side|heading|roll|revs|health <value> | car air on|off | pause on|off
script:  key <key, e.g. F9> | console <command> [args] | window (hand the game window to force feedback)
run:     frames <n> (16 ms apart) | show | draw | close <window title start> | quit";

        public readonly ScriptHost Game;
        int buttons, messagesShown;

        public Host(string scriptPath) { Game = new ScriptHost(scriptPath); }

        /// <summary>Runs one typed command and returns what it printed, with any new console lines.</summary>
        public string Run(string line)
        {
            string[] w = line.Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (w.Length == 0 || w[0].StartsWith("#")) return "";
            string arg = w.Length > 1 ? w[1] : "", rest = string.Join(" ", w.Skip(1));
            string value = w.Length > 2 ? w[2] : "0";
            string output = "";
            switch (w[0].ToLowerInvariant())
            {
                case "axis": Devices.wheel_axis(Array.IndexOf(new[] { "X", "Y", "Z", "R", "U", "V" }, arg.ToUpperInvariant()), int.Parse(value)); break;
                case "button":
                    int bit = 1 << (int.Parse(arg) - 1);
                    buttons = value == "down" ? buttons | bit : buttons & ~bit;
                    Devices.wheel_buttons(buttons);
                    break;
                case "pov": Devices.wheel_pov(arg == "centre" ? 65535 : int.Parse(arg)); break;
                case "plug": Devices.wheel_plug(arg == "in" ? 1 : 0); break;
                case "enter": World.InCar = true; break;
                case "exit": World.InCar = false; break;
                case "pause": World.PauseMenu = arg == "on"; break;
                case "car": SetCar(arg, value); break;
                case "key": Game.Key((Keys)Enum.Parse(typeof(Keys), arg, true)); break;
                case "console": if (!Game.Command(rest)) output = "no such console command"; break;
                case "window":
                    // Mono has no game window; this hands one to Main's force feedback as the game would.
                    object ffb = Game.Script.GetType().GetField("ffb", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Game.Script);
                    var init = ffb.GetType().GetMethod("Init", new[] { typeof(ushort), typeof(ushort), typeof(IntPtr) });
                    output = "force feedback started: " + init.Invoke(ffb, new object[] { (ushort)0x044F, (ushort)0xB696, (IntPtr)0x1234 });
                    break;
                case "frames":
                    for (int i = int.Parse(arg); i > 0; i--) { Game.Frame(); Thread.Sleep(16); }
                    break;
                case "show": output = Show(); break;
                case "draw": output = string.Join(Environment.NewLine, ImGuiIV.Drawn); break;
                case "close": ImGuiIV.CloseWindow = rest; Game.Frame(); break;
                case "quit": Game.Unload(); break;
                case "help": output = Help; break;
                default: output = "unknown command '" + w[0] + "', 'help' lists them"; break;
            }
            var sb = new StringBuilder(output);
            for (; messagesShown < IVGame.Messages.Count; messagesShown++)
                sb.Append((sb.Length > 0 ? Environment.NewLine : "") + "> " + IVGame.Messages[messagesShown]);
            return sb.ToString();
        }

        static void SetCar(string what, string value)
        {
            var c = World.Car;
            float v = value == "on" ? 1f : value == "off" ? 0f : float.Parse(value, System.Globalization.CultureInfo.InvariantCulture);
            switch (what)
            {
                case "speed": c.Speed = v; break;
                case "side": c.SideSpeed = v; break;
                case "heading": c.Heading = v; break;
                case "roll": c.Roll = v; break;
                case "revs": c.EngineRPM = v; break;
                case "health": c.Health = (uint)v; break;
                // "air on" lifts the front wheels off the ground.
                case "air": foreach (var wh in c.Wheels.Where(x => !x.Flags.IsRearWheel)) wh.Flags.NotInAir = v == 0f; break;
                default: throw new ArgumentException("car takes speed, side, heading, roll, revs, health or air");
            }
        }

        static string Show()
        {
            var c = World.Car;
            var f3 = c.VehicleFlags3;
            Func<bool, string> onOff = b => b ? "on" : "off";
            var f = Devices.Force();
            string keys = string.Join(" ", Enumerable.Range(1, 255).Where(vk => Devices.key_state(vk) != 0).Select(vk => ((Keys)vk).ToString()));
            return string.Join(Environment.NewLine,
                FormattableString.Invariant($"car:     {(World.InCar ? "player in it" : "player out")}  speed {c.Speed:0.0} m/s  side {c.SideSpeed:0.0}  heading {c.Heading:0}  revs {c.EngineRPM:0.00}  health {c.Health}"),
                FormattableString.Invariant($"inputs:  steer {c.SteerActual:0.000}  gas {c.GasPedal:0.000}  brake {c.BrakePedal:0.000}  handbrake {onOff(c.VehicleFlags.IsHandbrakeOn)}"),
                FormattableString.Invariant($"gearbox: gear {c.CurrentGear}  next {c._f10e2}  clutch {c._f10f0:0.00}"),
                $"lamps:   left {onOff(f3.LeftIndicator)}  right {onOff(f3.RightIndicator)}  hazard {onOff(f3.HazardLights)}  indicator {onOff(f3.IndicatorLights)}  lights {new[] { "auto", "off", "on" }[c.LightsMode]}  siren {onOff(c.SirenOn)}  interior {onOff(c.InteriorLight)}",
                "keys:    " + (keys.Length > 0 ? keys : "none held"),
                $"force:   magnitude {f[0]}  updates {f[1]}  device {(f[2] != 0 ? "yes" : "no")}  acquired {(f[3] != 0 ? "yes" : "no")}  playing {(f[4] != 0 ? "yes" : "no")}",
                "patch:   " + Devices.PatchBytes());
        }

        static int Main(string[] args)
        {
            if (args.Length == 0) { Console.Error.WriteLine("usage: GameHost.exe WheelMod.dll [commands.txt]"); return 2; }
            var host = new Host(args[0]);
            Console.WriteLine(host.Run("help"));
            TextReader input = args.Length > 1 ? new StreamReader(args[1]) : Console.In;
            for (string line; (line = input.ReadLine()) != null;)
            {
                if (args.Length > 1) Console.WriteLine("host> " + line);
                else if (line.Trim() == "") continue;
                try { string output = host.Run(line); if (output.Length > 0) Console.WriteLine(output); }
                catch (Exception e) { Console.WriteLine("error: " + e.Message); }
                if (line.Trim() == "quit") return 0;
            }
            host.Run("quit");
            return 0;
        }
    }
}
