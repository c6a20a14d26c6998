// Stand-in for the IV-SDK .NET script host: the Script base class a script derives from, the
// game's console and subtitles, and ScriptHost, the host-facing calls that load a script and
// raise its events in the game's order. Only what the WheelMod script calls is here.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;

namespace IVSDKDotNet
{
    public struct ImGuiIV_DrawingContext { }

    public abstract class Script
    {
        public event EventHandler Initialized, Tick, Uninitialize;
        public event KeyEventHandler KeyDown;
        public event Action<UIntPtr> ProcessAutomobile;
        public event Action<IntPtr, ImGuiIV_DrawingContext> OnImGuiRendering;

        internal string fullPath;
        internal readonly Dictionary<string, Action<string[]>> commands = new Dictionary<string, Action<string[]>>();

        public string GetFullPath() { return fullPath; }
        public void RegisterConsoleCommand(string name, Action<string[]> action) { commands[name] = action; }

        internal void RaiseInitialized() { Initialized?.Invoke(this, EventArgs.Empty); }
        internal void RaiseTick() { Tick?.Invoke(this, EventArgs.Empty); }
        internal void RaiseUninitialize() { Uninitialize?.Invoke(this, EventArgs.Empty); }
        internal void RaiseKeyDown(Keys key) { KeyDown?.Invoke(this, new KeyEventArgs(key)); }
        internal void RaiseProcessAutomobile(UIntPtr veh) { ProcessAutomobile?.Invoke(veh); }
        internal void RaiseImGui() { OnImGuiRendering?.Invoke(IntPtr.Zero, new ImGuiIV_DrawingContext()); }
    }

    public static class IVGame
    {
        /// <summary>Stand-in only: every console line and subtitle, in order, for the host to print.</summary>
        public static readonly List<string> Messages = new List<string>();

        public static void ShowSubtitleMessage(string text) { Messages.Add("subtitle: " + text); }

        public static class Console
        {
            public static void Print(string text) { Messages.Add(text); }
            public static void PrintWarning(string text) { Messages.Add("warning: " + text); }
        }
    }

    /// <summary>Stand-in only: the host-facing side. Loads one script file and plays the game's frames.</summary>
    public class ScriptHost
    {
        public readonly Script Script;

        public ScriptHost(string path)
        {
            path = Path.GetFullPath(path);
            Type type = Assembly.LoadFrom(path).GetTypes().First(t => typeof(Script).IsAssignableFrom(t) && !t.IsAbstract);
            Script = (Script)Activator.CreateInstance(type);
            Script.fullPath = path;
            Script.RaiseInitialized();
        }

        /// <summary>One game frame: Tick, ProcessAutomobile for each car, then the ImGui pass.</summary>
        public void Frame()
        {
            Script.RaiseTick();
            if (World.Car != null) Script.RaiseProcessAutomobile(World.Car.Pointer);
            ImGuiIV.Drawn.Clear();
            Script.RaiseImGui();
        }

        public void Key(Keys key) { Script.RaiseKeyDown(key); }

        /// <summary>Runs a typed console line such as "wheelmod_blink 3"; false when no script registered it.</summary>
        public bool Command(string line)
        {
            string[] words = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0 || !Script.commands.TryGetValue(words[0], out var action)) return false;
            action(words.Skip(1).ToArray());
            return true;
        }

        public void Unload() { Script.RaiseUninitialize(); }
    }
}
