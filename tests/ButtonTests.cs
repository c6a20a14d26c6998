/*
 * Tests the script's wheel-button handling through the host: the default pov bindings for the
 * hazards and indicators, buttons bound to held keys, buttons bound to car actions, and the
 * first-run button setup. Each test loads or drives through the HostTest helpers, feeds wheel
 * input with host commands and advances frames. It then checks the car's fields, the key states
 * from Devices.key_state and the drawn text. A test that binds a key proves the key is held while
 * its button is down and let go afterwards.
 */
using System.IO;
using GameHost;
using Xunit;

namespace Tests
{
    public class ButtonTests : HostTest
    {
        [Fact]
        public void DefaultPovMapWorksHazardsAndIndicators()
        {
            Drive();
            // 20 degrees right of up, and 10 degrees left of it, both count as up.
            Run("pov 2000", "frames 2");
            Assert.True(Car.VehicleFlags3.HazardLights);
            Assert.Contains("Last wheel button: PovUp   last action: Hazards on", Drawn);
            // Centring the pov releases PovUp, so 35000 (350 degrees, 10 left of up) is a new
            // PovUp press that turns the hazards back off. 27000 is 270 degrees, which the default
            // map gives to the left indicator.
            Run("pov centre", "frames 1", "pov 35000", "frames 1", "pov 27000", "frames 1");
            Assert.False(Car.VehicleFlags3.HazardLights);
            Assert.True(Car.VehicleFlags3.LeftIndicator);
            Assert.False(Car.VehicleFlags3.RightIndicator);
        }

        [Fact]
        public void KeyActionsHoldTheirKeysWhileHeldAndLeavingReleasesThem()
        {
            Drive("Button5=Horn", "Button6=key:v");
            // Horn holds G only while button 5 is down. The next line's up releases it before
            // button 6 holds V.
            Run("button 5 down", "frames 1");
            Assert.Equal(0x122, Devices.key_state('G'));
            Run("button 5 up", "button 6 down", "frames 1");
            Assert.Equal(0, Devices.key_state('G'));
            Assert.Equal(0x12F, Devices.key_state('V'));
            Assert.Contains("last action: Key V", Drawn);
            Run("exit", "frames 1");
            Assert.Equal(0, Devices.key_state('V'));
        }

        [Fact]
        public void CarActionsStepLightsToggleSirenAndInteriorAndTurnTheWheelOff()
        {
            Drive("Button7=Headlights", "Button8=Siren", "Button9=InteriorLight", "Button10=WheelOnOff");
            // Each press steps LightsMode through 2, 1, 0: forced on, forced off, then back to the
            // game's choice.
            Press(7);
            Assert.Equal(2, Car.LightsMode);
            Press(7);
            Assert.Equal(1, Car.LightsMode);
            Press(7);
            Assert.Equal(0, Car.LightsMode);
            Press(8);
            Assert.True(Car.SirenOn);
            Press(8);
            Assert.False(Car.SirenOn);
            Press(9);
            Assert.True(Car.InteriorLight);
            Assert.Contains("subtitle: Wheel OFF", Run("button 10 down", "frames 1", "button 10 up", "frames 1"));
            Assert.Contains("subtitle: Wheel ON", Run("button 10 down", "frames 1"));
        }

        [Fact]
        public void SetupOpensByItselfAssignsSkipsAndSavesWhenClosed()
        {
            Load();
            Run("enter", "frames 1");
            Assert.Contains("press the wheel button for Horn", Drawn);
            Press(5);
            Press(6);
            // Button 2 skips the prompt after Hazards, so IndicatorLeft keeps PovLeft. Hazards
            // moving to Button6 leaves PovUp as none.
            Press(2);
            Assert.Contains("press the wheel button for IndicatorRight", Drawn);
            Assert.Contains("subtitle: Wheel buttons saved", Run("key F8", "frames 2"));
            string ini = File.ReadAllText(Ini);
            foreach (string line in new[] { "Button5=Horn", "Button6=Hazards", "PovUp=none", "PovLeft=IndicatorLeft", "ButtonSetupDone=True" })
                Assert.Contains(line, ini);
            Assert.DoesNotContain("Wheel button setup", Drawn);
            Run("button 5 down", "frames 1");
            Assert.NotEqual(0, Devices.key_state('G'));
        }

        [Fact]
        public void SetupIgnoresButtonsHeldAtOpeningAndTheShiftDownPaddle()
        {
            // Bit 6 is button 7, held before loading, so setup must ignore it until it is released
            // and pressed again.
            Devices.wheel_buttons(1 << 6);
            Load();
            Run("enter", "frames 2");
            Press(1);
            Assert.Contains("press the wheel button for Horn", Drawn);
            Run("button 7 up", "frames 1");
            Press(7);
            Assert.Contains("press the wheel button for Hazards", Drawn);
            Assert.Contains("button7 = Horn", Drawn);
        }
    }
}
