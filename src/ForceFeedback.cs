/*
 * Drives a force-feedback game controller through DirectInput 8, calling every COM method by its
 * vtable slot number. Init finds an attached device whose product GUID carries the requested
 * VID/PID and creates it. It then sets up the device and acquires it, and finally creates and
 * starts one constant-force effect whose native DIEFFECT lives in unmanaged buffers owned by this
 * object. SetForce rewrites the magnitude in those same buffers and sends it with SetParameters,
 * re-acquiring when Poll fails, while Kick overrides the requested force for one second. Dispose
 * stops and releases the COM objects and frees every buffer, and Init calls it first, so Init can
 * be repeated.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace WheelMod
{
    // Constant-force steering through raw DirectInput 8 COM calls, made via the objects' vtables.
    internal class ForceFeedback : IDisposable
    {
        /// <summary>
        /// Pointer size, 4 or 8, which shifts every pointer field in the native structures below.
        /// </summary>
        static readonly int P = IntPtr.Size;
        /// <summary>
        /// Vtable slot indices: each is multiplied by the pointer size in Vt to find the function
        /// pointer.
        /// </summary>
        const int DI_CreateDevice = 3, DI_EnumDevices = 4;
        const int DEV_SetProperty = 6, DEV_Acquire = 7, DEV_Unacquire = 8;
        const int DEV_SetDataFormat = 11, DEV_SetCooperativeLevel = 13;
        const int DEV_CreateEffect = 18, DEV_SendFFCommand = 22, DEV_Poll = 25;
        const int EFF_SetParameters = 6, EFF_Start = 7, EFF_Stop = 8;
        const int DI8DEVCLASS_GAMECTRL = 4, DIEDFL_ATTACHEDONLY = 1, DIEDFL_FORCEFEEDBACK = 256;
        const int DISCL_EXCLUSIVE = 1, DISCL_FOREGROUND = 4, DISCL_BACKGROUND = 8;
        const int DIEFF_OBJECTOFFSETS = 2, DIEFF_CARTESIAN = 16;
        const int DIEP_TYPESPECIFICPARAMS = 256, DIEP_DIRECTION = 64, DIEP_START = unchecked((int)0x20000000);
        const int DISFFC_RESET = 1, DISFFC_STOPALL = 2, DISFFC_SETACTUATORSON = 16;
        /// <summary>
        /// Written as a 32-bit field, so -1 is stored as all bits set.
        /// </summary>
        const int INFINITE = -1, DIEB_NOTRIGGER = -1;

        // Native layout of DIEFFECT, DIOBJECTDATAFORMAT and DIDATAFORMAT for this pointer size.
        static readonly int EFF_rgdwAxes = 32;
        /// <summary>
        /// Worked layouts: with P = 8 the fields sit at 32, 40, 48 and 56, lpvTSP at Align(60,8) =
        /// 64, dwStartDelay at 72 and the size is Align(76,8) = 80. With P = 4 they sit at 32, 36,
        /// 40 and 44, then 48 and 52, and the size is 56.
        /// </summary>
        static readonly int EFF_rglDirection = 32 + P;
        static readonly int EFF_lpEnvelope = 32 + 2 * P;
        static readonly int EFF_cbTSP = 32 + 3 * P;
        static readonly int EFF_lpvTSP = Align(32 + 3 * P + 4, P);
        static readonly int EFF_dwStartDelay = Align(32 + 3 * P + 4, P) + P;
        static readonly int EFF_Size = Align(Align(32 + 3 * P + 4, P) + P + 4, P);
        /// <summary>
        /// One record is a pointer followed by three 32-bit values: 16 bytes with P = 4, and
        /// Align(20,8) = 24 with P = 8.
        /// </summary>
        static readonly int ODF_Size = Align(P + 12, P);
        /// <summary>
        /// Five 32-bit header values followed by the rgodf pointer: 24 bytes with P = 4, and 24 + 8
        /// = 32 with P = 8.
        /// </summary>
        static readonly int DF_Size = Align(20, P) + P;
        static readonly int DF_rgodf = Align(20, P);

        /// <summary>
        /// Unmanaged handles and blocks owned by this instance; Dispose releases or frees each one
        /// and sets it back to zero.
        /// </summary>
        IntPtr di, dev, constant, dataFormat, objFormats, guidBlock, effectBuf, forceBuf, axesBuf, dirBuf;
        Guid foundGuid;
        bool found;
        ushort wantVid, wantPid;
        EnumCallback keepAlive;               // reachable from here; a delegate passed to native code can be collected
        /// <summary>
        /// HRESULTs kept for Diag; Init resets them to zero, and later code stores only nonzero
        /// codes in them.
        /// </summary>
        int hrCreate, hrStart, hrSet;

        // While kickUntil lies ahead, SetForce sends kickMagnitude instead of the requested force.
        int kickUntil, kickMagnitude, reacquires;
        public int updates;

        /// <summary>
        /// Return value of effect vtable slot 10, called once right after the effect starts in
        /// Init.
        /// </summary>
        public int LastDownload;
        /// <summary>
        /// When set, SetForce sends parameters on every call even if the magnitude is unchanged,
        /// and adds DIEP_START so the effect restarts.
        /// </summary>
        public bool RestartEachUpdate;

        public bool SendDirectionEachUpdate;

        /// <summary>
        /// Magnitude written into the effect when Init creates it, in the -10000..10000 device
        /// range.
        /// </summary>
        public int CreateMagnitude;

        /// <summary>
        /// Read only by Init, so a change takes effect on the next Init.
        /// </summary>
        public bool CoopForeground;

        /// <summary>
        /// Read at Init for the axis value and in every FillConstant for the DIEFFECT flags, so it
        /// should not change between Init and later updates.
        /// </summary>
        public bool UseObjectIds;
        int axisObjectId;           // object type of the X axis, filled by ReadAxisInfo

        public bool Ready { get; private set; }
        public string Status { get; private set; }
        /// <summary>
        /// int.MinValue lies outside the clamped range, so the first update after Init or Dispose
        /// never matches it.
        /// </summary>
        int lastMagnitude = int.MinValue;
        IntPtr stateBuf;
        public bool ReadStateEachUpdate;  // read the device state on every SetForce call
        /// <summary>
        /// Device units, with the sign opposite to the force passed to SetForce: a force of 0.25 is
        /// reported as -2500.
        /// </summary>
        public int LastForce { get { return lastMagnitude == int.MinValue ? 0 : lastMagnitude; } }

        public string Diag
        {
            get
            {
                // Codes are printed as 8-digit hex, so a failure code such as a negative HRESULT
                // shows its full bit pattern.
                return string.Format("create {0:X8}  start {1:X8}  last update {2:X8}  re-acquired {3}x  updates {4}",
                                     hrCreate, hrStart, hrSet, reacquires, updates);
            }
        }

        [DllImport("dinput8.dll")]
        static extern int DirectInput8Create(IntPtr hinst, int version, ref Guid riid, out IntPtr ppvOut, IntPtr punkOuter);
        [DllImport("kernel32.dll")]
        static extern IntPtr GetModuleHandle(IntPtr name);

        public ForceFeedback() { Status = "not started"; }
        static readonly Guid IID_IDirectInput8W = new Guid("BF798031-483A-4DA2-AA99-5D64ED369700");
        static readonly Guid GUID_ConstantForce = new Guid("13541C20-8E33-11D0-9AD0-00A0C9A06E35");

        /// <summary>
        /// Rounds v up to a multiple of a, for example Align(60,8) = (67/8)*8 = 64, and Align(20,4)
        /// = 20.
        /// </summary>
        static int Align(int v, int a) { return ((v + a - 1) / a) * a; }
        // Reads a method from the COM object's vtable as a delegate of type T.
        static T Vt<T>(IntPtr obj, int slot) where T : class
        {
            // A COM object's first pointer-sized field points to its vtable, and slot n sits n
            // pointers into that table.
            IntPtr vtbl = Marshal.ReadIntPtr(obj);
            IntPtr fn = Marshal.ReadIntPtr(vtbl, slot * IntPtr.Size);
            return (T)(object)Marshal.GetDelegateForFunctionPointer(fn, typeof(T));
        }

        /// <summary>
        /// Uses the current process's main window for the cooperative level.
        /// </summary>
        public bool Init(ushort vid, ushort pid) { return Init(vid, pid, IntPtr.Zero); }

        public bool Init(ushort vid, ushort pid, IntPtr windowOverride)
        {
            // Releases anything left from an earlier Init, so a failed or repeated Init starts
            // from nothing.
            Dispose();
            hrCreate = hrStart = hrSet = 0;

            try
            {
                // MainWindowHandle is zero while the process has no main window, and Init then
                // stops before touching DirectInput.
                IntPtr win = windowOverride != IntPtr.Zero ? windowOverride : Process.GetCurrentProcess().MainWindowHandle;
                if (win == IntPtr.Zero) { Status = "game window not found yet"; return false; }

                Guid iid = IID_IDirectInput8W;
                // 0x0800 requests the DirectInput 8 interface; the module handle of the running
                // executable is passed as the instance.
                int hr = DirectInput8Create(GetModuleHandle(IntPtr.Zero), 0x0800, ref iid, out di, IntPtr.Zero);
                if (hr != 0) { Status = "DirectInput8Create failed " + hr.ToString("X8"); return false; }

                wantVid = vid; wantPid = pid; found = false;
                keepAlive = OnDevice;
                // Enumeration runs the callback for each attached force-feedback game controller
                // before this call returns, so found and foundGuid are final on the next line.
                Vt<EnumDevicesFn>(di, DI_EnumDevices)(di, DI8DEVCLASS_GAMECTRL, keepAlive, IntPtr.Zero,
                                DIEDFL_ATTACHEDONLY | DIEDFL_FORCEFEEDBACK);
                if (!found) { Status = "no force feedback device with this VID/PID found by DirectInput"; return false; }

                // Copied to a local because the delegate takes the GUID by ref.
                Guid gcopy = foundGuid;
                hr = Vt<CreateDeviceFn>(di, DI_CreateDevice)(di, ref gcopy, out dev, IntPtr.Zero);
                if (hr != 0) { Status = "CreateDevice failed " + hr.ToString("X8"); return false; }

                BuildDataFormat();                                  // SetDataFormat first - before any cooperative-level change
                hr = Vt<SetDataFormatFn>(dev, DEV_SetDataFormat)(dev, dataFormat);
                if (hr != 0) { Status = "SetDataFormat failed " + hr.ToString("X8"); return false; }
                // Runs before AllocEffectBuffers, which reads axisObjectId when UseObjectIds is
                // set.
                ReadAxisInfo();

                hr = Vt<SetCoopFn>(dev, DEV_SetCooperativeLevel)(dev, win,
                         DISCL_EXCLUSIVE | (CoopForeground ? DISCL_FOREGROUND : DISCL_BACKGROUND));
                if (hr != 0) { Status = "SetCooperativeLevel failed " + hr.ToString("X8"); return false; }

                // Autocenter off and gain 10000 (full scale) are both sent before Acquire, and
                // their HRESULTs are ignored.
                SetAutoCenter(false);
                SetDeviceGain(10000);

                hr = Vt<NoArgFn>(dev, DEV_Acquire)(dev);
                // A return of 1 is a success code, accepted alongside 0; every other nonzero code
                // aborts Init.
                if (hr != 0 && hr != 1) { Status = "Acquire failed " + hr.ToString("X8"); return false; }
                // Turns the actuators on; the returned code is not checked.
                Vt<SendCmdFn>(dev, DEV_SendFFCommand)(dev, DISFFC_SETACTUATORSON);

                AllocEffectBuffers();
                FillConstant(CreateMagnitude);
                // Matches the magnitude just written, so a SetForce asking for CreateMagnitude
                // skips SetParameters unless RestartEachUpdate is set.
                lastMagnitude = CreateMagnitude;

                Guid tguid = GUID_ConstantForce;
                // On failure the method returns with Ready still false, and the device and buffers
                // stay allocated until the next Dispose or Init.
                hr = Vt<CreateEffectFn>(dev, DEV_CreateEffect)(dev, ref tguid, effectBuf, out constant, IntPtr.Zero);
                if (hr != 0)
                {
                    hrCreate = hr;
                    Status = "could not create the force effect (" + Diag + ")";
                    return false;
                }
                // One iteration, no flags. A failed start is only recorded in hrStart, and Init
                // still reports success.
                hr = Vt<StartFn>(constant, EFF_Start)(constant, 1, 0);
                if (hr != 0) hrStart = hr;

                LastDownload = Vt<NoArgFn>(constant, 10)(constant);
                Ready = true;
                Status = "running";
                return true;
            }
            catch (Exception ex) { Status = "error: " + ex.Message; return false; }
        }

        /// <summary>
        /// Enumeration callback: it records every device for SeenDevices and remembers the first
        /// one whose VID/PID matches.
        /// </summary>
        int OnDevice(IntPtr lpddi, IntPtr pvRef)
        {
            try
            {
                // Any exception while building the SeenDevices entry is swallowed, so the matching
                // below still runs for that device.
                string inst = Marshal.PtrToStringUni(lpddi + 40);
                string prod = Marshal.PtrToStringUni(lpddi + 560);
                byte[] prodGuid = new byte[16]; Marshal.Copy(lpddi + 20, prodGuid, 0, 16);
                uint vp = BitConverter.ToUInt32(prodGuid, 0);
                SeenDevices.Add(inst + " / " + prod + "  (VID " + (vp & 0xFFFF).ToString("X4") + " PID " + (vp >> 16).ToString("X4") + ")");
            }
            catch { }
            byte[] instanceGuid = new byte[16]; byte[] productGuid = new byte[16];
            Marshal.Copy(lpddi + 4, instanceGuid, 0, 16);
            Marshal.Copy(lpddi + 20, productGuid, 0, 16);
            // The first four bytes of the product GUID read as a little-endian uint: VID in the
            // low 16 bits, PID in the high 16. For example 0x56781234 gives VID 1234 and PID 5678.
            uint vidpid = BitConverter.ToUInt32(productGuid, 0);
            if (!found && (vidpid & 0xFFFF) == wantVid && (vidpid >> 16) == wantPid)
            {
                // instanceGuid holds the GUID from offset 4, which CreateDevice takes; the test
                // uses the product GUID at offset 20.
                foundGuid = new Guid(instanceGuid);
                found = true;
            }
            // Enumeration always continues so every device reaches SeenDevices; the !found test
            // keeps the first match.
            return 1; // DIENUM_CONTINUE
        }

        // DIDEVICEOBJECTINSTANCE of the X axis, fetched by offset.
        void ReadAxisInfo()
        {
            // 576 bytes are zeroed, and the first dword holds the buffer size before the call.
            IntPtr buf = Marshal.AllocHGlobal(576);
            try
            {
                for (int i = 0; i < 576; i += 4) Marshal.WriteInt32(buf, i, 0);
                Marshal.WriteInt32(buf, 0, 576);
                // Queries object 0 with mode 1 through device slot 14; on failure AxisInfo holds
                // the code and axisObjectId keeps its earlier value.
                int hr = Vt<GetObjectInfoFn>(dev, 14)(dev, buf, 0, 1);
                if (hr != 0) { AxisInfo = "GetObjectInfo failed " + hr.ToString("X8"); return; }
                int type = Marshal.ReadInt32(buf, 24);
                int flags = Marshal.ReadInt32(buf, 28);
                string name = Marshal.PtrToStringUni(buf + 32);
                int maxForce = Marshal.ReadInt32(buf, 552);
                // Later written into axesBuf when UseObjectIds is set.
                axisObjectId = type;
                AxisInfo = string.Format("X axis '{0}' type 0x{1:X8} flags 0x{2:X} {3}{4} maxForce {5}",
                    name, type, flags,
                    (type & 0x01000000) != 0 ? "[FF-ACTUATOR] " : "[not an FF actuator] ",
                    (flags & 1) != 0 ? "[FF-capable] " : "",
                    maxForce);
            }
            finally { Marshal.FreeHGlobal(buf); }
        }

        // DIPROPDWORD for the whole device; property 9 is DIPROP_AUTOCENTER.
        void SetAutoCenter(bool on)
        {
            IntPtr prop = Marshal.AllocHGlobal(20);
            try
            {
                // Header: total size 20, header size 16, object 0 and mode 0 address the whole
                // device; the 32-bit value follows at offset 16.
                Marshal.WriteInt32(prop, 0, 20);
                Marshal.WriteInt32(prop, 4, 16);
                Marshal.WriteInt32(prop, 8, 0);
                Marshal.WriteInt32(prop, 12, 0);
                Marshal.WriteInt32(prop, 16, on ? 1 : 0);
                Vt<SetPropertyFn>(dev, DEV_SetProperty)(dev, new IntPtr(9), prop);
            }
            finally { Marshal.FreeHGlobal(prop); }
        }

        // DIPROPDWORD for the whole device; property 7 is DIPROP_FFGAIN.
        void SetDeviceGain(int gain)
        {
            IntPtr prop = Marshal.AllocHGlobal(20);
            try
            {
                Marshal.WriteInt32(prop, 0, 20);
                Marshal.WriteInt32(prop, 4, 16);
                Marshal.WriteInt32(prop, 8, 0);
                Marshal.WriteInt32(prop, 12, 0);
                // The gain value is written unchanged; Init passes 10000.
                Marshal.WriteInt32(prop, 16, gain);
                Vt<SetPropertyFn>(dev, DEV_SetProperty)(dev, new IntPtr(7), prop);
            }
            finally { Marshal.FreeHGlobal(prop); }
        }

        // ---- structures ------------------------------------------------------------------

        // DIDATAFORMAT and its 44 DIOBJECTDATAFORMAT records in native layout, for a joystick
        // data format: eight axis objects, four POVs and 32 buttons.
        void BuildDataFormat()
        {
            Guid[] guids = new Guid[] {
                new Guid("A36D02E0-C9F3-11CF-BFC7-444553540000"), // X
                new Guid("A36D02E1-C9F3-11CF-BFC7-444553540000"), // Y
                new Guid("A36D02E2-C9F3-11CF-BFC7-444553540000"), // Z
                new Guid("A36D02F4-C9F3-11CF-BFC7-444553540000"), // Rx
                new Guid("A36D02F5-C9F3-11CF-BFC7-444553540000"), // Ry
                new Guid("A36D02E3-C9F3-11CF-BFC7-444553540000"), // Rz
                new Guid("A36D02E4-C9F3-11CF-BFC7-444553540000"), // slider
                new Guid("A36D02F2-C9F3-11CF-BFC7-444553540000"), // POV
            };
            // The eight GUIDs are kept in one block; records point into it at 16-byte steps, so
            // index 6 is at +96 and index 7 at +112.
            guidBlock = Marshal.AllocHGlobal(16 * guids.Length);
            for (int i = 0; i < guids.Length; i++) Marshal.Copy(guids[i].ToByteArray(), 0, guidBlock + i * 16, 16);

            int objSize = ODF_Size;
            objFormats = Marshal.AllocHGlobal(44 * objSize);
            int n = 0;
            // Appends one record at index n. It zeroes the record first so that padding is zero
            // when P = 8, then writes the GUID pointer at 0 and offset, type and flags after it.
            Action<IntPtr, int, int, int> odf = (pguid, ofs, type, flags) =>
            {
                IntPtr rec = objFormats + n * objSize;
                for (int b = 0; b < objSize; b += 4) Marshal.WriteInt32(rec, b, 0);
                Marshal.WriteIntPtr(rec, 0, pguid);
                Marshal.WriteInt32(rec, P, ofs);
                Marshal.WriteInt32(rec, P + 4, type);
                Marshal.WriteInt32(rec, P + 8, flags);
                n++;
            };
            // Records: six axes at data offsets 0..20, two more axes sharing GUID 6 at 24 and 28,
            // four POVs at 32..44, and 32 buttons with no GUID at one byte each from 48 to 79.
            // That makes 44 records and 80 data bytes.
            for (int i = 0; i < 6; i++) odf(guidBlock + i * 16, i * 4, unchecked((int)0x80FFFF03), 0x100);
            odf(guidBlock + 96, 24, unchecked((int)0x80FFFF03), 0x100);
            odf(guidBlock + 96, 28, unchecked((int)0x80FFFF03), 0x100);
            for (int i = 0; i < 4; i++) odf(guidBlock + 112, 32 + i * 4, unchecked((int)0x80FFFF10), 0);
            for (int i = 0; i < 32; i++) odf(IntPtr.Zero, 48 + i, unchecked((int)0x80FFFF0C), 0);

            dataFormat = Marshal.AllocHGlobal(DF_Size);
            for (int i = 0; i < DF_Size; i += 4) Marshal.WriteInt32(dataFormat, i, 0);
            Marshal.WriteInt32(dataFormat, 0, DF_Size);         // dwSize
            Marshal.WriteInt32(dataFormat, 4, objSize);         // dwObjSize
            Marshal.WriteInt32(dataFormat, 8, 1);               // dwFlags: absolute axes
            // Must equal the 80 bytes laid out above; ReadState reads exactly this size.
            Marshal.WriteInt32(dataFormat, 12, 80);             // dwDataSize
            Marshal.WriteInt32(dataFormat, 16, 44);             // dwNumObjs
            // rgodf sits after the header padded to pointer alignment: offset 20 with P = 4, 24
            // with P = 8.
            Marshal.WriteIntPtr(dataFormat, DF_rgodf, objFormats); // rgodf
        }

        // The EFFECT, the constant-force parameters and the two values the structure points at.
        void AllocEffectBuffers()
        {
            effectBuf = Marshal.AllocHGlobal(EFF_Size);
            forceBuf = Marshal.AllocHGlobal(4);
            axesBuf = Marshal.AllocHGlobal(4);
            dirBuf = Marshal.AllocHGlobal(4);
            // With object offsets, 0 names the record whose data offset is 0, which is the first
            // axis added by BuildDataFormat.
            Marshal.WriteInt32(axesBuf, 0, UseObjectIds ? axisObjectId : 0);
            Marshal.WriteInt32(dirBuf, 0, DirectionValue);
        }

        // One axis, Cartesian direction, infinite trigger, full gain, the given constant magnitude.
        void FillConstant(int magnitude)
        {
            // Direction is refreshed from DirectionValue on every fill, so a change to it reaches
            // the device on the next update that sends direction.
            if (dirBuf != IntPtr.Zero) Marshal.WriteInt32(dirBuf, 0, DirectionValue);
            Marshal.WriteInt32(forceBuf, 0, magnitude);
            // Header fields in order: size, flags, duration, sample period 0, gain 10000, no
            // trigger button, repeat 0, one axis. Flag value 1 replaces DIEFF_OBJECTOFFSETS when
            // UseObjectIds is set.
            int[] head = { EFF_Size, DIEFF_CARTESIAN | (UseObjectIds ? 1 : DIEFF_OBJECTOFFSETS), EffectDurationUs,
                           0, 10000, DIEB_NOTRIGGER, 0, 1 };
            for (int i = 0; i < head.Length; i++) Marshal.WriteInt32(effectBuf, i * 4, head[i]);
            // Clears everything after the 32-byte header, including the padding before lpvTSP when
            // P = 8, before the pointers are written.
            for (int i = 32; i < EFF_Size; i += 4) Marshal.WriteInt32(effectBuf, i, 0);
            Marshal.WriteIntPtr(effectBuf, EFF_rgdwAxes, axesBuf);
            Marshal.WriteIntPtr(effectBuf, EFF_rglDirection, dirBuf);
            Marshal.WriteIntPtr(effectBuf, EFF_lpEnvelope, IntPtr.Zero);
            // The type-specific block is the single 32-bit magnitude held in forceBuf.
            Marshal.WriteInt32(effectBuf, EFF_cbTSP, 4);
            Marshal.WriteIntPtr(effectBuf, EFF_lpvTSP, forceBuf);
            Marshal.WriteInt32(effectBuf, EFF_dwStartDelay, 0);
        }

        public int DirectionValue = 1;
        /// <summary>
        /// Used in every FillConstant, so a change applies on the next fill.
        /// </summary>
        public int EffectDurationUs = INFINITE;
        public string AxisInfo = "";
        public List<string> SeenDevices = new List<string>();

        public void SetForce(float force)
        {
            if (!Ready) return;
            // Subtracting and testing the sign keeps the comparison correct when TickCount wraps.
            // During the kick window the requested force is replaced by kickMagnitude/10000.
            if (kickUntil != 0 && Environment.TickCount - kickUntil < 0) force = kickMagnitude / 10000f;
            else kickUntil = 0;
            // The sign is inverted and the value scaled: force 0.25 gives -2500, and 1.5 gives
            // -15000, clamped to -10000.
            int magnitude = -(int)(force * 10000f);
            if (magnitude > 10000) magnitude = 10000;
            if (magnitude < -10000) magnitude = -10000;
            try
            {
                // Poll runs on every call, even when no new value is sent. A negative result
                // counts as losing the device: it is re-acquired, and the effect restarts on
                // success.
                int hr = Vt<NoArgFn>(dev, DEV_Poll)(dev);
                if (hr < 0)
                {
                    reacquires++;
                    int hrAcq = Vt<NoArgFn>(dev, DEV_Acquire)(dev);
                    if (hrAcq >= 0) Vt<StartFn>(constant, EFF_Start)(constant, 1, 0);
                    else hrSet = hrAcq;
                }
                if (ReadStateEachUpdate) ReadState();
                // Unchanged magnitudes send nothing, and the device keeps playing the last value.
                if (magnitude == lastMagnitude && !RestartEachUpdate) return;
                FillConstant(magnitude);
                int flags = DIEP_TYPESPECIFICPARAMS;
                if (SendDirectionEachUpdate) flags |= DIEP_DIRECTION;
                if (RestartEachUpdate) flags |= DIEP_START;
                // Only the type-specific block is sent by default. A nonzero result is stored in
                // hrSet, but lastMagnitude is still updated, so the same value is not resent on
                // the next call.
                int hrParams = Vt<SetParamsFn>(constant, EFF_SetParameters)(constant, effectBuf, flags);
                if (hrParams != 0) hrSet = hrParams;
                updates++;
                lastMagnitude = magnitude;
            }
            catch (Exception ex)
            {
                Status = "update error: " + ex.Message;
                // After any exception, further SetForce calls do nothing until Init succeeds
                // again.
                Ready = false;
            }
        }

        public string Kick(int magnitude)
        {
            if (!Ready) { return "force feedback not running: " + Status; }
            kickMagnitude = magnitude;
            // Opens a one-second window in which every SetForce sends the kick. The force argument
            // 0 below is ignored inside that window, and the sign is inverted, so a kick of 5000
            // is sent as -5000.
            kickUntil = Environment.TickCount + 1000;
            SetForce(0f);
            // hrSet only changes on a nonzero result, so this code may come from an earlier
            // update.
            return "kick sent (" + magnitude + "), last code " + hrSet.ToString("X8");
        }

        public string DeviceState()
        {
            if (dev == IntPtr.Zero) return "no device";
            int state;
            // Device slot 21 fills a bit mask; each known bit is appended as a label, and unknown
            // bits appear only in the hex value.
            int hr = Vt<GetFfStateFn>(dev, 21)(dev, out state);
            if (hr != 0) return "GetForceFeedbackState failed " + hr.ToString("X8");
            string s = "";
            if ((state & 0x00000001) != 0) s += "EMPTY ";
            if ((state & 0x00000002) != 0) s += "STOPPED ";
            if ((state & 0x00000004) != 0) s += "PAUSED ";
            if ((state & 0x00000010) != 0) s += "ACTUATORS-ON ";
            if ((state & 0x00000020) != 0) s += "ACTUATORS-OFF ";
            if ((state & 0x00000040) != 0) s += "POWER-ON ";
            if ((state & 0x00000080) != 0) s += "POWER-OFF ";
            if ((state & 0x00000100) != 0) s += "SAFETY-SWITCH-ON ";
            if ((state & 0x00000200) != 0) s += "SAFETY-SWITCH-OFF ";
            if ((state & 0x00000400) != 0) s += "USER-FF-SWITCH-ON ";
            if ((state & 0x00000800) != 0) s += "USER-FF-SWITCH-OFF ";
            if ((state & unchecked((int)0x80000000)) != 0) s += "DEVICE-LOST ";
            return string.Format("0x{0:X8} {1}", state, s);
        }

        public string EffectStatus()
        {
            if (constant == IntPtr.Zero) return "no effect";
            int status;
            // Effect slot 9; only bit 0 of the status is checked.
            int hr = Vt<GetEffStatusFn>(constant, 9)(constant, out status);
            if (hr != 0) return "GetEffectStatus failed " + hr.ToString("X8");
            if ((status & 0x1) == 0) return "not playing";
            return "PLAYING";
        }

        public int ReadState()
        {
            if (dev == IntPtr.Zero) return -1;
            // Allocated on first use and reused; its 80 bytes match dwDataSize of the data format,
            // and Dispose frees it.
            if (stateBuf == IntPtr.Zero) stateBuf = Marshal.AllocHGlobal(80);
            // Returns the HRESULT; the state bytes stay in stateBuf and are not read by this
            // class.
            return Vt<GetDeviceStateFn>(dev, 9)(dev, 80, stateBuf);
        }

        /// <summary>
        /// Sends a raw force-feedback command mask to the device; returns -1 when there is no
        /// device.
        /// </summary>
        public int Command(int cmd)
        {
            if (dev == IntPtr.Zero) return -1;
            return Vt<SendCmdFn>(dev, DEV_SendFFCommand)(dev, cmd);
        }

        // Creates and starts an effect of any type from raw type-specific parameters.
        public IntPtr PlayRaw(Guid type, byte[] typeSpecific, int durationUs, out int hrCreateOut, out int hrStartOut)
        {
            hrCreateOut = -1;
            hrStartOut = -1;
            if (dev == IntPtr.Zero) return IntPtr.Zero;
            IntPtr tsp = Marshal.AllocHGlobal(typeSpecific.Length);
            Marshal.Copy(typeSpecific, 0, tsp, typeSpecific.Length);
            // Reuses effectBuf as a template. It rebuilds the constant layout with magnitude 0 and
            // then overwrites the duration at offset 8 and the type-specific size and pointer.
            FillConstant(0);
            Marshal.WriteInt32(effectBuf, 8, durationUs);
            Marshal.WriteInt32(effectBuf, EFF_cbTSP, typeSpecific.Length);
            Marshal.WriteIntPtr(effectBuf, EFF_lpvTSP, tsp);
            IntPtr eff;
            Guid tguid = type;
            hrCreateOut = Vt<CreateEffectFn>(dev, DEV_CreateEffect)(dev, ref tguid, effectBuf, out eff, IntPtr.Zero);
            // Points effectBuf back at forceBuf with size 4 before tsp is freed, so it never
            // refers to the released block.
            Marshal.WriteIntPtr(effectBuf, EFF_lpvTSP, forceBuf);
            Marshal.WriteInt32(effectBuf, EFF_cbTSP, 4);
            Marshal.FreeHGlobal(tsp);
            if (hrCreateOut != 0) return IntPtr.Zero;
            hrStartOut = Vt<StartFn>(eff, EFF_Start)(eff, 1, 0);
            // The caller owns the returned effect and should pass it to StopRaw, which stops and
            // releases it.
            return eff;
        }

        public void StopRaw(ref IntPtr eff)
        {
            if (eff == IntPtr.Zero) return;
            try { Vt<NoArgFn>(eff, EFF_Stop)(eff); }
            catch { }
            // Zeroes the caller's variable, so a second StopRaw on it does nothing.
            Release(ref eff);
        }

        public void Relax() { SetForce(0f); }

        static void Release(ref IntPtr obj)
        {
            if (obj == IntPtr.Zero) return;
            // Slot 2 is IUnknown::Release; exceptions are ignored and the handle is zeroed either
            // way, so a repeated call does nothing.
            try { Vt<ReleaseFn>(obj, 2)(obj); }
            catch { }
            obj = IntPtr.Zero;
        }

        static void Free(ref IntPtr p)
        {
            if (p == IntPtr.Zero) return;
            Marshal.FreeHGlobal(p);
            p = IntPtr.Zero;
        }

        public void Dispose()
        {
            Ready = false;
            // Resets the sentinel so LastForce reports 0 and the first update after a new Init
            // always sends.
            lastMagnitude = int.MinValue;
            if (constant != IntPtr.Zero)
            {
                try { Vt<NoArgFn>(constant, EFF_Stop)(constant); }
                catch { }
            }
            // The effect is released before its device, and the device before the DirectInput
            // object.
            Release(ref constant);
            if (dev != IntPtr.Zero)
            {
                try
                {
                    // Stop all, reset, then unacquire; any exception is ignored so the releases
                    // and frees below still run.
                    Vt<SendCmdFn>(dev, DEV_SendFFCommand)(dev, DISFFC_STOPALL);
                    Vt<SendCmdFn>(dev, DEV_SendFFCommand)(dev, DISFFC_RESET);
                    Vt<NoArgFn>(dev, DEV_Unacquire)(dev);
                }
                catch { }
            }
            Release(ref dev);
            Release(ref di);
            Free(ref dataFormat);
            Free(ref objFormats);
            Free(ref guidBlock);
            Free(ref effectBuf);
            Free(ref forceBuf);
            Free(ref axesBuf);
            Free(ref dirBuf);
            Free(ref stateBuf);
        }

        /// <summary>
        /// All signatures are stdcall with the interface pointer as the first argument; each
        /// returns an HRESULT, except EnumCallback, which returns the continue/stop value for
        /// enumeration.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        delegate int CreateDeviceFn(IntPtr self, ref Guid guid, out IntPtr dev, IntPtr outer);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        delegate int CreateEffectFn(IntPtr self, ref Guid guid, IntPtr eff, out IntPtr effect, IntPtr outer);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        delegate int EnumCallback(IntPtr lpddi, IntPtr pvRef);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        delegate int EnumDevicesFn(IntPtr self, int devType, EnumCallback cb, IntPtr pvRef, int flags);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        delegate int GetDeviceStateFn(IntPtr self, int cb, IntPtr data);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        delegate int GetEffStatusFn(IntPtr self, out int status);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        delegate int GetFfStateFn(IntPtr self, out int state);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        delegate int GetObjectInfoFn(IntPtr self, IntPtr info, int obj, int how);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        delegate int NoArgFn(IntPtr self);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        delegate int ReleaseFn(IntPtr self);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        delegate int SendCmdFn(IntPtr self, int cmd);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        delegate int SetCoopFn(IntPtr self, IntPtr hwnd, int flags);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        delegate int SetDataFormatFn(IntPtr self, IntPtr fmt);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        delegate int SetParamsFn(IntPtr self, IntPtr eff, int flags);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        delegate int SetPropertyFn(IntPtr self, IntPtr guidProp, IntPtr diph);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        delegate int StartFn(IntPtr self, int iterations, int flags);
    }
}
