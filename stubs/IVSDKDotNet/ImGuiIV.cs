// Stand-in for IV-SDK .NET's ImGui wrapper. It renders nothing: it keeps, as text lines, what the
// last frame drew (windows, text, bars and HUD texts) so the host can print it, and it lets the
// host click a window's close box.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Numerics;
using IVSDKDotNet.Enums;

namespace IVSDKDotNet.Enums
{
    public enum eImDrawFlags { None = 0 }
    public enum eImGuiCond { None = 0, Always = 1, Once = 2, FirstUseEver = 4, Appearing = 8 }
    public enum eImGuiWindowFlags { None = 0, AlwaysAutoResize = 64 }
}

namespace IVSDKDotNet
{
    public class ImGuiIV_IO { public Vector2 DisplaySize = new Vector2(1920, 1080); }

    public class ImGuiIV_DrawList
    {
        public bool IsValid { get { return true; } }
        public void AddRectFilled(Vector2 min, Vector2 max, Color color, float rounding, eImDrawFlags flags) { }
        public void AddLine(Vector2 a, Vector2 b, Color color, float thickness) { }
        public void AddText(IntPtr font, Vector2 pos, Color color, float size, string text) { ImGuiIV.Drawn.Add("hud " + text); }
    }

    public static class ImGuiIV
    {
        /// <summary>Stand-in only: what the last frame drew, a line each.</summary>
        public static readonly List<string> Drawn = new List<string>();
        /// <summary>Stand-in only: the next window whose title starts with this has its close box clicked.</summary>
        public static string CloseWindow;

        public static void SetNextWindowSize(Vector2 size, eImGuiCond cond) { }

        public static bool Begin(string name, ref bool open, eImGuiWindowFlags flags)
        {
            if (CloseWindow != null && name.StartsWith(CloseWindow)) { open = false; CloseWindow = null; }
            Drawn.Add("window " + name);
            return true;
        }

        public static void End() { }
        public static void TextUnformatted(string text) { Drawn.Add("text " + text); }
        public static void SameLine() { }
        public static void Separator() { }

        // A bar follows the label that TextUnformatted put on the same line.
        public static void ProgressBar(float fraction, Vector2 size, string overlay)
        {
            int last = Drawn.Count - 1;
            Drawn[last] = "bar " + Drawn[last].Substring(5).Trim() + " " + overlay + " (" + fraction.ToString("0.00", CultureInfo.InvariantCulture) + ")";
        }

        public static ImGuiIV_IO GetIO() { return new ImGuiIV_IO(); }
        public static ImGuiIV_DrawList GetForegroundDrawList() { return new ImGuiIV_DrawList(); }
    }
}
