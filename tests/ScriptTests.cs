/*
 * Tests the script's life cycle and main features through the host. Loading writes the ini and
 * registers the wheelmod_ console commands, and edited ini values are either read or replaced by
 * defaults. The wheel is found by its ids, and its axes and buttons drive the car. Keys, console
 * commands, the hud and the status window are checked as the player sees them. Unloading must
 * release every held key, the force feedback device and the gearbox patch. Each test checks the
 * car's fields, the ini file, the drawn text or the console lines that Run returns.
 */
using System.IO;
using System.Threading;
using GameHost;
using IVSDKDotNet;
using Xunit;

namespace Tests
{
    public class ScriptTests : HostTest
    {
        [Fact]
        public void LoadCreatesTheIniAndRegistersTheCommands()
        {
            Assert.Contains("WheelMod loaded. F6 = status window", Load());
            string ini = File.ReadAllText(Ini);
            Assert.Contains("VID=044F", ini);
            Assert.Contains("ButtonSetupDone=False", ini);
            Assert.Contains("PovUp=Hazards", ini);
            foreach (string command in new[] { "wheelmod_reload", "wheelmod_blink off", "wheelmod_ffbtest" })
                Assert.True(host.Game.Command(command));
        }

        [Fact]
        public void AnEditedIniIsReadBadValuesKeepDefaultsAndItIsRewritten()
        {
            // SteeringRatio=abc and ShiftUpButton=x cannot be read and fall back to 6 and 2. auto
            // is written as Automatic, the text after ; is dropped, Button01 becomes Button1, and
            // an empty PovUp becomes none.
            Load("SteeringRatio=abc", "GearboxMode=auto", "Button7=Key:F ; camera", "Button01=Horn", "PovUp=", "ShiftUpButton=x", "FfbGain=0.5");
            string ini = File.ReadAllText(Ini);
            // The expected space after each setting's value shows that settings lines carry more
            // text after the value, while button lines end right at it.
            Assert.Contains("SteeringRatio=6 ", ini);
            Assert.Contains("ShiftUpButton=2 ", ini);
            Assert.Contains("GearboxMode=Automatic ", ini);
            Assert.Contains("FfbGain=0.5 ", ini);
            Assert.Contains("Button7=Key:F\n", ini);
            Assert.Contains("Button1=Horn\n", ini);
            Assert.Contains("PovUp=none", ini);
        }

        [Fact]
        public void TheWheelIsFoundByIdAndSearchedAgainEveryThreeSeconds()
        {
            Devices.wheel_plug(0);
            Load("ButtonSetupDone=True");
            // The wheel plugged in after the first search is still not found on the next frame.
            // Only after three seconds does the search run again and find it.
            Run("frames 1", "plug in", "frames 1");
            Assert.Contains("Device: not found (VID 044F PID B696)", Drawn);
            Thread.Sleep(3000);
            Run("frames 1");
            Assert.Contains("Device: Thrustmaster T248", Drawn);
            // A wheel lost while driving is dropped and searched for again.
            Run("enter", "plug out", "frames 1");
            Assert.Contains("Device: not found", Drawn);
        }

        [Fact]
        public void TheWheelDrivesTheCarOnlyOnceMovedAndLetsGoOnLeaving()
        {
            Load("ButtonSetupDone=True", "HandbrakeButton=5");
            Run("enter", "frames 2");
            // A pedal value written before any wheel input stays, because the script takes over
            // only once the wheel moves. Likewise, after exit and enter, the steer written to 0
            // stays.
            Car.GasPedal = 0.3f;
            Run("frames 2");
            Assert.Equal(0.3f, Car.GasPedal);
            Run("axis X 36044", "axis Y 0", "axis Z 32768", "button 5 down", "frames 2");
            // 36044 is 3276 right of 32768, which gives a negative SteerActual. Z at 32768 is half
            // brake, 0.5.
            Assert.Equal(-0.131f, Car.SteerActual, 3);
            Assert.Equal(1f, Car.GasPedal);
            Assert.Equal(0.5f, Car.BrakePedal, 2);
            Assert.True(Car.VehicleFlags.IsHandbrakeOn);
            Run("button 5 up", "frames 1");
            Assert.False(Car.VehicleFlags.IsHandbrakeOn);
            Run("axis Y 65535", "axis Z 65535", "exit", "frames 1", "enter");
            Car.SteerActual = 0f;
            Run("frames 2");
            Assert.Equal(0f, Car.SteerActual);
        }

        [Fact]
        public void BlinkCommandLightsTheMaskedLampsAndOffEndsIt()
        {
            Load("ButtonSetupDone=True");
            // 5 is binary 101, so the first and third of LeftIndicator, RightIndicator,
            // HazardLights and IndicatorLights light. 16 sets none of those bits and is reported
            // as off.
            Assert.Contains("blink test 5", Run("enter", "console wheelmod_blink 5", "frames 1"));
            Assert.True(Car.VehicleFlags3.LeftIndicator && Car.VehicleFlags3.HazardLights);
            Assert.False(Car.VehicleFlags3.RightIndicator || Car.VehicleFlags3.IndicatorLights);
            Assert.Contains("blink test off", Run("console wheelmod_blink 16"));
            Assert.Contains("blink test off", Run("console wheelmod_blink off", "frames 1"));
            Assert.False(Car.VehicleFlags3.LeftIndicator || Car.VehicleFlags3.RightIndicator || Car.VehicleFlags3.HazardLights || Car.VehicleFlags3.IndicatorLights);
        }

        [Fact]
        public void ReloadReadsTheIniAgain()
        {
            Drive();
            File.WriteAllText(Ini, "ButtonSetupDone=True\nGearboxMode=Automatic\n");
            Assert.Contains("WheelMod: settings reloaded.", Run("console wheelmod_reload", "frames 2"));
            Assert.Contains("(Automatic, 1 gears)", Drawn);
            Assert.Contains("Device: Thrustmaster T248", Drawn);
        }

        [Fact]
        public void KeysToggleTheWindowTheWheelAndTheDisplay()
        {
            Drive();
            // The window starts open, so the first F6 hides it and the second shows it again.
            Run("key F6", "frames 1");
            Assert.DoesNotContain("window Wheel Mod", Drawn);
            Run("key F6", "frames 1");
            Assert.Contains("window Wheel Mod", Drawn);

            // With the wheel off, X 20000 leaves SteerActual at its earlier -0.131. Once the wheel
            // is on again, that left-of-centre axis gives a positive steer.
            Assert.Contains("subtitle: Wheel OFF", Run("key F7", "axis X 20000", "frames 1"));
            Assert.Equal(-0.131f, Car.SteerActual, 3);
            Assert.Contains("subtitle: Wheel ON", Run("key F7", "frames 2"));
            Assert.True(Car.SteerActual > 0f);

            Assert.Contains("subtitle: Display only", Run("key F9", "frames 1"));
            Assert.Contains("ShowInputs=False", File.ReadAllText(Ini));
            Assert.DoesNotContain("hud FF", Drawn);
            Assert.Contains("subtitle: Display off", Run("key F9", "frames 1"));
            Assert.Contains("ShowHud=False", File.ReadAllText(Ini));
            Assert.DoesNotContain("hud km/h", Drawn);
            Assert.Contains("subtitle: Display + pedals", Run("key F9"));
        }

        [Fact]
        public void HudShowsGearSpeedRevsInputsAndDebugLines()
        {
            Drive("HudDebug=True");
            // 10 m/s is shown as 36 km/h, which is 10 times 3.6.
            Run("car speed 10", "car revs 0.95", "frames 2");
            foreach (string line in new[] { "hud 1\n", "hud 36\n", "hud km/h", "hud 6613 rpm", "hud C\n", "hud FF", "hud build 3y  patch ON  clutch 1.00  drive gear 1" })
                Assert.Contains(line, Drawn + "\n");
        }

        [Fact]
        public void StatusWindowShowsTheStateAndClosesByItsCloseBox()
        {
            Drive();
            Assert.Contains("text Wheel: ON   Device: Thrustmaster T248", Drawn);
            Assert.Contains("text Driving: yes   Wheel in control: yes", Drawn);
            Assert.Contains("text Gear: 1   (Sequential, 5 gears)", Drawn);
            Assert.Contains("bar Steer -0.13", Drawn);
            Run("close Wheel Mod", "frames 1");
            Assert.DoesNotContain("window Wheel Mod", Drawn);
        }

        [Fact]
        public void UnloadReleasesKeysForceFeedbackAndThePatch()
        {
            Drive("Button5=Horn");
            Run("button 5 down", "window", "frames 2");
            Assert.NotEqual(0, Devices.key_state('G'));
            Assert.StartsWith("E9", Devices.PatchBytes());
            Assert.Equal(1, Devices.Force()[2]);
            Run("quit");
            host = null;
            Assert.Equal(0, Devices.key_state('G'));
            Assert.Equal("0F 8D 84 00 00 00 / 7E 40", Devices.PatchBytes());
            Assert.Equal(0, Devices.Force()[2]);
        }
    }
}
