// Replacement of the maker's API assembly: a laser, its beams and their features as the host
// sees them.
namespace ZENLELIO.MTB.Api
{
    using System;

    public delegate void MTBRTLaserOnOffChangedHandler(IMTBRTLaser laser, MTBOnOff onOff);

    public delegate void MTBRTLaserWarmingUpChangedHandler(IMTBRTLaser laser, bool isWarmingUp);

    public delegate void MTBRTLaserStateChangedHandler(IMTBRTLaserBeam beam, MTBRTLaserStates state);

    /// <summary>
    /// A current, settled or target value (position) of a component.
    /// </summary>
    public delegate void MTBRTPositionChangedHandler(IMTBComponent component, int position);

    public delegate void MTBRTRangeChangedHandler(IMTBComponent component, int minPosition, int maxPosition);

    public interface IMTBRTLaser : IMTBComponent
    {
        event MTBRTLaserOnOffChangedHandler MTBRTLaserOnOffChangedEvent;

        event MTBRTLaserWarmingUpChangedHandler MTBRTLaserWarmingUpChangedEvent;

        IMTBRTLaserBeam[] LaserBeams { get; }

        MTBOnOff GetOnOff();

        int GetLaserEnableTime();

        TimeSpan RemainingWarmUpTime { get; }

        DateTime WarmUpFinishTime { get; }
    }

    public interface IMTBRTLaserBeam : IMTBComponent
    {
        event MTBRTLaserStateChangedHandler MTBRTLaserStateChangedEvent;

        /// <summary>
        /// The configured wavelength (nm).
        /// </summary>
        double Wavelength { get; }

        MTBRTLaserStates State { get; }

        T GetFeature<T>() where T : class;
    }

    /// <summary>
    /// A position of a changer.
    /// </summary>
    public interface IMTBChangerElement
    {
        int Position { get; }

        string Name { get; }
    }

    /// <summary>
    /// A changer position that stands for a laser power state.
    /// </summary>
    public interface IMTBRTLaserPowerState
    {
        MTBRTLaserPowerStates State { get; }
    }

    /// <summary>
    /// A feature of a laser or beam with a value (position), its target and its settling.
    /// </summary>
    public interface IMTBRTLaserFeature : IMTBComponent
    {
        event MTBRTPositionChangedHandler PositionChangedEvent;

        event MTBRTPositionChangedHandler PositionSettledEvent;

        event MTBRTPositionChangedHandler TargetPositionChangedEvent;

        int GetPosition();

        bool SetPosition(int position, MTBCmdSetModes mode, int timeout);
    }

    /// <summary>
    /// A laser feature with positions MinPosition..MaxPosition, each an element.
    /// </summary>
    public interface IMTBRTLaserChanger : IMTBRTLaserFeature
    {
        int MinPosition { get; }

        int MaxPosition { get; }

        int GetElementCount();

        IMTBChangerElement GetElement(int index);
    }

    public interface IMTBRTLaserBeamOnOff : IMTBRTLaserChanger
    {
    }

    public interface IMTBRTLaserTunableBeamShutter : IMTBRTLaserChanger
    {
    }

    public interface IMTBRTLaserOptimization : IMTBRTLaserChanger
    {
    }

    public interface IMTBRTLaserPowerSwitch : IMTBRTLaserChanger
    {
        MTBRTLaserPowerStates GetDefaultPowerStateForShutdown();

        MTBRTLaserPowerStates[] GetValidPowerStatesForShutdown();
    }

    public interface IMTBRTLaserWavelengthTuner : IMTBRTLaserFeature
    {
        bool GetWavelengthLimits(out int minWavelength, out int maxWavelength);
    }

    public interface IMTBRTLaserOutputPower : IMTBRTLaserFeature
    {
    }

    public interface IMTBRTLaserPumpPower : IMTBRTLaserFeature
    {
    }

    public interface IMTBRTLaserWarmupProgress : IMTBRTLaserFeature
    {
    }

    public interface IMTBRTLaserGddPrecompensation : IMTBRTLaserFeature
    {
        event MTBRTRangeChangedHandler RangeChangedEvent;

        int MinPosition { get; }

        int MaxPosition { get; }

        /// <summary>
        /// Stores the current position as the calibrated one for the current wavelength.
        /// </summary>
        bool StoreCurrentPosition();

        bool ResetPositionTableToDefault();
    }
}
