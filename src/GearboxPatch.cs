using System;
using System.Runtime.InteropServices;

namespace WheelMod
{
    /// <summary>
    /// Disables GTA IV's own safety code that stops a shift if the road speed is
    /// not in an allowed band for the new gear. This turns that check off while
    /// our own gearbox is rearranging the gears, and puts it back on whenever it
    /// lets go, so the game's own gearbox is untouched.
    ///
    /// Only applied where the expected bytes are found; other game versions are left alone.
    /// </summary>
    public static class GearboxPatch
    {
        /// <summary>Addresses inside the code section (image base 0x400000).</summary>
        private static readonly int[] Addr = new int[] { 0xC7EEB9, 0xC7EF01 };
        /// <summary>
        /// Orig[i] and Patch[i] belong to Addr[i], and each pair has the same length, so Restore
        /// writes back exactly the bytes Apply replaced.
        /// </summary>
        private static readonly byte[][] Orig = new byte[][]
        {
            new byte[] { 0x0F, 0x8D, 0x84, 0x00, 0x00, 0x00 },  // jnl  +0x84
            new byte[] { 0x7E, 0x40 }                            // jle  +0x40
        };
        private static readonly byte[][] Patch = new byte[][]
        {
            new byte[] { 0xE9, 0x85, 0x00, 0x00, 0x00, 0x90 },  // jmp  +0x85
            new byte[] { 0xEB, 0x40 }                            // jmp  +0x40
        };

        private const uint PAGE_EXECUTE_READWRITE = 0x40;

        [DllImport("kernel32.dll")] private static extern IntPtr GetModuleHandle(IntPtr name);
        [DllImport("kernel32.dll")] private static extern bool VirtualProtect(IntPtr addr, UIntPtr size, uint newProt, out uint oldProt);

        public static bool Active { get; private set; }
        public static string Status = "not applied";

        /// <summary>
        /// Maps an address given against the fixed 0x400000 image base to where the game actually
        /// loaded. For example, a base of 0x1000000 maps 0xC7EEB9 to 0x187EEB9.
        /// </summary>
        private static IntPtr At(int va)
        {
            long baseAddr = GetModuleHandle(IntPtr.Zero).ToInt64();
            return new IntPtr(baseAddr + (va - 0x400000));
        }

        private static bool Same(IntPtr p, byte[] want)
        {
            for (int i = 0; i < want.Length; i++)
                if (Marshal.ReadByte(p, i) != want[i]) return false;
            return true;
        }

        private static void Write(IntPtr p, byte[] bytes)
        {
            uint old;
            // Code pages are not normally writable, so protection is lifted only for the bytes
            // written and then set back to its earlier value.
            VirtualProtect(p, new UIntPtr((uint)bytes.Length), PAGE_EXECUTE_READWRITE, out old);
            Marshal.Copy(bytes, 0, p, bytes.Length);
            uint ignored;
            VirtualProtect(p, new UIntPtr((uint)bytes.Length), old, out ignored);
        }

        /// <summary>Turn the speed band check off. Safe to call every frame.</summary>
        public static bool Apply()
        {
            // Once applied, repeat calls return at once. A failed check leaves Active false, so
            // the next call tries again.
            if (Active) return true;
            try
            {
                // Every site is checked before any is written, so a mismatch at the second site
                // leaves the first untouched. Bytes that already hold the patch are accepted and
                // written again.
                for (int i = 0; i < Addr.Length; i++)
                {
                    IntPtr p = At(Addr[i]);
                    bool original = Same(p, Orig[i]);
                    bool patched = Same(p, Patch[i]);
                    if (!original && !patched)
                    {
                        Status = string.Format("NOT applied: unexpected bytes at 0x{0:X} (different game version?)", Addr[i]);
                        return false;
                    }
                }
                for (int i = 0; i < Addr.Length; i++)
                    Write(At(Addr[i]), Patch[i]);
                Active = true;
                Status = "applied (game no longer shifts by itself)";
                return true;
            }
            catch (Exception e)
            {
                Status = "error: " + e.Message;
                return false;
            }
        }

        /// <summary>Put the game's own check back. Call when our gearbox is turned off.</summary>
        public static void Restore()
        {
            // Only undoes a patch this class applied itself, so the game's bytes are never written
            // when Apply did not succeed.
            if (!Active) return;
            try
            {
                for (int i = 0; i < Addr.Length; i++)
                    Write(At(Addr[i]), Orig[i]);
                Active = false;
                Status = "restored (game shifts by itself again)";
            }
            catch (Exception e)
            {
                Status = "restore error: " + e.Message;
            }
        }
    }
}
