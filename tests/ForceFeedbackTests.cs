/*
 * Checks the script's force feedback through the Devices.Force array, where index 0 is the
 * magnitude sent and 2 to 4 tell whether a device exists, is acquired and is playing. Forces start
 * only after the window command hands over a game window. The tests then move the car and read
 * back the spring, tyre and hit forces, the invert and disable settings, and the ffbtest console
 * kick.
 */
using System;
using GameHost;
using Xunit;

namespace Tests
{
    public class ForceFeedbackTests : HostTest
    {
        static int Magnitude { get { return Devices.Force()[0]; } }

        [Fact]
        public void ForcesFromTheCarAreSentAndTheWheelGoesSlackOutOfIt()
        {
            Drive();
            Assert.Contains("force feedback started: True", Run("window", "frames 5"));
            int[] state = Devices.Force();
            Assert.True(state[2] == 1 && state[3] == 1 && state[4] == 1);
            Assert.Contains("Force feedback: running", Drawn);
            // Turned right while standing: the spring pulls back, sent as a positive magnitude.
            Assert.InRange(Magnitude, 50, 200);

            // At speed the front tyres pull toward the steered side; sliding sideways turns that over.
            Run("car speed 20", "frames 20");
            int straight = Magnitude;
            Run("car side 5", "frames 20");
            Assert.True(straight > 1000 && Magnitude < -1000, straight + " then " + Magnitude);

            // A hit adds a pulse that fades within 250 ms.
            int before = Magnitude;
            Run("car health 900", "frames 1");
            Assert.True(Math.Abs(Magnitude - before) > 2000);
            // 20 frames at 16 ms is about 320 ms, which is past the 250 ms the pulse takes to
            // fade, so only the steady force is left.
            Run("frames 20");
            Assert.InRange(Magnitude, before - 100, before + 100);

            Run("exit", "frames 2");
            Assert.Equal(0, Magnitude);
        }

        [Fact]
        public void InvertFlipsTheForce()
        {
            Drive("FfbInvert=True");
            Run("window", "frames 5");
            Assert.InRange(Magnitude, -200, -50);
        }

        [Fact]
        public void DisabledInTheIniReleasesTheDevice()
        {
            Drive("FfbEnabled=False");
            Run("window", "frames 1");
            Assert.Equal(0, Devices.Force()[2]);
            Assert.Contains("Force feedback: off in ini", Drawn);
        }

        [Fact]
        public void FfbTestCommandKicksOnlyWhenRunning()
        {
            Drive();
            Assert.Contains("force feedback not running: game window not found yet", Run("console wheelmod_ffbtest 3000"));
            Assert.Contains("WheelMod: kick sent (3000)", Run("window", "console wheelmod_ffbtest 3000"));
            // The kick of 3000 is read back as -3000, the opposite sign of the value given.
            Assert.Equal(-3000, Magnitude);
        }
    }
}
