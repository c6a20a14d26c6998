using System;
using System.IO;
using System.Linq;
using GameHost;
using IVSDKDotNet;
using Xunit;

// The script, the world and the native stand-ins are one per process, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>Each test loads the built script into the example host, as `make run` does.</summary>
    public abstract class HostTest : IDisposable
    {
        protected static readonly string Dir = Path.GetDirectoryName(typeof(HostTest).Assembly.Location);
        protected static readonly string Ini = Path.Combine(Dir, "WheelMod.ini");
        protected Host host;

        protected HostTest()
        {
            File.Delete(Ini);
            World.Reset();
            IVGame.Messages.Clear();
            ImGuiIV.CloseWindow = null;
            Devices.wheel_reset();
            Devices.keys_reset();
            Devices.dinput8_reset();
            Devices.image_reset();
        }

        /// <summary>Writes these ini lines (none: no ini), loads the script and returns what it printed.</summary>
        protected string Load(params string[] ini)
        {
            if (ini.Length > 0) File.WriteAllLines(Ini, ini);
            host = new Host(Path.Combine(Dir, "WheelMod.dll"));
            return string.Join("\n", IVGame.Messages);
        }

        /// <summary>Loads with the button setup done, gets in and turns the wheel so it takes over.</summary>
        protected void Drive(params string[] ini)
        {
            Load(ini.Concat(new[] { "ButtonSetupDone=True" }).ToArray());
            Run("enter", "frames 2", "axis X 36044", "frames 2");
        }

        protected void Press(int button) { Run($"button {button} down", "frames 1", $"button {button} up", "frames 1"); }

        protected string Run(params string[] lines) { return string.Join("\n", lines.Select(l => host.Run(l))); }

        protected string Drawn { get { return string.Join("\n", ImGuiIV.Drawn); } }
        protected static IVVehicle Car { get { return World.Car; } }

        public void Dispose() { host?.Run("quit"); }
    }
}
