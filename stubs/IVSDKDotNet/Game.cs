// Stand-in for the game behind IV-SDK .NET: a plain world of one player and one car, the natives
// the WheelMod script calls answering from it, and the player, ped and vehicle classes. No
// physics: the host sets the world, and the car keeps whatever the script writes into it.
using System;
using System.Numerics;

namespace IVSDKDotNet
{
    /// <summary>Stand-in only: the world the host sets.</summary>
    public static class World
    {
        public const int PlayerHandle = 1;
        public static readonly UIntPtr PlayerPed = (UIntPtr)0x1000;
        public static bool InCar, PauseMenu, FadedOut;
        public static IVVehicle Car = new IVVehicle();

        public static void Reset()
        {
            InCar = PauseMenu = FadedOut = false;
            Car = new IVVehicle();
        }
    }

    public class IVVehicleHandling
    {
        public float V_gear1 = 14f, V_gear2 = 24f, V_gear3 = 34f, V_gear4 = 44f, V_gear5 = 54f, V_gear6, V_gear7;
        public int DriveGears = 5;
        public float SteeringLock = 35f;
        public float TractionCurveLateral = 22.5f;
    }

    public class IVVehicleFlags { public bool IsHandbrakeOn; }

    public class IVVehicleFlags3 { public bool LeftIndicator, RightIndicator, HazardLights, IndicatorLights; }

    public class IVVehicleWheelFlags { public bool IsRearWheel, NotInAir = true; }

    public class IVVehicleWheel { public IVVehicleWheelFlags Flags = new IVVehicleWheelFlags(); }

    public class IVVehicle
    {
        // What the natives answer from. Speed is along the car, SideSpeed across it (right positive).
        public int Handle = 7;
        public UIntPtr Pointer = (UIntPtr)0x2000;
        public float Speed, SideSpeed, Heading, Roll;
        public uint Health = 1000;
        public int LightsMode;          // FORCE_CAR_LIGHTS: 0 the game decides, 1 forced off, 2 forced on
        public bool SirenOn, InteriorLight;

        // The fields the script reads and writes.
        public IVVehicleHandling Handling = new IVVehicleHandling();
        public IVVehicleFlags VehicleFlags = new IVVehicleFlags();
        public IVVehicleFlags3 VehicleFlags3 = new IVVehicleFlags3();
        public IVVehicleWheel[] Wheels;
        public byte WheelCount = 4;
        public float SteerActual, GasPedal, BrakePedal, EngineRPM = 0.2f, EngineRevs;
        public ushort CurrentGear = 1, _f10e2 = 1;
        public float _f10e8, _f10ec, _f10f0 = 1f, _f10f4, _f1100, _f1104;
        public uint _f10f8;

        public IVVehicle()
        {
            Wheels = new IVVehicleWheel[4];
            for (int i = 0; i < 4; i++) Wheels[i] = new IVVehicleWheel();
            Wheels[2].Flags.IsRearWheel = Wheels[3].Flags.IsRearWheel = true;
        }

        public UIntPtr Driver { get { return World.InCar && World.Car == this ? World.PlayerPed : UIntPtr.Zero; } }

        public static IVVehicle FromUIntPtr(UIntPtr p) { return World.Car != null && World.Car.Pointer == p ? World.Car : null; }
    }

    public class IVPed
    {
        public static IVPed FromUIntPtr(UIntPtr p) { return p == World.PlayerPed ? new IVPed() : null; }
        public UIntPtr GetVehicle() { return World.InCar && World.Car != null ? World.Car.Pointer : UIntPtr.Zero; }
    }

    public static class IVPlayerInfo
    {
        public static UIntPtr FindThePlayerPed() { return World.PlayerPed; }
    }
}

namespace IVSDKDotNet.Native
{
    public static class Natives
    {
        static IVVehicle Car(int handle) { return World.Car != null && World.Car.Handle == handle ? World.Car : null; }
        // Heading 0 faces +Y and turns anticlockwise, as in the game.
        static Vector3 Forward(IVVehicle c)
        {
            double h = c.Heading * Math.PI / 180;
            return new Vector3((float)-Math.Sin(h), (float)Math.Cos(h), 0f);
        }

        public static int GET_PLAYER_ID() { return 0; }
        public static int CONVERT_INT_TO_PLAYERINDEX(int id) { return id; }
        /// <summary>
        /// The player argument is ignored, so every player gives PlayerHandle here; the game gives
        /// the ped of the player asked for.
        /// </summary>
        public static void GET_PLAYER_CHAR(int player, out int ped) { ped = World.PlayerHandle; }
        /// <summary>
        /// In the game these follow the player's real state and the HUD setting. Here this native,
        /// the next three and IS_HUD_PREFERENCE_SWITCHED_ON always answer playing, not dead, in
        /// control and HUD on.
        /// </summary>
        public static bool IS_PLAYER_PLAYING(int player) { return true; }
        public static bool IS_PLAYER_DEAD(int player) { return false; }
        public static bool IS_CHAR_DEAD(int ped) { return false; }
        public static bool IS_PLAYER_CONTROL_ON(int player) { return true; }
        public static bool IS_PAUSE_MENU_ACTIVE() { return World.PauseMenu; }
        public static bool IS_SCREEN_FADED_OUT() { return World.FadedOut; }
        public static bool IS_HUD_PREFERENCE_SWITCHED_ON() { return true; }
        public static bool IS_CHAR_IN_ANY_CAR(int ped) { return World.InCar && World.Car != null; }
        public static void GET_CAR_CHAR_IS_USING(int ped, ref int car) { car = IS_CHAR_IN_ANY_CAR(ped) ? World.Car.Handle : 0; }

        public static void GET_CAR_SPEED(int car, ref float speed)
        {
            var c = Car(car);
            speed = c == null ? 0f : (float)Math.Sqrt(c.Speed * c.Speed + c.SideSpeed * c.SideSpeed);
        }

        public static void GET_CAR_SPEED_VECTOR(int car, ref Vector3 v, bool unknown)
        {
            var c = Car(car);
            if (c == null) { v = Vector3.Zero; return; }
            Vector3 f = Forward(c), right = new Vector3(f.Y, -f.X, 0f);
            v = f * c.Speed + right * c.SideSpeed;
        }

        public static void GET_CAR_FORWARD_VECTOR(int car, ref Vector3 v) { var c = Car(car); v = c == null ? Vector3.Zero : Forward(c); }
        public static void GET_CAR_HEADING(int car, out float heading) { heading = Car(car)?.Heading ?? 0f; }
        public static void GET_CAR_ROLL(int car, out float roll) { roll = Car(car)?.Roll ?? 0f; }
        public static void GET_CAR_HEALTH(int car, out uint health) { health = Car(car)?.Health ?? 0; }

        public static void FORCE_CAR_LIGHTS(int car, int mode) { var c = Car(car); if (c != null) c.LightsMode = mode; }
        public static bool IS_CAR_SIREN_ON(int car) { return Car(car)?.SirenOn ?? false; }
        public static void SWITCH_CAR_SIREN(int car, bool on) { var c = Car(car); if (c != null) c.SirenOn = on; }
        public static void SET_VEH_INTERIORLIGHT(int car, bool on) { var c = Car(car); if (c != null) c.InteriorLight = on; }
    }
}
