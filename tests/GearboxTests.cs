/*
 * Tests the script's gearbox: the sequential paddles with their throttle cut and reverse lockout,
 * the clutch pedal with engine braking, torque fill and anti-stall, the automatic selector, and
 * the patch written into the game's code. Gear state is read from CurrentGear, the clutch field
 * _f10f0, GasPedal and the drawn hud gear letter. The patch is read from the bytes at its two
 * sites.
 */
using System.IO;
using GameHost;
using Xunit;

namespace Tests
{
    public class GearboxTests : HostTest
    {
        [Fact]
        public void PaddlesShiftSequentiallyWithThrottleCutAndReverseOnlyWhenSlow()
        {
            Drive();
            // Y 0 is the gas fully pressed. Shifting up under it cuts GasPedal to 0 and drops
            // _f10f0 below 0.5 until the shift ends, here within 30 frames.
            Run("axis Y 0", "button 2 down", "frames 1");
            Assert.Equal(2, Car.CurrentGear);
            Assert.Equal(0f, Car.GasPedal);
            Assert.True(Car._f10f0 < 0.5f);
            Run("button 2 up", "frames 30");
            Assert.Equal(1f, Car.GasPedal);
            Assert.Equal(1f, Car._f10f0);

            // Two shift-downs from second reach neutral, where full gas revs the engine to 1 while
            // GasPedal stays 0. Reverse is then refused at speed 5 and taken only at 0.
            Press(1);
            Press(1);
            Assert.Contains("hud N", Drawn);
            Assert.Equal(0f, Car.GasPedal);
            Assert.Equal(1f, Car.EngineRPM);
            Run("car speed 5");
            Press(1);
            Assert.Contains("hud N", Drawn);
            Run("car speed 0");
            Press(1);
            Assert.Contains("hud R", Drawn);
            Assert.Equal(-1f, Car.GasPedal);
            Run("car speed 5");
            Press(2);
            Assert.Contains("hud R", Drawn);
        }

        [Fact]
        public void ClutchPedalEngineBrakingTorqueFillAndAntiStall()
        {
            Drive("ClutchMode=Manual", "TorqueFill=True", "AntiStall=True");
            Run("axis R 0", "axis Y 0", "frames 1");
            Assert.Equal(0f, Car._f10f0);
            Assert.Equal(1f, Car.EngineRPM);

            // Off the throttle at 0.7 revs in first: 0.15 * (0.7 - 0.25) / 0.75 extra brake.
            Run("axis R 65535", "axis Y 65535", "car revs 0.7", "frames 2");
            Assert.Equal(0.09f, Car.BrakePedal, 3);

            // Third gear at low revs: torque fill drives a lower gear, anti-stall then drops a gear.
            Press(2);
            Press(2);
            Run("car revs 0.1", "axis Y 0", "frames 12");
            Assert.True(Car.CurrentGear < 3);
            Assert.Contains("hud 3", Drawn);
            // The anti-stall downshift can take several frames, so this polls up to 40 frames for
            // hud 2.
            for (int i = 0; i < 40 && !Drawn.Contains("hud 2"); i++) Run("frames 1");
            Assert.Contains("hud 2", Drawn);
        }

        [Fact]
        public void AutomaticPaddlesPickReverseNeutralAndDrive()
        {
            Drive("GearboxMode=Automatic");
            Press(2);
            Assert.Contains("hud D", Drawn);
            Press(1);
            Assert.Contains("hud N", Drawn);
            Press(1);
            Assert.Contains("hud R", Drawn);
            Press(2);
            Press(2);
            Assert.Contains("hud D", Drawn);
            Assert.Equal("0F 8D 84 00 00 00 / 7E 40", Devices.PatchBytes());
        }

        [Fact]
        public void PatchIsAppliedInSequentialRestoredInAutomaticAndRefusedOnOtherBytes()
        {
            Drive();
            Assert.Equal("E9 85 00 00 00 90 / EB 40", Devices.PatchBytes());
            Assert.Contains("Gearbox patch: applied", Drawn);
            File.WriteAllText(Ini, "ButtonSetupDone=True\nGearboxMode=Automatic\n");
            Run("console wheelmod_reload", "frames 2");
            Assert.Equal("0F 8D 84 00 00 00 / 7E 40", Devices.PatchBytes());
            Assert.Contains("Gearbox patch: restored", Drawn);
            Run("quit");
            Devices.wheel_reset();

            // Quit has already restored the original bytes. One byte at the second site is now
            // overwritten, so the next Drive finds bytes it does not expect and leaves both sites
            // untouched.
            System.Runtime.InteropServices.Marshal.WriteByte(Devices.GetModuleHandle(System.IntPtr.Zero), 0xC7EF01 - 0x400000, 0x90);
            Drive();
            Assert.Equal("0F 8D 84 00 00 00 / 90 40", Devices.PatchBytes());
            Assert.Contains("NOT applied: unexpected bytes at 0xC7EF01", Drawn);
        }
    }
}
