/*
 * Drives the player's car from a wheel device and gives force feedback to it. Tick looks for the
 * device every 3 s while it is missing. It also samples the player's car motion, updates the
 * control and HUD permission flags, and then runs force feedback and button mapping. The
 * ProcessAutomobile hook reads steering and pedals, runs the sequential gear, clutch,
 * engine-braking and torque-fill logic, and writes steer, gas, brake, gear and clutch values into
 * the vehicle. The callbacks share state through fields: Tick fills carSpeed, carLong/carLat,
 * yawRight and crash data, while ProcessAutomobile fills outSteer, engineRpm, lockWheelDeg and the
 * front-wheel ground counts that the next UpdateFfb reads. ImGui rendering draws a corner HUD and
 * a status window from the same fields.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using IVSDKDotNet;
using static IVSDKDotNet.Native.Natives;

namespace WheelMod;

public class Main : Script
{
    WheelSettings cfg;
    string iniPath;
    WheelDevice wheel;
    /// <summary>
    /// TickCount before which Tick will not search for the device again; setting it to 0, as the
    /// reload command does, makes the next Tick search at once.
    /// </summary>
    int nextDeviceSearch;
    bool enabled = true;
    bool showWindow = true;
    bool windowOpen = true;
    volatile bool playerDriving;
    float carSpeed;
    /// <summary>
    /// The wheel only drives the car once this is set; it is cleared when the player leaves the
    /// car. takeoverRefSteer uses -2, outside the -1..1 steer range, to mean no reference position
    /// has been captured yet (tested with &lt; -1.5).
    /// </summary>
    bool wheelTookOver = false;
    float takeoverRefSteer = -2f;
    bool reversing;
    int selGear = 1;              // -1 R, 0 N, 1.. forward
    int maxGears = 5;
    /// <summary>
    /// TickCount until which an upshift cuts the gas and the automatic clutch is held out.
    /// </summary>
    int shiftUntil;
    bool upWas, downWas;
    /// <summary>
    /// Time the anti-stall check first saw low revs; 0 means it is not timing.
    /// </summary>
    int lugSince;
    /// <summary>
    /// Gear actually written to the car, which torque fill can hold below selGear; it is kept
    /// between 1 and selGear.
    /// </summary>
    int driveGear = 1;
    int lowRevSince;
    /// <summary>
    /// Set by a shift and cleared at the end of every ProcessAutomobile pass, so it lasts for
    /// exactly one pass and drops modClutch to 0.1 when the gearbox patch is active.
    /// </summary>
    bool justShifted;
    float modClutch = 1f;
    int lastClutchMs;
    float inClutch;
    float clutchEngaged = 1f;     // 1 = clutch engaged, 0 = clutch pedal fully down
    readonly float[] gearSpeeds = new float[8];   // top speed of each gear in m/s from handling.dat

    int gameGear, gameNextGear;
    float engineRpm;
    string gearDebug = "";

    float outSteer, outGas, outBrake;
    float inSteer, inThrottle, inBrake;
    float steeringLock;
    float carLockDeg;
    /// <summary>
    /// Wheel degrees at which the car reaches full lock; starts at 450 until ProcessAutomobile
    /// computes it, and UpdateFfb uses it to place the spring and soft-lock limits.
    /// </summary>
    float lockWheelDeg = 450f;

    readonly ForceFeedback ffb = new();
    /// <summary>
    /// Previous normalized steer position and the smoothed steer velocity the damper force uses.
    /// </summary>
    float lastX, velFiltered;
    float lastForce;
    /// <summary>
    /// Set when the summed force reaches the clamp, which turns the HUD's FF bar red.
    /// </summary>
    volatile bool ffbClip;
    int carHandle;
    int lastCarTime;
    bool carValid;
    float carLong, carLat;        // m/s
    float yawRight;               // rad/s, positive = turning right
    /// <summary>
    /// rollRate follows roll quickly and rollRateSmooth slowly, so their difference keeps only
    /// quick bumps.
    /// </summary>
    float rollRate, rollRateSmooth;
    float lastHeading, lastRoll;
    float lastLong, lastLat;
    float impactG;
    uint lastHealth;
    /// <summary>
    /// Fraction of front wheels touching the ground and their counts, written by ProcessAutomobile
    /// and read by UpdateFfb and the window.
    /// </summary>
    volatile float frontGrounded = 1f;
    volatile int frontWheels, frontOnGround;
    /// <summary>
    /// Becomes true only once a front wheel has been seen on the ground in the current car, so
    /// airborne lightening isn't applied before the wheel data has been seen.
    /// </summary>
    bool seenGrounded;
    /// <summary>
    /// Lateral traction curve value from handling, which UpdateFfb treats as degrees when above 1.5
    /// and as radians otherwise.
    /// </summary>
    float tractionPeakRaw;
    float fSpring, fSat, fDamper, fLock, fDetail, fCrash;
    float slipDeg, peakDeg;
    /// <summary>
    /// Signed crash pulse strength (-1..1) and the TickCount at which the 250 ms pulse ends.
    /// </summary>
    float crashForce;
    int crashUntil;
    int lastFfbTime;
    int nextFfbInit;

    bool hudOpen = true;
    volatile bool hudAllowed = true;
    volatile bool controlOn = true;
    readonly ButtonMapper buttons = new();
    readonly ButtonWizard wizard = new();
    int buttonsCar;
    volatile int blinkTestMask = -1;   // -1 = off, else each bit drives one blinker (1 left, 2 right, 4 hazard, 8 indicator)
    /// <summary>
    /// Remembers that blinker flags were written, so one more pass clears them after every input
    /// has gone off.
    /// </summary>
    bool indicatorWasSet;
    int lastIndicator, blinkStart;

    /// <summary>Max speed of each gear in m/s, straight from the car's handling file. Index 1..7.</summary>
    float[] GearSpeeds(IVVehicle veh)
    {
        // Index 0 is never written and stays 0. If Handling is null or throws, the values of the
        // previous car remain. Callers treat entries at or below 0.1 as missing, and the returned
        // array is the shared field itself.
        try
        {
            var h = veh.Handling;
            if (h != null)
            {
                gearSpeeds[1] = h.V_gear1;
                gearSpeeds[2] = h.V_gear2;
                gearSpeeds[3] = h.V_gear3;
                gearSpeeds[4] = h.V_gear4;
                gearSpeeds[5] = h.V_gear5;
                gearSpeeds[6] = h.V_gear6;
                gearSpeeds[7] = h.V_gear7;
            }
        }
        catch { }
        return gearSpeeds;
    }

    public Main()
    {
        // Wires every game callback; nothing else runs until the SDK raises these events.
        Initialized += Main_Initialized;
        Tick += Main_Tick;
        KeyDown += Main_KeyDown;
        ProcessAutomobile += Main_ProcessAutomobile;
        OnImGuiRendering += Main_OnImGuiRendering;
        // On unload, held buttons are released, force feedback is disposed and the gearbox patch
        // is restored.
        Uninitialize += (_, _) => { buttons.ReleaseAll(); ffb.Dispose(); GearboxPatch.Restore(); };
    }

    void Main_Initialized(object sender, EventArgs e)
    {
        // Settings file sits next to the script's own file.
        iniPath = Path.Combine(Path.GetDirectoryName(GetFullPath()), "WheelMod.ini");
        cfg = WheelSettings.Load(iniPath);

        // Clearing wheel and nextDeviceSearch makes the next Tick search at once, and disposing
        // ffb with nextFfbInit = 0 lets UpdateFfb start again with the new VID/PID.
        RegisterConsoleCommand("wheelmod_reload", _ =>
        {
            cfg = WheelSettings.Load(iniPath);
            wheel = null;
            nextDeviceSearch = 0;
            ffb.Dispose();
            nextFfbInit = 0;
            IVGame.Console.Print("WheelMod: settings reloaded.");
        });
        RegisterConsoleCommand("wheelmod_blink", args =>
        {
            // Only a mask 0..15 starts the test; no argument, "off" or any other value turns it
            // off.
            if (args != null && args.Length > 0 && int.TryParse(args[0], out int m) && m >= 0 && m <= 15)
            {
                blinkTestMask = m;
                IVGame.Console.Print("WheelMod: blink test " + m + " (1 left, 2 right, 4 hazard, 8 indicator). 'wheelmod_blink off' to stop.");
            }
            else
            {
                blinkTestMask = -1;
                IVGame.Console.Print("WheelMod: blink test off.");
            }
        });
        RegisterConsoleCommand("wheelmod_ffbtest", args =>
        {
            // Strength defaults to 6000 when no number is given; the text Kick returns is printed.
            int strength = 6000;
            if (args != null && args.Length > 0 && int.TryParse(args[0], out int n)) strength = n;
            IVGame.Console.Print("WheelMod: " + ffb.Kick(strength));
        });
        IVGame.Console.Print("WheelMod loaded. F6 = status window, F7 = wheel on/off, F8 = button setup, F9 = display. Settings: " + iniPath);
    }

    void Main_KeyDown(object sender, KeyEventArgs e)
    {
        // F6 flips the window, and F8 opens or closes the button wizard.
        if (e.KeyCode == Keys.F6) { showWindow = !showWindow; return; }
        if (e.KeyCode == Keys.F8) { if (wizard.Active) wizard.Close(); else wizard.Start(); return; }
        if (e.KeyCode == Keys.F9)
        {
            // F9 cycles HUD+pedals, HUD only, off, then back to HUD+pedals, saving the settings on
            // each press.
            if (cfg.ShowHud && cfg.ShowInputs) cfg.ShowInputs = false;
            else if (cfg.ShowHud) cfg.ShowHud = false;
            else { cfg.ShowHud = true; cfg.ShowInputs = true; }
            cfg.Save();
            IVGame.ShowSubtitleMessage(!cfg.ShowHud ? "Display off" : cfg.ShowInputs ? "Display + pedals" : "Display only");
            return;
        }
        if (e.KeyCode == Keys.F7)
        {
            enabled = !enabled;
            IVGame.ShowSubtitleMessage(enabled ? "Wheel ON" : "Wheel OFF");
        }
    }

    void Main_Tick(object sender, EventArgs e)
    {
        // While no device is found, searching is limited to once every 3 s.
        if (wheel == null && Environment.TickCount >= nextDeviceSearch)
        {
            wheel = WheelDevice.Find(cfg.Vid, cfg.Pid);
            nextDeviceSearch = Environment.TickCount + 3000;
        }

        GET_PLAYER_CHAR(CONVERT_INT_TO_PLAYERINDEX(GET_PLAYER_ID()), out int ped);
        bool inCar = ped != 0 && IS_CHAR_IN_ANY_CAR(ped);
        if (inCar)
        {
            int veh = 0;
            GET_CAR_CHAR_IS_USING(ped, ref veh);
            float spd = 0f;
            GET_CAR_SPEED(veh, ref spd);
            carSpeed = spd;
            // Motion is sampled only while in a car; leaving clears carValid and carHandle, so the
            // next sample is treated as fresh.
            ReadCarMotion(veh);
        }
        else
        {
            carSpeed = 0f;
            carValid = false;
            carHandle = 0;
        }

        // On the step out of a car, takeover and gear state reset, so the wheel must take over
        // again in the next car and starts in first gear.
        if (!inCar && playerDriving)
        {
            wheelTookOver = false;
            takeoverRefSteer = -2f;
            reversing = false;
            selGear = 1;
        }
        // Assigned after the edge check above, because that check needs the value from the
        // previous tick.
        playerDriving = inCar;

        try
        {
            int pi = CONVERT_INT_TO_PLAYERINDEX(GET_PLAYER_ID());
            // Control counts as on when the player is playing, alive and has control; any
            // exception falls back to on.
            controlOn = IS_PLAYER_PLAYING(pi) && !IS_PLAYER_DEAD(pi)
                        && (ped == 0 || !IS_CHAR_DEAD(ped)) && IS_PLAYER_CONTROL_ON(pi);
        }
        catch { controlOn = true; }

        try
        {
            int pi = CONVERT_INT_TO_PLAYERINDEX(GET_PLAYER_ID());
            // HUD drawing is allowed only with player control, no pause menu, no fade-out and the
            // game's HUD preference on; an exception falls back to allowed.
            hudAllowed = IS_PLAYER_CONTROL_ON(pi) && !IS_PAUSE_MENU_ACTIVE()
                         && !IS_SCREEN_FADED_OUT() && IS_HUD_PREFERENCE_SWITCHED_ON();
        }
        catch { hudAllowed = true; }

        UpdateFfb();
        UpdateButtons();
    }

    void UpdateButtons()
    {
        // Buttons are released when the player is not driving or has lost control, so nothing
        // stays held.
        if (wheel == null) return;
        if (!playerDriving || !controlOn)
        {
            buttons.ReleaseAll();
            return;
        }
        // When polling fails, this tick's button work is skipped without dropping the device.
        if (!wheel.Poll()) return;

        // A different car handle tells the mapper it is in a new car.
        if (carHandle != buttonsCar) { buttons.NewCar(); buttonsCar = carHandle; }
        buttons.Track(wheel);

        // A finished wizard is saved once, the flag is cleared, and button actions wait until the
        // next tick.
        if (wizard.Finished)
        {
            wizard.Finished = false;
            cfg.ButtonSetupDone = true;
            cfg.Save();
            IVGame.ShowSubtitleMessage("Wheel buttons saved");
            return;
        }
        // On first use the wizard starts by itself, but only when the car is at under 1 m/s.
        if (!cfg.ButtonSetupDone && !wizard.Active && carSpeed < 1f)
            wizard.Start();

        // While the wizard runs, mapped actions are released so presses made during setup do not
        // act on the car.
        if (wizard.Active)
        {
            buttons.ReleaseAll();
            wizard.Update(wheel, cfg.ButtonMap, cfg.ShiftUpButton, cfg.ShiftDownButton);
            return;
        }

        // The horn key name is parsed on every update, ignoring case; a name that does not parse
        // falls back to G.
        try { buttons.HornKey = (Keys)Enum.Parse(typeof(Keys), cfg.HornKey, true); } catch { buttons.HornKey = Keys.G; }
        buttons.Update(wheel, cfg.ButtonMap, carHandle);
        if (buttons.WheelToggleRequested)
        {
            buttons.WheelToggleRequested = false;
            enabled = !enabled;
            IVGame.ShowSubtitleMessage(enabled ? "Wheel ON" : "Wheel OFF");
        }
    }

    static float Clamp1(float v) { return v > 1f ? 1f : v < -1f ? -1f : v; }

    /// <summary>Car's forward and sideways speed, turn rate, and sudden changes.</summary>
    void ReadCarMotion(int veh)
    {
        System.Numerics.Vector3 spd = default;
        GET_CAR_SPEED_VECTOR(veh, ref spd, false);
        System.Numerics.Vector3 fwd = default;
        GET_CAR_FORWARD_VECTOR(veh, ref fwd);
        GET_CAR_HEADING(veh, out float heading);
        GET_CAR_ROLL(veh, out float roll);
        GET_CAR_HEALTH(veh, out uint health);

        // The forward vector is flattened to XY and normalized. When it is nearly vertical (length
        // under 0.01), a length of 1 avoids dividing by zero.
        float fl = (float)Math.Sqrt(fwd.X * fwd.X + fwd.Y * fwd.Y);
        if (fl < 0.01f) fl = 1f;
        float fx = fwd.X / fl, fy = fwd.Y / fl;
        // lon is the dot product of velocity with forward, and lat is the sideways part. Example:
        // forward (0,1) and velocity (3,10) give lon 10 and lat 3.
        float lon = spd.X * fx + spd.Y * fy;
        float lat = spd.X * fy - spd.Y * fx;

        int now = Environment.TickCount;
        float dt = (now - lastCarTime) / 1000f;
        // A new car, an invalid sample, or a gap of 1 ms or less or over 250 ms counts as fresh:
        // rates are zeroed rather than computed from a stale or tiny dt.
        bool fresh = veh != carHandle || !carValid || dt <= 0.001f || dt > 0.25f;
        if (veh != carHandle) seenGrounded = false;
        if (!fresh)
        {
            // Wraps the heading change into -180..180; for example, 359 to 1 gives -358, which
            // becomes +2.
            float dh = heading - lastHeading;
            if (dh > 180f) dh -= 360f;
            if (dh < -180f) dh += 360f;
            // Degrees are converted to rad/s and negated, so a falling heading gives positive
            // yawRight. For example, -1 deg over 0.02 s gives about 0.87 rad/s, which is then
            // averaged half and half with the previous value.
            float yaw = -dh * (float)Math.PI / 180f / dt;
            yawRight = yawRight * 0.5f + yaw * 0.5f;

            float dro = roll - lastRoll;
            if (dro > 180f) dro -= 360f;
            if (dro < -180f) dro += 360f;
            // rollRate takes 70% of the new rate, while rollRateSmooth moves only 10% of the way
            // each sample.
            rollRate = rollRate * 0.3f + (dro / dt) * 0.7f;
            rollRateSmooth = rollRateSmooth * 0.9f + rollRate * 0.1f;

            // Impact g comes from the change in lon/lat speed. For example, losing 10 m/s in 0.05
            // s is 200 m/s², about 20.4 g.
            float alon = (lon - lastLong) / dt;
            float alat = (lat - lastLat) / dt;
            impactG = (float)Math.Sqrt(alon * alon + alat * alat) / 9.81f;
            // A hit is either g over CollisionG or a health drop of at least 15 in one sample;
            // checking lastHealth > health first keeps the uint subtraction from wrapping.
            bool hit = impactG > cfg.CollisionG || (lastHealth > health && lastHealth - health >= 15);
            // A new pulse can start only within the last 100 ms of the current one, or after it.
            if (hit && now > crashUntil - 100)
            {
                // direction aimed at the side that slammed, or random if it was head-on
                float side = Math.Abs(alat) > 2f ? -Math.Sign(alat) : ((now & 1) == 0 ? 1f : -1f);
                // Strength is 0.4 plus the g over the threshold divided by 6, capped at 1; 3 g
                // over the threshold gives 0.9.
                float s2 = Math.Min(1f, 0.4f + Math.Max(0f, impactG - cfg.CollisionG) / 6f);
                crashForce = side * s2;
                crashUntil = now + 250;
            }
        }
        else
        {
            yawRight = 0; rollRate = 0; rollRateSmooth = 0; impactG = 0;
        }

        // Stores this sample for the next call's differences and marks the car valid.
        carLong = lon; carLat = lat;
        lastLong = lon; lastLat = lat;
        lastHeading = heading; lastRoll = roll; lastHealth = health;
        lastCarTime = now;
        carHandle = veh; carValid = true;
    }

    /// <summary>Grip rises to a peak then falls off. 'u' is slip angle as a fraction of the peak angle.</summary>
    static float SatCurve(float u)
    {
        // Rises as a sine to 1 at the peak and then falls linearly, with a floor of 0.25. For
        // example, u = 0.5 gives 0.707, u = 1 gives 1 and u = 2 gives 0.25; the sign of u is kept.
        float a = Math.Abs(u);
        float g = a <= 1f ? (float)Math.Sin(a * Math.PI / 2) : Math.Max(0.25f, 1f - (a - 1f) * 0.75f);
        return Math.Sign(u) * g;
    }

    void UpdateFfb()
    {
        // Force feedback is shut down whenever it is disabled or there is no wheel.
        if (!cfg.FfbEnabled || wheel == null) { if (ffb.Ready) ffb.Dispose(); return; }
        if (!ffb.Ready)
        {
            // A failed start is retried every 5 s, with the reason printed.
            if (Environment.TickCount >= nextFfbInit)
            {
                nextFfbInit = Environment.TickCount + 5000;
                if (ffb.Init(cfg.Vid, cfg.Pid))
                    IVGame.Console.Print("WheelMod: force feedback running.");
                else
                    IVGame.Console.PrintWarning("WheelMod: force feedback not started: " + ffb.Status);
            }
            return;
        }
        // Out of control or before takeover, the wheel is relaxed instead of driven.
        if (!enabled || !playerDriving || !controlOn || !wheelTookOver) { ffb.Relax(); return; }
        if (!wheel.Poll()) return;

        int now = Environment.TickCount;
        // Raw steer axis mapped to -1..1 without the inversion or deadzone that Steer applies; an
        // unmapped axis (negative) reads axis 0.
        float n = wheel.Axis01(Math.Max(0, cfg.SteerAxis)) * 2f - 1f;
        float dt = Math.Max(0.001f, (now - lastFfbTime) / 1000f);
        // On the first call or after a gap over 250 ms, the previous position resets so velocity
        // is zero, and dt takes a nominal 16 ms.
        if (lastFfbTime == 0 || dt > 0.25f) { lastX = n; dt = 0.016f; }
        float vel = (n - lastX) / dt;
        velFiltered = velFiltered * 0.6f + vel * 0.4f;
        lastX = n;
        lastFfbTime = now;

        float spd = Math.Abs(carSpeed);
        // Spring rises from SpringMin to SpringMax up to SpringFullSpeed, and the damper falls
        // from DamperMax to DamperMin up to DamperFadeSpeed; both divisors are at least 1.
        float spring = cfg.SpringMin + (cfg.SpringMax - cfg.SpringMin) *
                       Math.Min(1f, spd / Math.Max(1f, cfg.SpringFullSpeed));
        float damper = cfg.DamperMax + (cfg.DamperMin - cfg.DamperMax) *
                       Math.Min(1f, spd / Math.Max(1f, cfg.DamperFadeSpeed));

        // n0 is the steer fraction where the car's full lock sits. For example, a 900 deg wheel
        // with lock at 225 deg gives n0 = 0.5, so the spring is at full strength at half travel.
        float half = Math.Max(90f, cfg.WheelRotationDeg / 2f);
        float n0 = Math.Min(1f, lockWheelDeg / half);          // where the steering reaches full lock
        fSpring = -spring * Clamp1(n / n0);
        fDamper = -damper * Clamp1(velFiltered * 0.5f);

        // Past full lock, the soft-lock force ramps to full within 0.04 of travel; 0.02 past gives
        // half strength.
        float over = Math.Abs(n) - n0;
        fLock = over > 0 ? -Math.Sign(n) * Math.Min(1f, over * 25f) * cfg.SoftLockStrength : 0f;

        fSat = 0f;
        fDetail = 0f;
        if (carValid)
        {
            // A SatPeakDeg setting overrides the peak; otherwise the handling value is read as
            // degrees or radians. Anything outside 0.1–0.6 rad is replaced by 0.3.
            float peakRad = cfg.SatPeakDeg > 0f ? cfg.SatPeakDeg * (float)Math.PI / 180f
                            : tractionPeakRaw > 1.5f ? tractionPeakRaw * (float)Math.PI / 180f : tractionPeakRaw;   // handling.dat stores degrees
            if (peakRad < 0.1f || peakRad > 0.6f) peakRad = 0.3f;   // ~17 deg
            peakDeg = peakRad * 180f / (float)Math.PI;

            // Adds a yaw term to the lateral speed; forward speed is floored at 2 m/s so slow
            // driving does not produce large flow angles.
            float vLat = carLat + yawRight * 1.3f;
            float flow = (float)Math.Atan2(vLat, Math.Max(2f, Math.Abs(carLong)));
            // outSteer comes from the last ProcessAutomobile pass and is negated to match the flow
            // angle's sign.
            float wheelAngle = -outSteer;
            float slip = flow - wheelAngle;
            slipDeg = slip * 180f / (float)Math.PI;

            // Aligning force fades in from 0 at 1 m/s forward to 1 at SatFullSpeed; reversing
            // gives 0.
            float speedFull = Math.Max(0f, Math.Min(1f, (carLong - 1f) / Math.Max(1f, cfg.SatFullSpeed - 1f)));
            // With AirMakesLight, the force scales by the share of front wheels grounded, but only
            // after grounding has been seen and wheel data exists.
            float air = cfg.AirMakesLight && seenGrounded && frontWheels > 0 ? frontGrounded : 1f;
            fSat = cfg.SatGain * SatCurve(slip / peakRad) * speedFull * air;

            // The difference between fast and slow roll rate keeps only quick bumps; it is scaled
            // by 1/40, clamped, and faded in below 5 m/s.
            float rRoll = rollRate - rollRateSmooth;
            fDetail = -cfg.DetailGain * Clamp1(rRoll / 40f) * Math.Min(1f, spd / 5f);
        }
        // The crash pulse decays linearly to zero over its 250 ms.
        fCrash = now < crashUntil ? crashForce * cfg.CollisionGain * (crashUntil - now) / 250f : 0f;

        // The forces are summed, scaled, optionally inverted and clamped to -1..1; clipping is
        // flagged from the value before clamping.
        float f = fSpring + fDamper + fLock + fSat + fDetail + fCrash;
        f *= cfg.FfbGain;
        if (cfg.FfbInvert) f = -f;
        lastForce = Math.Max(-1f, Math.Min(1f, f));
        ffbClip = Math.Abs(f) >= 0.999f;
        ffb.SetForce(lastForce);
    }

    float Pedal(int axis, bool invert)
    {
        // A negative axis means the pedal is unmapped and reads 0.
        if (axis < 0) return 0f;
        float v = wheel.Axis01(axis);
        if (invert) v = 1f - v;
        if (v <= cfg.PedalDeadzone) return 0f;
        // Input is rescaled between deadzone and saturation. With 0.05 and 0.95, a reading of 0.5
        // gives 0.5; the 0.01 floor prevents dividing by zero.
        v = (v - cfg.PedalDeadzone) / Math.Max(0.01f, cfg.PedalSaturation - cfg.PedalDeadzone);
        return v > 1f ? 1f : v;
    }

    float Steer()
    {
        if (cfg.SteerAxis < 0) return 0f;
        // Maps 0..1 to -1..1, then removes the centre deadzone so output starts from 0 just past
        // it. With deadzone 0.1, a reading of 0.55 gives 0.5.
        float v = wheel.Axis01(cfg.SteerAxis) * 2f - 1f;
        if (cfg.InvertSteer) v = -v;
        float a = Math.Abs(v);
        if (a <= cfg.SteerDeadzone) return 0f;
        v = Math.Sign(v) * (a - cfg.SteerDeadzone) / (1f - cfg.SteerDeadzone);
        return v < -1f ? -1f : v > 1f ? 1f : v;
    }

    void Main_ProcessAutomobile(UIntPtr vehPtr)
    {
        // Only acts on the player's own driven car, with the wheel enabled, present and in
        // control.
        if (!enabled || !playerDriving || !controlOn || wheel == null) return;

        UIntPtr pedPtr = IVPlayerInfo.FindThePlayerPed();
        if (pedPtr == UIntPtr.Zero) return;

        IVPed ped = IVPed.FromUIntPtr(pedPtr);
        if (ped == null) return;
        if (ped.GetVehicle() != vehPtr) return;
        IVVehicle veh = IVVehicle.FromUIntPtr(vehPtr);
        if (veh == null) return;
        if (veh.Driver != pedPtr) return;

        try
        {
            // The blink test mask overrides everything. Otherwise blinkers run their own cycle of
            // 400 ms on and 400 ms off, restarting when the indicator changes; -1 is left, 1 is
            // right, and hazards suppress both.
            int ind = buttons.Indicator, bt = blinkTestMask;
            bool hz = buttons.Hazards;
            if (bt >= 0)
            {
                veh.VehicleFlags3.LeftIndicator = (bt & 1) != 0;
                veh.VehicleFlags3.RightIndicator = (bt & 2) != 0;
                veh.VehicleFlags3.HazardLights = (bt & 4) != 0;
                veh.VehicleFlags3.IndicatorLights = (bt & 8) != 0;
                indicatorWasSet = true;
            }
            else if (ind != 0 || hz || indicatorWasSet)
            {
                int blinkNow = Environment.TickCount;
                if (ind != lastIndicator) { blinkStart = blinkNow; lastIndicator = ind; }
                bool on = ((blinkNow - blinkStart) / 400) % 2 == 0;
                veh.VehicleFlags3.LeftIndicator = !hz && ind == -1 && on;
                veh.VehicleFlags3.RightIndicator = !hz && ind == 1 && on;
                veh.VehicleFlags3.IndicatorLights = false;
                veh.VehicleFlags3.HazardLights = hz;
                // Stays true while anything is on, so the pass after everything goes off still
                // clears the flags.
                indicatorWasSet = ind != 0 || hz;
            }
        }
        catch { }

        // A failed poll drops the device, and Tick searches again once nextDeviceSearch has
        // passed.
        if (!wheel.Poll()) { wheel = null; return; }

        inSteer = Steer();
        inThrottle = Pedal(cfg.ThrottleAxis, cfg.InvertThrottle);
        inBrake = Pedal(cfg.BrakeAxis, cfg.InvertBrake);
        inClutch = cfg.ClutchAxis >= 0 ? Pedal(cfg.ClutchAxis, cfg.InvertClutch) : 0f;

        // Without TakeOverOnlyWhenMoved, the wheel takes over at once. Otherwise the first reading
        // becomes the reference, and a steer move over 0.05 or a pedal over 0.1 takes over.
        if (!wheelTookOver)
        {
            if (!cfg.TakeOverOnlyWhenMoved)
            {
                wheelTookOver = true;
            }
            else
            {
                if (takeoverRefSteer < -1.5f) takeoverRefSteer = inSteer;
                if (Math.Abs(inSteer - takeoverRefSteer) > 0.05f || inThrottle > 0.1f || inBrake > 0.1f)
                    wheelTookOver = true;
            }
            if (!wheelTookOver) return;
        }

        // Every mode except "Automatic" is sequential. The gearbox patch is applied only for
        // sequential with PatchGearbox, and restored otherwise.
        bool seq = cfg.GearboxMode != "Automatic";
        if (seq && cfg.PatchGearbox) GearboxPatch.Apply(); else if (GearboxPatch.Active) GearboxPatch.Restore();
        bool patched = GearboxPatch.Active;

        try
        {
            // Gear count is clamped to 1..7 from handling; Automatic forces 1, so selGear can only
            // be R, N or 1.
            if (veh.Handling != null) maxGears = (int)Math.Max(1, Math.Min(7, veh.Handling.DriveGears));
        }
        catch { }
        if (!seq) maxGears = 1;
        if (selGear > maxGears) selGear = maxGears;

        // Shift buttons are ignored while the wizard runs, and a button number of 0 means
        // unmapped.
        bool upNow = !wizard.Active && cfg.ShiftUpButton > 0 && wheel.Button(cfg.ShiftUpButton);
        bool dnNow = !wizard.Active && cfg.ShiftDownButton > 0 && wheel.Button(cfg.ShiftDownButton);
        int now = Environment.TickCount;

        // Rising edges only. Up moves R to N below ReverseSpeed, N to 1, then up to maxGears, with
        // an optional gas cut; down moves any forward gear down, and N to R below ReverseSpeed.
        if (upNow && !upWas)
        {
            if (selGear == -1) { if (carSpeed < cfg.ReverseSpeed) selGear = 0; }
            else if (selGear == 0) selGear = 1;
            else if (selGear < maxGears)
            {
                selGear++;
                justShifted = true;
                if (cfg.ThrottleCut) shiftUntil = now + cfg.ShiftTimeMs;
            }
        }
        if (dnNow && !downWas)
        {
            if (selGear > 0) { selGear--; justShifted = true; }
            else if (selGear == 0 && carSpeed < cfg.ReverseSpeed) selGear = -1;
        }
        upWas = upNow; downWas = dnNow;

        // Anti-stall: in a gear above 1 with throttle over 0.3 and revs under 0.23 for more than
        // 300 ms, the selected gear drops; this is not counted during a gas cut.
        if (seq && cfg.AntiStall && selGear > 1 && inThrottle > 0.3f && engineRpm < 0.23f && now > shiftUntil)
        {
            if (lugSince == 0) lugSince = now;
            else if (now - lugSince > 300) { selGear--; lugSince = 0; }
        }
        else lugSince = 0;

        reversing = selGear == -1;
        bool neutral = selGear == 0;

        // Reverse sends negative gas, and neutral sends none.
        float ghostGas = reversing ? -inThrottle : neutral ? 0f : inThrottle;
        float ghostBrake = inBrake;

        if (now < shiftUntil) ghostGas = 0f;

        // Refreshes per-gear top speeds for engine braking and torque fill.
        GearSpeeds(veh);

        // A manual clutch follows the pedal; otherwise the clutch also drops out
        // while an upshift cuts the throttle.
        float wheelClutch = 1f - inClutch;
        if (cfg.ClutchMode == "Manual")
        {
            clutchEngaged = wheelClutch;
        }
        else
        {
            // The automatic clutch is fully out during the gas cut, and the pedal can still pull
            // it lower.
            clutchEngaged = Math.Min(now < shiftUntil ? 0f : 1f, wheelClutch);
        }

        // Engine braking applies off the throttle in a forward gear with the clutch mostly
        // engaged. above maps revs 0.25..1 to 0..1 and is scaled by gTop/top. For example,
        // EngineBraking 0.1, revs 0.625, tops 35 and 15 add about 0.117 brake.
        if (cfg.EngineBraking > 0f && inThrottle < 0.05f && selGear >= 1 && !neutral && clutchEngaged > 0.5f)
        {
            float top = gearSpeeds[1] > 0.1f ? gearSpeeds[1] : 3f;
            float gTop = gearSpeeds[selGear] > 0.1f ? gearSpeeds[selGear] : top / selGear;
            float above = Math.Max(0f, (engineRpm - 0.25f) / 0.75f);
            ghostBrake = Math.Min(1f, ghostBrake + cfg.EngineBraking * above * (gTop / top) * clutchEngaged);
        }

        if (!seq || !cfg.TorqueFill || selGear < 2 || reversing || neutral || clutchEngaged < 0.9f)
        {
            // No torque fill: drive in the selected gear.
            driveGear = selGear;
        }
        else
        {
            // Keeps driveGear between 1 and selGear before adjusting it.
            if (driveGear > selGear || driveGear < 1) driveGear = selGear;

            if (inThrottle < 0.05f)
            {
                // Off the throttle the car runs in the selected gear.
                driveGear = selGear;
                lowRevSince = 0;
            }
            else if (engineRpm < cfg.TorqueFillRpm && driveGear > 1)
            {
                // Revs too low for the gear: drop the drive gear after a short while.
                if (lowRevSince == 0) lowRevSince = now;
                else if (now - lowRevSince > 120) { driveGear--; lowRevSince = 0; }
            }
            else
            {
                lowRevSince = 0;
                // The drive gear moves up when the predicted revs after the shift stay above
                // TorqueFillRpm + 0.07. For example, revs 0.6 with tops 20 and 30 predict 0.4,
                // which beats 0.37 at TorqueFillRpm 0.3; with missing speeds, revs over 0.75
                // decide.
                if (driveGear < selGear && gearSpeeds[driveGear] > 0.1f && gearSpeeds[driveGear + 1] > 0.1f)
                {
                    float afterShift = engineRpm * gearSpeeds[driveGear + 1] / gearSpeeds[driveGear];
                    if (afterShift > cfg.TorqueFillRpm + 0.07f) driveGear++;
                }
                else if (driveGear < selGear && engineRpm > 0.75f) driveGear++;
            }

            // Scale torque by the gear ratio so the car doesn't surge when
            // the game shows a lower gear than the player thinks.
            if (driveGear < selGear)
            {
                // Ratio of the two gears' top speeds, capped at 1; when either speed is missing it
                // is driveGear/selGear, so 2 of 4 halves the gas.
                float gRatio = gearSpeeds[selGear] > 0.1f && gearSpeeds[driveGear] > 0.1f
                               ? gearSpeeds[selGear] / gearSpeeds[driveGear]
                               : (float)driveGear / selGear;
                if (gRatio > 1f) gRatio = 1f;
                ghostGas *= gRatio;
            }
        }

        // Handling lock defaults to 0.6; values over 3.2 are read as degrees, smaller ones as
        // radians.
        steeringLock = veh.Handling != null ? veh.Handling.SteeringLock : 0.6f;
        float lockRad = steeringLock > 3.2f ? steeringLock * (float)Math.PI / 180f : steeringLock;
        carLockDeg = lockRad * 180f / (float)Math.PI;

        float wheelHalf = Math.Max(90f, cfg.WheelRotationDeg / 2f);
        // Full lock sits at carLockDeg × SteeringRatio / SteerQuickness wheel degrees, kept
        // between 30 and half the rotation. For example, 35 deg, ratio 10 and quickness 1 give 350
        // deg.
        lockWheelDeg = Math.Min(wheelHalf, Math.Max(30f, carLockDeg * cfg.SteeringRatio / Math.Max(0.1f, cfg.SteerQuickness)));

        // Wheel degrees asked for, as a fraction of the full-lock angle. For example, 0.5 on a 900
        // deg wheel is 225 deg, which is 0.64 of 350, so steer is -0.64 × lockRad.
        float asked = inSteer * wheelHalf;
        float ratio = asked / lockWheelDeg;
        if (ratio > 1f) ratio = 1f;
        if (ratio < -1f) ratio = -1f;
        float ghostSteer = -ratio * lockRad;

        // Without the gearbox patch, cap how much power the gas pedal can make
        // while the clutch is coming up.
        if (!neutral && !reversing && !patched)
            ghostGas *= Math.Max(0f, (clutchEngaged - 0.1f) / 0.9f);

        // Writes the final steer, gas and brake straight into the vehicle.
        veh.SteerActual = ghostSteer;
        veh.GasPedal = ghostGas;
        veh.BrakePedal = ghostBrake;

        // The handbrake is driven from the wheel only when a button is mapped.
        if (cfg.HandbrakeButton > 0)
            veh.VehicleFlags.IsHandbrakeOn = wheel.Button(cfg.HandbrakeButton);

        try
        {
            // In neutral, or with the clutch down while not reversing, revs follow the throttle
            // from 0.2 to 1.
            if (neutral || (clutchEngaged < 0.1f && !reversing))
                veh.EngineRPM = 0.2f + 0.8f * inThrottle;

            // GearForceMode 2 leaves gears to the game; mode 1 also writes driveGear to _f10e2.
            if (seq && !reversing && !neutral && cfg.GearForceMode != 2)
            {
                veh.CurrentGear = (ushort)driveGear;
                if (cfg.GearForceMode == 1) veh._f10e2 = (ushort)driveGear;

                if (patched)
                {
                    // dt is capped at 0.1 s. modClutch restarts at 0.1 after a shift and climbs
                    // 0.9 per ClutchInTime seconds, and a pedal reading over 0.97 counts as fully
                    // engaged.
                    float dt = Math.Min(0.1f, Math.Max(0f, (now - lastClutchMs) / 1000f));
                    if (justShifted) modClutch = 0.1f;
                    else modClutch = Math.Min(1f, modClutch + dt * 0.9f / Math.Max(0.05f, cfg.ClutchInTime));

                    float wheelClutchAmount = 1f - inClutch;
                    if (wheelClutchAmount > 0.97f) wheelClutchAmount = 1f;
                    veh._f10f0 = Math.Min(modClutch, wheelClutchAmount);
                }
            }

            // Values read back here feed the next pass's anti-stall, torque fill, engine braking
            // and the HUD.
            gameGear = veh.CurrentGear;
            gameNextGear = veh._f10e2;
            engineRpm = veh.EngineRPM;
            gearDebug = string.Format(CultureInfo.InvariantCulture,
                "revs {0:0.00}  e8 {1:0.00}  ec {2:0.00}  game clutch {3:0.00}  game throttle {4:0.00}  f8 {5}  100 {6:0.00}  104 {7:0.00}",
                veh.EngineRevs, veh._f10e8, veh._f10ec, veh._f10f0, veh._f10f4, veh._f10f8, veh._f1100, veh._f1104);
        }
        catch { }
        // Runs even if the block above threw, so justShifted lasts one pass and the clutch ramp's
        // time stamp moves on.
        justShifted = false;
        lastClutchMs = now;

        // Kept for the window, the HUD and UpdateFfb's slip angle.
        outSteer = ghostSteer;
        outGas = ghostGas;
        outBrake = ghostBrake;

        try
        {
            // Counts non-null front wheels and those on the ground. On an exception, frontWheels =
            // 0 turns off air scaling in UpdateFfb.
            if (veh.Handling != null) tractionPeakRaw = veh.Handling.TractionCurveLateral;
            var ws = veh.Wheels;
            int count = ws == null ? 0 : (int)Math.Min(ws.Length, veh.WheelCount);
            int front = 0, onGround = 0;
            for (int i = 0; i < count; i++)
            {
                var w = ws[i];
                if (w == null || w.Flags.IsRearWheel) continue;
                front++;
                if (w.Flags.NotInAir) onGround++;
            }
            frontWheels = front;
            frontOnGround = onGround;
            if (onGround > 0) seenGrounded = true;
            frontGrounded = front > 0 ? (float)onGround / front : 1f;
        }
        catch { frontWheels = 0; }
    }

    void Bar(string label, float value, float min, float max)
    {
        // Maps value into 0..1 of the range for the bar, while the text shows the raw value with
        // two decimals.
        float f = (value - min) / (max - min);
        if (f < 0f) f = 0f;
        if (f > 1f) f = 1f;
        ImGuiIV.TextUnformatted(label.PadRight(9));
        ImGuiIV.SameLine();
        ImGuiIV.ProgressBar(f, new System.Numerics.Vector2(220, 0),
                            value.ToString("0.00", CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// Color from RGB with alpha defaulting to opaque.
    /// </summary>
    static Color C(int r, int g, int b, int a = 255) => Color.FromArgb(a, r, g, b);

    void DrawHud()
    {
        // The HUD shows only while the wheel is enabled and in control of a car and the game
        // allows HUD drawing.
        if (!cfg.ShowHud || !enabled || !playerDriving || !wheelTookOver || !hudAllowed) return;

        var dl = ImGuiIV.GetForegroundDrawList();
        if (!dl.IsValid) return;

        var io = ImGuiIV.GetIO();
        var screen = io.DisplaySize;
        var flags = IVSDKDotNet.Enums.eImDrawFlags.None;

        // Panel is anchored 24 px from the bottom-right corner and is wider when pedal bars are
        // shown.
        float panelW = cfg.ShowInputs ? 400f : 280f;
        float panelH = 118f;
        var pMin = new System.Numerics.Vector2(screen.X - panelW - 24f, screen.Y - panelH - 24f);
        dl.AddRectFilled(pMin, pMin + new System.Numerics.Vector2(panelW, panelH), C(10, 10, 14, 150), 8f, flags);

        float x = pMin.X + 14f;
        float y = pMin.Y + 12f;

        if (cfg.ShowInputs)
        {
            float barW = 82f;
            float barX = x;
            float barY = y;
            dl.AddRectFilled(new System.Numerics.Vector2(barX, barY),
                             new System.Numerics.Vector2(barX + barW, barY + 8), C(60, 60, 68), 3f, flags);
            dl.AddLine(new System.Numerics.Vector2(barX + barW / 2, barY - 2),
                       new System.Numerics.Vector2(barX + barW / 2, barY + 10), C(150, 150, 160), 1f);
            // Steer marker is clamped to the bar and inset by 3 px at each end.
            float sx = barX + barW / 2 + Math.Max(-1f, Math.Min(1f, inSteer)) * (barW / 2 - 3);
            dl.AddRectFilled(new System.Numerics.Vector2(sx - 3, barY - 2),
                             new System.Numerics.Vector2(sx + 3, barY + 10), C(255, 205, 40), 2f, flags);

            float pY = y + 18;
            float barH = 72f;
            float barWp = 16f;
            string[] tags = { "C", "B", "T", "FF" };
            // Clutch, brake, throttle and force magnitude; the force bar turns red when clipping.
            float[] vals = { inClutch, inBrake, inThrottle, Math.Abs(lastForce) };
            Color[] cols = { C(60, 140, 255), C(235, 50, 50), C(40, 210, 90), ffbClip ? C(235, 50, 50) : C(170, 170, 178) };
            for (int i = 0; i < 4; i++)
            {
                float bx = x + i * (barWp + 6);
                float v = Math.Max(0f, Math.Min(1f, vals[i]));
                dl.AddRectFilled(new System.Numerics.Vector2(bx, pY),
                                 new System.Numerics.Vector2(bx + barWp, pY + barH), C(45, 45, 52), 2f, flags);
                if (v > 0.005f)
                    dl.AddRectFilled(new System.Numerics.Vector2(bx, pY + barH * (1f - v)),
                                     new System.Numerics.Vector2(bx + barWp, pY + barH), cols[i], 2f, flags);
                dl.AddText(IntPtr.Zero, new System.Numerics.Vector2(bx + (i == 3 ? 0 : 4), pY + barH + 2),
                           C(200, 200, 205), 13f, tags[i]);
            }
            // Moves the gear and speed text past the four pedal bars.
            x += 4 * (barWp + 6) + 16;
        }

        string gearShown = selGear == -1 ? "R" : selGear == 0 ? "N" :
                           cfg.GearboxMode == "Automatic" ? "D" : selGear.ToString();
        dl.AddText(IntPtr.Zero, new System.Numerics.Vector2(x, y - 6), C(255, 255, 255), 78f, gearShown);

        float tx = x + 62;
        dl.AddText(IntPtr.Zero, new System.Numerics.Vector2(tx, y + 2), C(235, 235, 240), 30f,
                   string.Format(CultureInfo.InvariantCulture, "{0:0}", Math.Abs(carSpeed) * 3.6f));
        dl.AddText(IntPtr.Zero, new System.Numerics.Vector2(tx, y + 34), C(160, 160, 168), 15f, "km/h");

        float rpm01 = Math.Max(0f, Math.Min(1f, engineRpm));
        float barWidth = (pMin.X + panelW - 14) - tx;
        float rpmBarY = y + 62;
        // At or above ShiftLightRpm the bar flashes red and white every 80 ms, within 0.15 below
        // it turns amber, and otherwise it is green.
        Color fill = rpm01 >= cfg.ShiftLightRpm
                         ? (Environment.TickCount / 80 % 2 == 0 ? C(255, 30, 30) : C(255, 255, 255))
                         : rpm01 >= cfg.ShiftLightRpm - 0.15f ? C(255, 190, 30) : C(50, 215, 80);
        dl.AddRectFilled(new System.Numerics.Vector2(tx, rpmBarY), new System.Numerics.Vector2(tx + barWidth, rpmBarY + 14),
                         C(45, 45, 52), 3f, flags);
        dl.AddRectFilled(new System.Numerics.Vector2(tx, rpmBarY), new System.Numerics.Vector2(tx + barWidth * rpm01, rpmBarY + 14),
                         fill, 3f, flags);
        // Normalized 0.2 maps to IdleRpm and 1 to RedlineRpm; for example, idle 800, redline 6000
        // and 0.6 give 3400 rpm.
        dl.AddText(IntPtr.Zero, new System.Numerics.Vector2(tx, rpmBarY + 17), C(200, 200, 205), 15f,
                   string.Format(CultureInfo.InvariantCulture, "{0:0} rpm",
                                 cfg.IdleRpm + Math.Max(0f, rpm01 - 0.2f) / 0.8f * (cfg.RedlineRpm - cfg.IdleRpm)));

        // Gearbox debug figures above the panel, only when enabled in the settings.
        if (cfg.HudDebug)
        {
            dl.AddText(IntPtr.Zero, new System.Numerics.Vector2(pMin.X, pMin.Y - 34), C(220, 220, 220), 13f,
                       string.Format(CultureInfo.InvariantCulture,
                       "build 3y  patch {11}  clutch {10:0.00}  drive gear {0}  game gear {1} / next {2}  rpm {3:0.00}  gas {4:0.00}  ratios {5:0.00} {6:0.00} {7:0.00} {8:0.00} {9:0.00}",
                       driveGear, gameGear, gameNextGear, engineRpm, outGas,
                       gearSpeeds[1], gearSpeeds[2], gearSpeeds[3], gearSpeeds[4], gearSpeeds[5], clutchEngaged,
                       GearboxPatch.Active ? "ON" : "off"));
            dl.AddText(IntPtr.Zero, new System.Numerics.Vector2(pMin.X, pMin.Y - 18), C(220, 220, 220), 13f, gearDebug);
        }
    }

    void Main_OnImGuiRendering(IntPtr devicePtr, ImGuiIV_DrawingContext ctx)
    {
        // The wizard overlay is drawn whenever driving is allowed, even with the status window
        // hidden.
        DrawHud();
        if (hudAllowed && playerDriving) wizard.Draw(cfg.ButtonMap);
        if (!showWindow || !hudAllowed) return;

        // Reset each frame, so closing the window with its X sets it false and hides the window
        // until F6.
        windowOpen = true;
        ImGuiIV.SetNextWindowSize(new System.Numerics.Vector2(380, 0), IVSDKDotNet.Enums.eImGuiCond.FirstUseEver);
        if (ImGuiIV.Begin("Wheel Mod   F6 hide | F7 on/off", ref windowOpen, IVSDKDotNet.Enums.eImGuiWindowFlags.AlwaysAutoResize))
        {
            ImGuiIV.TextUnformatted("Wheel: " + (enabled ? "ON" : "OFF") +
                "   Device: " + (wheel != null ? wheel.Name : "not found (VID " + cfg.Vid.ToString("X4") + " PID " + cfg.Pid.ToString("X4") + ")"));
            ImGuiIV.TextUnformatted("Driving: " + (playerDriving ? "yes" : "no") +
                "   Wheel in control: " + (wheelTookOver ? "yes" : "no (move the wheel)"));
            ImGuiIV.TextUnformatted(string.Format(CultureInfo.InvariantCulture,
                "Speed: {0:0.0} m/s   Car lock: {1:0.0} deg (raw {2:0.00})   Full lock at: {3:0} deg of wheel",
                carSpeed, carLockDeg, steeringLock, lockWheelDeg));
            ImGuiIV.TextUnformatted(string.Format(CultureInfo.InvariantCulture,
                "Gear: {0}   ({1}, {2} gears)   game gear {3} / next {4}   rpm {5:0.00}",
                selGear == -1 ? "R" : selGear == 0 ? "N" : cfg.GearboxMode == "Automatic" ? "D" : selGear.ToString(),
                cfg.GearboxMode, maxGears, gameGear, gameNextGear, engineRpm));
            ImGuiIV.TextUnformatted("Last wheel button: " + buttons.LastPressed + "   last action: " + buttons.LastAction);
            ImGuiIV.TextUnformatted("Gearbox patch: " + GearboxPatch.Status);
            ImGuiIV.TextUnformatted("Gearbox data: " + gearDebug);

            ImGuiIV.TextUnformatted("Force feedback: " + (cfg.FfbEnabled ? ffb.Status : "off in ini"));
            if (cfg.FfbEnabled)
            {
                ImGuiIV.TextUnformatted("FFB codes: " + ffb.Diag + "   (all 00000000 = OK)");
                Bar("FFB force", lastForce, -1f, 1f);
                ImGuiIV.TextUnformatted(string.Format(CultureInfo.InvariantCulture,
                    "Car: forward {0:0.0} m/s  sideways {1:0.0} m/s  yaw {2:0.00} rad/s  front slip {3:0.0} deg (grip peak {4:0.0} deg, raw {5:0.###})",
                    carLong, carLat, yawRight, slipDeg, peakDeg, tractionPeakRaw));
                ImGuiIV.TextUnformatted(string.Format(CultureInfo.InvariantCulture,
                    "Front wheels on the ground: {0}/{1}   last impact {2:0.0} g",
                    frontOnGround, frontWheels, impactG));
                Bar("Tyres", fSat, -1f, 1f);
                Bar("Spring", fSpring, -1f, 1f);
                Bar("Damper", fDamper, -1f, 1f);
                Bar("Bumps", fDetail, -1f, 1f);
                Bar("Crash", fCrash, -1f, 1f);
                Bar("Lock", fLock, -1f, 1f);
            }

            ImGuiIV.Separator();
            ImGuiIV.TextUnformatted("Input");
            Bar("Steer", inSteer, -1f, 1f);
            Bar("Throttle", inThrottle, 0f, 1f);
            Bar("Brake", inBrake, 0f, 1f);
            ImGuiIV.TextUnformatted("Sent to car");
            Bar("Steer", outSteer, -1f, 1f);
            Bar("Gas", outGas, -1f, 1f);
            Bar("Brake", outBrake, 0f, 1f);
        }
        // End is called whatever Begin returned, as ImGui requires.
        ImGuiIV.End();
        if (!windowOpen) showWindow = false;
    }
}
