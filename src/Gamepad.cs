/*
 * Finds a joystick by its manufacturer and product ids through three winmm calls, then reads its
 * six axes, button bits and POV value. WheelDevice.Find walks the joystick ids, copies a matching
 * device's axis ranges from its capabilities, and returns it only after a first Poll succeeds.
 * Callers then Poll each frame and read the results through Axis01 and Button, which work on the
 * arrays and bit mask that the last Poll filled.
 */
using System;
using System.Runtime.InteropServices;

namespace WheelMod
{
    /// <summary>
    /// Reads any joystick / wheel through the Windows multimedia joystick API.
    /// Works with DirectInput devices like the T248 without writing a DirectInput layer.
    /// </summary>
    internal static class Joy
    {
        /// <summary>
        /// Field order and sizes follow the native JOYINFOEX layout because joyGetPosEx writes into
        /// it by reference, and dwSize must be set before that call.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct JOYINFOEX
        {
            public int dwSize, dwFlags;
            public int dwXpos, dwYpos, dwZpos, dwRpos, dwUpos, dwVpos;
            public int dwButtons, dwButtonNumber, dwPOV;
            public int dwReserved1, dwReserved2;
        }

        /// <summary>
        /// Sequential Unicode layout with fixed-length inline strings, so Marshal.SizeOf gives the
        /// native size that Find passes to joyGetDevCapsW.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct JOYCAPSW
        {
            public ushort wMid, wPid;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string szPname;
            public int wXmin, wXmax, wYmin, wYmax, wZmin, wZmax, wNumButtons, wPeriodMin, wPeriodMax;
            public int wRmin, wRmax, wUmin, wUmax, wVmin, wVmax, wCaps, wMaxAxes, wNumAxes, wMaxButtons;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string szRegKey;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)] public string szOEMVxD;
        }

        [DllImport("winmm.dll")]
        public static extern int joyGetPosEx(int id, ref JOYINFOEX pji);

        [DllImport("winmm.dll", CharSet = CharSet.Unicode)]
        public static extern int joyGetDevCapsW(int id, ref JOYCAPSW pjc, int size);

        [DllImport("winmm.dll")]
        public static extern int joyGetNumDevs();

        /// <summary>Axis slot order used everywhere else: X, Y, Z, R, U, V.</summary>
        public static readonly string[] AxisNames = new[] { "X", "Y", "Z", "R", "U", "V" };

        public static int AxisIndex(string name)
        {
            // Case and surrounding spaces are ignored and null counts as empty, so " z " gives 2,
            // while "none" or any unknown name gives -1.
            return Array.IndexOf(AxisNames, (name ?? "").Trim().ToUpperInvariant());
        }
    }

    internal class WheelDevice
    {
        public int Id = -1;
        public string Name = "";
        public int[] Min = new int[6], Max = new int[6];
        public int[] Axes = new int[6];
        public int Buttons;
        public int Pov = -1;

        public static WheelDevice Find(ushort vid, ushort pid)
        {
            // At most 16 ids are probed, however many joyGetNumDevs reports.
            int n = Math.Min(Joy.joyGetNumDevs(), 16);
            for (int i = 0; i < n; i++)
            {
                var caps = new Joy.JOYCAPSW();
                // A nonzero return means no usable device at this id, so the loop skips it.
                if (Joy.joyGetDevCapsW(i, ref caps, Marshal.SizeOf(typeof(Joy.JOYCAPSW))) != 0) continue;
                if (caps.wMid != vid || caps.wPid != pid) continue;
                var d = new WheelDevice();
                d.Id = i;
                d.Name = caps.szPname;
                // Ranges are stored in the same X, Y, Z, R, U, V slot order as Axes, which Axis01
                // relies on when it pairs them by index.
                d.Min = new[] { caps.wXmin, caps.wYmin, caps.wZmin, caps.wRmin, caps.wUmin, caps.wVmin };
                d.Max = new[] { caps.wXmax, caps.wYmax, caps.wZmax, caps.wRmax, caps.wUmax, caps.wVmax };
                // If a matching device cannot be read, the loop passes over it and goes on to
                // later ids; null means no readable match was found.
                if (d.Poll()) return d;
            }
            return null;
        }

        public bool Poll()
        {
            var ji = new Joy.JOYINFOEX();
            ji.dwSize = Marshal.SizeOf(typeof(Joy.JOYINFOEX));
            ji.dwFlags = 0xFF;
            // On failure, Axes, Buttons and Pov keep the values from the last successful poll, and
            // false is returned.
            if (Joy.joyGetPosEx(Id, ref ji) != 0) return false;
            Axes[0] = ji.dwXpos; Axes[1] = ji.dwYpos; Axes[2] = ji.dwZpos;
            Axes[3] = ji.dwRpos; Axes[4] = ji.dwUpos; Axes[5] = ji.dwVpos;
            Buttons = ji.dwButtons;
            Pov = ji.dwPOV;
            return true;
        }

        /// <summary>Axis normalised to 0..1 using the device's reported range.</summary>
        public float Axis01(int idx)
        {
            // Maps the raw reading linearly into the reported range and clamps the result to 0..1,
            // so with a range of 0..65535 a reading of 16384 gives about 0.25. An index outside
            // 0..5, or an empty or inverted range, gives 0.
            if (idx < 0 || idx > 5) return 0f;
            int lo = Min[idx], hi = Max[idx];
            if (hi <= lo) return 0f;
            float v = (float)(Axes[idx] - lo) / (hi - lo);
            return v < 0 ? 0 : (v > 1 ? 1 : v);
        }

        public bool Button(int number)      // 1..32
        {
            if (number < 1 || number > 32) return false;
            // Button n is bit n-1 of the mask, so button 1 is bit 0; a number of 0 or above 32
            // always reads as not pressed.
            return (Buttons & (1 << (number - 1))) != 0;
        }
    }
}
