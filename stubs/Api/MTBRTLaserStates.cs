// Replacement of the maker's API assembly: the states of a laser and its beams, and the power
// states of a laser power switch.
namespace ZENLELIO.MTB.Api
{
    using System;

    /// <summary>
    /// State flags of a laser or beam. The bits are grouped: 0xF0000000 persists across state
    /// updates, 0x0FFFF000 means the laser radiates, 0x0000F0F0 that it warms up and 0x00F0F0F0
    /// that it settles. The Coherent lasers name the states MTB_LASER_*, with the same values.
    /// </summary>
    [Flags]
    public enum MTBRTLaserStates
    {
        None = 0,
        MTB_LASER_STATE_NONE = None,

        NotInstalled = 0x00000001,
        NotConnected = 0x00000002,
        NoCommunication = 0x00000004,
        MTB_LASER_ERR_COMM = NoCommunication,
        KeyLocked = 0x00000008,
        MTB_LASER_ERR_KEYLOCK = KeyLocked,
        Error = 0x00000100,
        MTB_LASER_ERR_FAULT = Error,
        Off = 0x00000200,
        MTB_LASER_STATE_LASER_OFF = Off,
        Warning = 0x00000400,
        HumidityWarning = 0x00000800,

        /// <summary>Warming up, not yet radiating.</summary>
        WarmingUp = 0x00000010,
        MTB_LASER_STATE_QUENCHED = WarmingUp,
        Initializing = 0x00000020,

        /// <summary>Radiating, still warming up.</summary>
        SwitchingOn = 0x00001000,
        MTB_LASER_STATE_MODE_LOCKED = SwitchingOn,

        On = 0x00010000,
        MTB_LASER_STATE_ON = On,
        MTB_LASER_STATE_WAIT_FOR_CPHC = 0x00020000,

        /// <summary>Radiating and settling.</summary>
        Tuning = 0x00100000,
        MTB_LASER_STATE_TUNING = Tuning,
        GddPositioning = 0x00200000,
        MTB_LASER_STATE_GDD_BUSY = GddPositioning,
        Busy = 0x00400000,
        MTB_LASER_STATE_SHUTTER_BUSY = Busy,
        Optimizing = 0x00800000,
        MTB_LASER_STATE_WAIT_FOR_PHC = Optimizing,

        ValidatedHardwareVersionMismatch = 0x10000000,
    }

    /// <summary>
    /// The power state a position of a laser power switch stands for.
    /// </summary>
    public enum MTBRTLaserPowerStates
    {
        Undefined = 0,
        Off,
        On,
    }
}
