/*
 * Drives a Spectra Physics MaiTai laser through text commands and keeps a bit-flag picture of it.
 * The polling pass, UpdateLaserStatus, reads *STB?. It folds the status bits, warm-up progress,
 * shutter and dither into m_State and then publishes laser and beam states through OnStateChanged.
 * API writes such as WriteInternalChangerPosition, WriteOnOffForBeam and
 * WriteInternalOptimizationForBeam only set request flags or requested values under
 * m_LockProperties and then call DoJob. The ControlLaserOnOff, ControlShutters and
 * ControlInternalOptimization overrides turn those requests into commands, one step per pass where
 * they must wait. Shutter and dither come from SHUT?/PDITHER? polls until *STB? has once reported
 * the shutter or servo bit; from then on they come from the status bits.
 */
using System;
using log4net;

namespace ZENLELIO.MTB.MicControl
{
    using System.Xml;

    using ZENLELIO.MTB.Api;

    using Timer = System.Timers.Timer;

    /// <summary>
    /// Spectra Physics MaiTai NLO laser RT-control implementation.
    /// </summary>
    public class MTBRTCtrlLaserNLO_SpectraMaiTai : MTBRTCtrlLaserNLO_SpectraBase
    {
        /// <summary>
        /// Changer ID 0 stands for laser power. GetUniqueIDForInternalChanger returns it for names
        /// containing "power", and ReadInternalChangerPosition reports it as 1 while any
        /// Mask_PowerOn bit is set in m_State.
        /// </summary>
        private const int InternalChangerID_PowerOnOff = 0;

        /// <summary>
        /// Internal changer ID 1 is the shutter.
        /// </summary>
        private const int InternalChangerID_Shutter = 1;
        
        private static readonly ILog log = LogManager.GetLogger(
            System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Guards m_State, m_PumpPower, m_ShutterState and m_PumpDither. Methods copy what they
        /// need under this lock and send commands or raise events after leaving it. Some paths take
        /// it again while already holding it, which works because C# Monitor locks are reentrant.
        /// </summary>
        private readonly object m_LockProperties = new object();

        /// <summary>
        /// Last reading of READ:PLAS:POW? as a double. ReadPumpPowerForBeam and OnPumpPowerChanged
        /// publish it multiplied by 1000 and truncated, so 1.2345 becomes 1234.
        /// </summary>
        private double m_PumpPower;

        /// <summary>
        /// Requested and current shutter position, limited to 0 (closed) and 1 (open). SetShutter
        /// writes the requested value. Either the SHUT? poll or the shutter bit of *STB? writes the
        /// current value.
        /// </summary>
        private HardwarePropertyForceKeepValue m_ShutterState;

        /// <summary>
        /// Requested and current pump dither state, limited to 0 and 1. It is exposed as the
        /// internal optimization of beam 0 and is read from PDITHER? or from the servo bit of
        /// *STB?.
        /// </summary>
        private HardwarePropertyWithPolling m_PumpDither;

        /// <summary>
        /// Combined flag state. The bits below Mask_Requests mirror hardware and are replaced on
        /// every poll by SetInternalLaserState. The Mask_Requests bits hold pending power-on steps
        /// and the on/off wish, and they survive polls.
        /// </summary>
        private InternalState m_State;

        /// <summary>
        /// Starts false and becomes true the first time *STB? shows the shutter or servo bit.
        /// Nothing in this class clears it again, so one such report switches shutter and dither
        /// reading from polling to status bits for the rest of the object's life.
        /// </summary>
        private bool m_IsNewMaiTai;

        #region Control class definition

        /// <summary>
        /// Starts with no known state and no pump power. Both shutter and dither are limited to the
        /// range 0..1, so every requested or current value is treated as a two-position switch.
        /// </summary>
        public MTBRTCtrlLaserNLO_SpectraMaiTai(MTBCtrlDevice device)
            : base(device)
        {
            m_IsNewMaiTai = false;

            m_State = InternalState.Unknown;
            m_PumpPower = 0.0;

            m_ShutterState = new HardwarePropertyForceKeepValue();
            m_ShutterState.Min = 0;
            m_ShutterState.Max = 1;
            m_ShutterState.TimeToIdle = 1;

            m_PumpDither = new HardwarePropertyWithPolling();
            m_PumpDither.Min = 0;
            m_PumpDither.Max = 1;
        }
        #endregion

        #region Laser states

        /// <summary>
        /// Bit layout: the low nibble holds errors, the next nibble warnings, 0x100–0x400 the
        /// warm-up phase, 0x1000–0x2000 the output, 0x100000–0x400000 ongoing activities, and the
        /// top byte holds requests. WarmupTuning, PowerShouldBeOn and PowerShouldBeOff all lie in
        /// the top byte, so polling does not wipe them.
        /// </summary>
        [Flags]
        private enum InternalState : uint
        {
            Unknown = 0x00000000,

            NoCommunication = 0x00000001,
            KeyLocked = 0x00000002,
            Fault = 0x00000004,

            HumidityWarning = 0x00000010,
            Warning = 0x00000020,

            Sleeping = 0x00000100,
            WarmingUp = 0x00000200,
            WarmedUp = 0x00000400,

            Emission = 0x00001000,
            Pulsing = 0x00002000,

            Tuning = 0x00100000,
            GDDPositioning = 0x00200000,
            Busy = 0x00400000,

            PendingWakeupCommand = 0x01000000,
            PendingInitialWavelength = 0x02000000,
            PendingPowerOnCommand = 0x04000000,

            WarmupTuning = 0x08000000,

            PowerShouldBeOn = 0x10000000,
            PowerShouldBeOff = 0x20000000,

            // Masks
            Mask_ErrorState = 0x0000000F,
            Mask_WarningState = 0x000000F0,
            /// <summary>
            /// Counts as powered when warming up, warmed up, emitting, pulsing or tuning for
            /// power-on. WarmupTuning is a request bit, so a pending warm-up tune alone makes the
            /// power changer read 1.
            /// </summary>
            Mask_PowerOn = (WarmingUp | WarmedUp | Emission | Pulsing | WarmupTuning),
            /// <summary>
            /// Only these bits are kept by SetInternalLaserState, and only these can be cleared by
            /// RemoveInternalLaserRequest. Hardware bits cannot be removed through that method.
            /// </summary>
            Mask_Requests = 0xFF000000
         };

        /// <summary>
        /// Set of seen status bits.
        /// </summary>
        /// <remarks>
        /// The status is read via the query <c>*STB?</c>. The commands reports the status as
        /// sum of the individual bits.
        /// </remarks>
        [Flags]
        private enum MaiTaiState : uint
        {
            /// <summary>
            /// Emission: The MaiTai laser is in any of the emission states.
            /// </summary>
            /// <remarks>
            /// If the bit is set, <see cref="InternalState.Pulsing"/> must be cleared.
            /// </remarks>
            emission = 0x00000001,

            /// <summary>
            /// The MaiTai laser is pulsing.
            /// </summary>
            pulsing = 0x00000002,

            /// <summary>
            /// Shutter 1 is open.
            /// </summary>
            shutter = 0x00000004,

            /// <summary>
            /// One or more warning exist. The System Error Number Query can determine which warnings have occurred.
            /// </summary>
            warning = 0x00000008,

            /// <summary>
            /// One or more fault codes exist. The System Error Number Query can determine which faults have occurred.
            /// </summary>
            fault = 0x00000010,

            /// <summary>
            /// The MaiTai laser is optimizing.
            /// </summary>
            servo = 0x00000020,

            /// <summary>
            /// The last command is still being processed.
            /// </summary>
            busy = 0x00000040,

            /// <summary>
            /// Humidity warning: For alerts purpose only and does not effect the operation of the laser.
            /// </summary>
            humidity = 0x00000080,
        }

        /// <summary>
        /// Translates the internal state into the laser and beam states and publishes them.
        /// </summary>
        /// <param name="state">The new internal state.</param>
        private void OnStateChanged(InternalState state)
        {
            // The checks run in priority order: error bits first, then the absence of a power-on
            // request, then the not-yet-pulsing phases, and finally the pulsing case. Warning bits
            // are added afterwards. Both values start at 0 and are overwritten by exactly one
            // branch in each named case.
            MTBRTLaserStates laserState = 0;
            MTBRTLaserStates beamState = 0;

            // NoCommunication wins over KeyLocked, and KeyLocked wins over Fault. In each error
            // case the laser and the beam show the same state, whatever the power request is.
            if ((state & InternalState.Mask_ErrorState) != 0)
            {
                if ((state & InternalState.NoCommunication) != 0)
                {
                    beamState = laserState = MTBRTLaserStates.NoCommunication;
                }
                else if ((state & InternalState.KeyLocked) != 0)
                {
                    beamState = laserState = MTBRTLaserStates.KeyLocked;
                }
                else if ((state & InternalState.Fault) != 0)
                {
                    beamState = laserState = MTBRTLaserStates.Error;
                }
            }
            else if ((state & InternalState.PowerShouldBeOn) == 0)
            {
                // Without PowerShouldBeOn both states read Off, even if the hardware is still
                // pulsing, for example after LaserOff or before any power-on request.
                beamState = laserState = MTBRTLaserStates.Off;
            }
            else if ((state & InternalState.Pulsing) == 0)
            {
                // The order decides between overlapping flags. WarmedUp|WarmupTuning|Emission
                // reports Initializing because WarmupTuning is tested before Emission. WarmedUp
                // alone with PendingInitialWavelength also reports Initializing. Anything else
                // that is not pulsing reports SwitchingOn.
                if ((state & (InternalState.Sleeping | InternalState.WarmingUp)) != 0)
                {
                    beamState = laserState = MTBRTLaserStates.WarmingUp;
                }
                else if ((state & InternalState.WarmupTuning) != 0)
                {
                    beamState = laserState = MTBRTLaserStates.Initializing;
                }
                else if ((state & InternalState.Emission) != 0)
                {
                    beamState = laserState = MTBRTLaserStates.SwitchingOn;
                }
                else if ((state & InternalState.PendingInitialWavelength) != 0)
                {
                    beamState = laserState = MTBRTLaserStates.Initializing;
                }
                else
                {
                    beamState = laserState = MTBRTLaserStates.SwitchingOn;
                }
            }
            else
            {
                // The laser is On once pulsing. The beam state is refined from shutter and
                // activity flags, which are read in one locked snapshot so that shutter value and
                // busy flags belong together.
                laserState = MTBRTLaserStates.On;

                int shutterValue = 0;
                bool shutterBusy = false;
                bool ditherBusy = false;

                lock (m_LockProperties)
                {
                    shutterValue = m_ShutterState.Value;
                    shutterBusy = m_ShutterState.IsBusy;
                    ditherBusy = m_PumpDither.IsBusy;
                }

                // A closed shutter hides every other activity: a pulsing laser that is tuning but
                // has the shutter at 0 shows the beam as Off. A busy shutter comes next, then
                // tuning, GDD positioning, dither and generic busy.
                if (shutterValue == 0)
                {
                    beamState = MTBRTLaserStates.Off;
                }
                else if (shutterBusy)
                {
                    beamState = MTBRTLaserStates.Busy;
                }
                else if ((state & InternalState.Tuning) != 0)
                {
                    beamState = MTBRTLaserStates.Tuning;
                }
                else if ((state & InternalState.GDDPositioning) != 0)
                {
                    beamState = MTBRTLaserStates.GddPositioning;
                }
                else if (ditherBusy)
                {
                    beamState = MTBRTLaserStates.Optimizing;
                }
                else if ((state & InternalState.Busy) != 0)
                {
                    beamState = MTBRTLaserStates.Busy;
                }
                else
                {
                    beamState = MTBRTLaserStates.On;
                }
            }

            // Warnings are OR'ed into the laser state only, on top of whatever main state was
            // chosen, including error states. The beam state never carries them.
            if ((state & InternalState.HumidityWarning) != 0)
            {
                laserState |= MTBRTLaserStates.HumidityWarning;
            }

            if ((state & InternalState.Warning) != 0)
            {
                laserState |= MTBRTLaserStates.Warning;
            }

            // Both states are handed on each time this runs. The existing note in
            // SetInternalLaserState says listeners are notified only when a state really changes.
            SetLaserState(laserState);
            SetLaserStateForBeam(0, beamState);
        }

        /// <summary>
        /// Replaces the hardware part of the internal state, keeping the pending requests.
        /// </summary>
        /// <param name="state">The new hardware state.</param>
        private void SetInternalLaserState(InternalState state)
        {
            InternalState oldState = InternalState.Unknown;
            InternalState newState = InternalState.Unknown;

            lock (m_LockProperties)
            {
                oldState = m_State;

                // Example: m_State = PowerShouldBeOn|Emission (0x10001000) and state = Pulsing
                // (0x2000) give 0x10002000. Emission is dropped, the request stays. Request bits
                // inside state are OR'ed in too, which ControlLaserOnOff uses to add WarmupTuning.
                m_State = (m_State & InternalState.Mask_Requests) | state;

                newState = m_State;
            }

            // Only the debug log depends on a change.
            if (oldState != newState)
            {
                if (log.IsDebugEnabled == true)
                {
                    log.DebugFormat("{0}: Internal status: 0x{1:X4}.", ID, (uint)newState);
                }
            }

            // Also without a change here: the beam state follows the shutter and dither, which
            // settle between passes. Listeners are notified only on a real change of the states.
            OnStateChanged(newState);
        }

        /// <summary>
        /// Removes the given requests from the internal state.
        /// </summary>
        /// <param name="state">The requests to remove.</param>
        private void RemoveInternalLaserRequest(InternalState state)
        {
            InternalState oldState = InternalState.Unknown;
            InternalState newState = InternalState.Unknown;

            lock (m_LockProperties)
            {
                oldState = m_State;

                // Masking the argument keeps hardware bits out. Passing
                // WarmedUp|PendingWakeupCommand clears only PendingWakeupCommand (0x01000000).
                m_State &= ~(state & InternalState.Mask_Requests);

                newState = m_State;
            }

            // Unlike SetInternalLaserState, this republishes only when a request bit actually went
            // away.
            if (oldState != newState)
            {
                if (log.IsDebugEnabled == true)
                {
                    log.DebugFormat("{0}: Internal status: 0x{1:X4}.", ID, (uint)newState);
                }

                OnStateChanged(newState);
            }
        }
        #endregion

        #region Properties & callbacks for polling

        /// <summary>
        /// Collects the raw hardware states and updates the internal state.
        /// </summary>
        /// <returns><see langword="true"/> If reading from hardware was successful, otherwise <see langword="false"/>.</returns>
        private bool ReadLaserStateFromHardware()
        {
            // Offline, nothing is queried and m_State keeps whatever it had, while the pass still
            // counts as successful.
            if (IsOffline)
            {
                return true;
            }

            InternalState oldState = InternalState.Unknown;
            int oldChangerPos = 0;

            // The old power changer position is captured before the poll so it can be compared
            // with the new one at the end. ReadInternalChangerPosition takes this same lock again,
            // which the reentrant lock allows.
            lock (m_LockProperties)
            {
                oldState = m_State;
                oldChangerPos = ReadInternalChangerPosition(InternalChangerID_PowerOnOff);
            }

            // -1 marks a failure. It stays there when *STB? gets no answer or cannot be parsed,
            // and any negative parsed value ends on the same path.
            int statusCode = -1;
            string answer = string.Empty;

            if (m_Communication.SendCommandAndWaitForAnswer("*STB?", out answer))
            {
                try
                {
                    statusCode = IntegerFromAnswer(answer);
                }
                catch
                {
                    log.ErrorFormat("{0}: Failed to determine status, wrong response format.", ID);
                }
            }
            else if ((oldState & InternalState.NoCommunication) == 0)
            {
                // This is logged only on the transition into lost communication. Later failed
                // polls stay quiet while the NoCommunication bit is already set. A parse failure,
                // by contrast, logs on every poll.
                log.ErrorFormat("{0}: Failed to determine status, no response from laser.", ID);
            }

            // NoCommunication becomes the only hardware bit while the request bits stay, so a
            // pending power-on resumes once the laser answers again. Returning false here also
            // skips the power changer event check at the end.
            if (statusCode < 0)
            {
                // We have no communication with the laser
                SetInternalLaserState(InternalState.NoCommunication);

                return false;
            }

            // On the fault bit the error number is fetched. Code 119 becomes KeyLocked, and
            // anything else, a parse failure or a missing answer becomes Fault. Both branches
            // return early and skip the power changer check below.
            if ((statusCode & (uint)MaiTaiState.fault) != 0)
            {
                if (m_Communication.SendCommandAndWaitForAnswer("SYST:ERR?", out answer))
                {
                    try
                    {
                        int errorCode = IntegerFromAnswer(answer);
                        
                        log.InfoFormat("{0}: MaiTai reports error: {1}.", ID, errorCode);

                        if (errorCode == 119)
                        {
                            SetInternalLaserState(InternalState.KeyLocked);

                            return true;
                        }
                    }
                    catch
                    {
                        log.ErrorFormat("{0}: Failed to determine error code, wrong response format.", ID);
                    }
                }

                SetInternalLaserState(InternalState.Fault);

                return true;
            }
            else
            {
                // Without a fault, the new hardware state is built from scratch, so bits from the
                // previous poll do not linger.
                InternalState newState = InternalState.Unknown;

                if ((statusCode & (uint)MaiTaiState.warning) != 0)
                {
                    newState |= InternalState.Warning;
                }

                if ((statusCode & (uint)MaiTaiState.humidity) != 0)
                {
                    newState |= InternalState.HumidityWarning;
                }

                // Warm-up is re-read while the laser is neither emitting nor pulsing, or while the
                // last known progress is below 100. A laser already emitting at 100 % is marked
                // WarmedUp without a query. Progress 0 gives Sleeping, 100 gives WarmedUp, and 45
                // gives WarmingUp.
                if ((statusCode & ((uint)MaiTaiState.emission | (uint)MaiTaiState.pulsing)) == 0 || ReadWarmupProgress() < 100)
                {
                    // If the warm-up query fails, no warm-up bit is set for this pass, so
                    // ControlLaserOnOff keeps waiting for WarmedUp.
                    if (ReadWarmupFromHardware() == true)
                    {
                        int warmupProgress = ReadWarmupProgress();

                        if (warmupProgress == 0)
                        {
                            newState |= InternalState.Sleeping;
                        }
                        else
                        {
                            if (warmupProgress == 100)
                            {
                                newState |= InternalState.WarmedUp;
                            }
                            else
                            {
                                newState |= InternalState.WarmingUp;
                            }
                        }
                    }
                }
                else
                {
                    newState |= InternalState.WarmedUp;
                }

                // Pulsing and Emission are exclusive here, with pulsing taking precedence, as the
                // remark on MaiTaiState.emission asks.
                if ((statusCode & (uint)MaiTaiState.pulsing) != 0)
                {
                    newState |= InternalState.Pulsing;
                }
                else if ((statusCode & (uint)MaiTaiState.emission) != 0)
                {
                    newState |= InternalState.Emission;
                }

                // The first status word with shutter or servo set latches m_IsNewMaiTai.
                if ((statusCode & ((uint)MaiTaiState.shutter | (uint)MaiTaiState.servo)) != 0)
                {
                    m_IsNewMaiTai = true;
                }

                // The polls update the shutter and dither current values and raise their change
                // and settle events before the state is rebuilt, so OnStateChanged sees fresh
                // shutter and dither busy flags.
                if (m_IsNewMaiTai == false)
                {
                    // Old MaiTai: Update via polling...

                    ReadShutterFromHardware();
                    ReadPumpDitherFromHardware();
                }
                else
                {
                    // New MaiTai: Shutter and status via async reports

                    m_ShutterState.CurrentValue = (statusCode & (uint)MaiTaiState.shutter) == 0 ? 0 : 1;
                    // The shutter bit is taken as position 1 or 0, and the check raises beam and
                    // changer events if the value changed or settled.
                    CheckShutterState();

                    // The servo bit is taken as dither state 1 or 0 and reported as internal
                    // optimization of beam 0.
                    m_PumpDither.CurrentValue = (statusCode & (uint)MaiTaiState.servo) == 0 ? 0 : 1;
                    CheckPumpDitherState();
                }

                // Tuning and GDD positioning come from base-class state rather than from the
                // status word, and they feed the beam state and the shorter UpdateInterval.
                if (IsTuning())
                {
                    newState |= InternalState.Tuning;
                }

                if (IsGddPositioning())
                {
                    newState |= InternalState.GDDPositioning;
                }

                // The busy bit also blocks CanSetGddPosition.
                if ((statusCode & (uint)MaiTaiState.busy) != 0)
                {
                    newState |= InternalState.Busy;
                }

                // A single SetInternalLaserState call applies all gathered bits at once, so
                // listeners never see a half-built state.
                SetInternalLaserState(newState);
            }

            // The position is derived from the new m_State. When the power changer crossed between
            // 0 and 1, Changed and Settled are raised together, because the position follows the
            // laser's own report rather than a commanded move.
            int newChangerPos = ReadInternalChangerPosition(InternalChangerID_PowerOnOff);

            if (oldChangerPos != newChangerPos)
            {
                OnInternalChangerPositionChanged(InternalChangerID_PowerOnOff, newChangerPos);

                OnInternalChangerPositionSettled(InternalChangerID_PowerOnOff, newChangerPos);
            }

            return true;
        }

        /// <summary>
        /// Reads the pump power and publishes it only when it differs exactly from the cached
        /// value. A failed send or parse returns false and leaves the cache untouched. Example: a
        /// reply parsed as 10.5 stores 10.5 and raises OnPumpPowerChanged(0, 10500).
        /// </summary>
        private bool ReadPumpPowerFromHardware()
        {
            if (IsOffline)
            {
                return true;
            }

            string answer = string.Empty;

            if (m_Communication.SendCommandAndWaitForAnswer("READ:PLAS:POW?", out answer) == false)
            {
                return false;
            }

            double powerValue = 0.0;

            try
            {
                powerValue = DoubleFromAnswer(answer);
            }
            catch
            {
                log.ErrorFormat("{0}: Failed to determine pump power, wrong response format.", ID);

                return false;
            }

            bool changed = false;

            lock (m_LockProperties)
            {
                if (m_PumpPower != powerValue)
                {
                    changed = true;
                }

                m_PumpPower = powerValue;
            }

            if (changed == true)
            {
                OnPumpPowerChanged(0, (int)(powerValue * 1000.0));
            }

            return true;
        }

        /// <summary>
        /// Updates the current shutter state and emits change events.
        /// </summary>
        private void CheckShutterState()
        {
            // The shutter appears both as beam 0 on/off and as internal changer 1, so each change
            // or settle event is raised for both. The flags are copied under the lock and the
            // events are raised outside it.
            bool changed = false;
            bool settled = false;
            int state = 0;

            lock (m_LockProperties)
            {
                state = m_ShutterState.CurrentValue;
                changed = m_ShutterState.IsChanged;
                settled = m_ShutterState.IsSettled;
            }

            if (changed == true)
            {
                OnBeamOnOffChanged(0, state);

                OnInternalChangerPositionChanged(InternalChangerID_Shutter, state);
            }

            if (settled == true)
            {
                OnBeamOnOffSettled(0, state);

                OnInternalChangerPositionSettled(InternalChangerID_Shutter, state);
            }
        }

        /// <summary>
        /// Updates the current shutter state from controller.
        /// </summary>
        /// <returns>A value indicating success.</returns>
        private bool ReadShutterFromHardware()
        {
            // The SHUT? reply becomes the current shutter value, followed by the event check. This
            // path is used for units without the status-word shutter bit and by
            // WaitForShuttersClosed.
            if (IsOffline)
            {
                return true;
            }

            string answer = string.Empty;

            if (m_Communication.SendCommandAndWaitForAnswer("SHUT?", out answer) == false)
            {
                return false;
            }

            int shutterPosition = 0;

            try
            {
                shutterPosition = IntegerFromAnswer(answer);
            }
            catch
            {
                log.ErrorFormat("{0}: Failed to determine shutter state, wrong response format.", ID);

                return false;
            }

            lock (m_LockProperties)
            {
                m_ShutterState.CurrentValue = shutterPosition;
            }

            CheckShutterState();

            return true;
        }

        /// <summary>
        /// Sets the requested shutter state.
        /// </summary>
        /// <param name="open">The requested shutter state.</param>
        private void SetShutter(bool open)
        {
            // Only the wish is recorded. Closing is written at once when MustMove says a move is
            // pending. Opening is left to ControlShutters, which waits until CanOpenShutter allows
            // it, so an open request before pulsing simply stays pending.
            bool closeNow = false;

            lock (m_LockProperties)
            {
                m_ShutterState.RequestedValue = open ? 1 : 0;

                closeNow = (open == false) && m_ShutterState.MustMove;
            }

            if (closeNow == true)
            {
                WriteShutterToHardware();
            }
        }

        /// <summary>
        /// Tries to change the shutter state to the requested value.
        /// </summary>
        /// <returns><see langword="true"/> If writing to hardware succeeded, otherwise <see langword="false"/>.</returns>
        /// <remarks>
        /// The shutter change is started but not checked, because the shutter mechanics is slow.
        /// </remarks>
        private bool WriteShutterToHardware()
        {
            // With no pending move this is a successful no-op. The return inside the lock releases
            // it, as every exit from a C# lock block does.
            int requestedShutterState = 0;
            string command;

            lock (m_LockProperties)
            {
                if (m_ShutterState.MustMove == false)
                {
                    return true;
                }

                requestedShutterState = m_ShutterState.RequestedValue;
            }

            // Example: a requested value of 1 sends "SHUT 1".
            command = string.Format("SHUT {0:D}", requestedShutterState);

            if (log.IsDebugEnabled)
            {
                log.DebugFormat("{0}: Set shutter: {1:D}", ID, requestedShutterState);
            }

            if (m_Communication.SendCommand(command) == false)
            {
                log.ErrorFormat("{0}: Failed to set shutter to {1:D}.", ID, requestedShutterState);

                return false;
            }

            // Start is called only after the command went out. A failed send leaves MustMove
            // pending, so ControlShutters or WaitForShuttersClosed will try again.
            lock (m_LockProperties)
            {
                m_ShutterState.Start();
            }

            return true;
        }


        /// <summary>
        /// Updates the current pump dith state and emits change events.
        /// </summary>
        private void CheckPumpDitherState()
        {
            // The initial true is overwritten under the lock before it is used, so events depend
            // only on the dither property's own flags.
            bool changed = true;
            bool settled = false;
            int state = 0;

            lock (m_LockProperties)
            {
                state = m_PumpDither.CurrentValue;

                changed = m_PumpDither.IsChanged;
                settled = m_PumpDither.IsSettled;
            }

            if (changed == true)
            {
                OnInternalOptimizationChanged(0, state);
            }

            if (settled == true)
            {
                OnInternalOptimizationSettled(0, state);
            }
        }

        /// <summary>
        /// Updates the current pump dith state from controller.
        /// </summary>
        /// <returns>A value indicating success.</returns>
        private bool ReadPumpDitherFromHardware()
        {
            // PDITHER? is polled only for units without the servo status bit. A failed send or
            // parse returns false and keeps the previous current value.
            if (IsOffline)
            {
                return true;
            }

            string answer = string.Empty;

            if (m_Communication.SendCommandAndWaitForAnswer("PDITHER?", out answer) == false)
            {
                return false;
            }

            int dithState = 0;

            try
            {
                dithState = IntegerFromAnswer(answer);
            }
            catch
            {
                log.ErrorFormat("{0}: Failed to determine pump dither state, wrong response format.", ID);

                return false;
            }

            lock (m_LockProperties)
            {
                m_PumpDither.CurrentValue = dithState;
            }

            CheckPumpDitherState();

            return true;
        }

        /// <summary>
        /// Tries to change the dith state to the requested value.
        /// </summary>
        /// <returns><see langword="true"/> If writing to hardware succeeded, otherwise <see langword="false"/>.</returns>
        private bool WritePumpDitherToHardware()
        {
            // This mirrors WriteShutterToHardware: no-op when nothing is pending, "PDITHER n" on
            // the wire, and Start only after a successful send. ControlInternalOptimization
            // decides when this may run.
            if (IsOffline)
            {
                return true;
            }

            int requestedDithState = 0;
            string command;

            lock (m_LockProperties)
            {
                if (m_PumpDither.MustMove == false)
                {
                    return true;
                }

                requestedDithState = m_PumpDither.RequestedValue;
            }

            command = string.Format("PDITHER {0:D}", requestedDithState);

            if (log.IsDebugEnabled)
            {
                log.DebugFormat("{0}: Set pump dither: {1:D}", ID, requestedDithState);
            }

            if (m_Communication.SendCommand(command) == false)
            {
                log.ErrorFormat("{0}: Failed to set pump dither to {1:D}.", ID, requestedDithState);

                return false;
            }

            lock (m_LockProperties)
            {
                m_PumpDither.Start();
            }

            return true;
        }
        #endregion

        #region Laser control

        /// <summary>
        /// Switch the laser power on.
        /// </summary>
        private void LaserPowerOn()
        {
            // This only sets flags, and ControlLaserOnOff performs the steps. If the laser is not
            // pulsing, three pending steps are queued: wake-up, initial wavelength and the
            // power-on command. If it is already pulsing, only the on/off wish flips.
            InternalState oldState = InternalState.Unknown;
            InternalState newState = InternalState.Unknown;

            lock (m_LockProperties)
            {
                // Get original state
                oldState = m_State;

                // Clear the power off request
                m_State &= ~InternalState.PowerShouldBeOff;

                if ((m_State & InternalState.Pulsing) == 0)
                {
                    // The laser is completely off switch it on
                    m_State |= (InternalState.PendingWakeupCommand | InternalState.PendingInitialWavelength | InternalState.PendingPowerOnCommand);
                }

                // Mark that it is desired to switch the power on
                m_State |= InternalState.PowerShouldBeOn;

                // Copy new state
                newState = m_State;
            }

            if (oldState != newState)
            {
                if (log.IsDebugEnabled == true)
                {
                    log.DebugFormat("{0}: Internal status: 0x{1:X4}.", ID, (uint)newState);
                }

                OnStateChanged(newState);

                // The power changer target is announced only when no power bit was set before. A
                // second power-on request while warming up raises no new target event.
                if ((oldState & InternalState.Mask_PowerOn) == 0)
                {
                    OnInternalChangerPositionTargetChanged(InternalChangerID_PowerOnOff, 1);
                }
            }
        }

        /// <summary>
        /// Switch the laser power OFF.
        /// </summary>
        private void LaserPowerOff()
        {
            // Shutters are closed before the flags change. PowerShouldBeOff makes
            // ControlLaserOnOff send OFF while the laser still shows emission or pulsing.
            CloseAllShutters();

            InternalState oldState = InternalState.Unknown;
            InternalState newState = InternalState.Unknown;

            lock (m_LockProperties)
            {
                // Get original state
                oldState = m_State;

                // Clear all pending power on steps
                m_State &= ~(InternalState.PendingWakeupCommand | InternalState.PendingInitialWavelength | InternalState.PendingPowerOnCommand | InternalState.WarmupTuning);

                // Clear the power on request
                m_State &= ~InternalState.PowerShouldBeOn;

                // Mark that it is desired to switch the power off
                m_State |= InternalState.PowerShouldBeOff;

                // Copy new state
                newState = m_State;
            }

            if (oldState != newState)
            {
                if (log.IsDebugEnabled == true)
                {
                    log.DebugFormat("{0}: Internal status: 0x{1:X4}.", ID, (uint)newState);
                }

                OnStateChanged(newState);
            }
        }

        /// <summary>
        /// Closes all shutters.
        /// </summary>
        protected override void CloseAllShutters()
        {
            // Uses the shutter's Value. When it is already 0 nothing happens and no target events
            // are raised. Otherwise listeners see the target 0 for both the shutter changer and
            // beam 0, and SetShutter(false) writes the close at once.
            if (m_ShutterState.Value != 0)
            {
                OnInternalChangerPositionTargetChanged(InternalChangerID_Shutter, 0);
                OnBeamOnOffTargetChanged(0, 0);

                SetShutter(false);
            }
        }
        #endregion

        #region External readings

        /// <summary>
        /// Determines the ID of the specified beam.
        /// </summary>
        /// <returns>The beam ID.</returns>
        protected override int GetUniqueIDForBeam(string beamName)
        {
            return 0; // MaiTai has one single beam, no matter what name
        }

        /// <summary>
        /// The match is a case-insensitive substring test, and "power" is tested first.
        /// "PowerShutter" therefore yields 0, and a name with neither word yields -1. A null name
        /// throws from ToLower.
        /// </summary>
        protected override int GetUniqueIDForInternalChanger(string changerName)
        {
            var lower = changerName.ToLower();
            return lower.Contains("power") ? InternalChangerID_PowerOnOff : lower.Contains("shutter") ? InternalChangerID_Shutter : -1;
        }

        /// <summary>
        /// HasGDD chooses between the two calibration classes, so the GDD unit must be set (by
        /// InitFromXML) before this runs for the choice to reflect it.
        /// </summary>
        protected override void CreateCalibrationData()
        {
            if (this.HasGDD)
            {
                this.m_CalibrationData = new MTBRTLaserCalibration_SpectraMaiTaiDeepSee();
            }
            else
            {
                this.m_CalibrationData = new MTBRTLaserCalibration_SpectraMaiTai();
            }
        }

        /// <summary>
        /// Accept configuration from XML.
        /// </summary>
        /// <param name="node">XML description.</param>
        /// <param name="toCompare">Save configuraion before replaceing it by the new one.</param>
        /// <remarks>The function extracts the parameters that are necessary for the laser control.</remarks>
        public override void InitFromXML(XmlNode node, MTBCtrlIdent toCompare)
        {
            // A null node returns before base.InitFromXML, so nothing is configured. toCompare,
            // when given, must be a MTBRTCtrlLaserNLO_SpectraMaiTai, otherwise the cast below
            // throws outside the try block.
            if (node == null)
            {
                return;
            }

            if (log.IsDebugEnabled)
            {
                log.Debug("InitFromXML - MTBRTCtrlLaserNLO_SpectraMaiTai");
            }

            base.InitFromXML(node, toCompare);

            MTBRTCtrlLaserNLO_SpectraMaiTai oldLaser = null;

            if (toCompare != null)
            {
                oldLaser = (MTBRTCtrlLaserNLO_SpectraMaiTai)toCompare;
            }

            try
            {
                bool hasGddUnit = false;
                XmlNode gddNode = node["GddUnit"];

                // Only a GddUnit element whose text parses as true installs the GDD unit, which
                // shares this laser's communication and ID. A missing element, unparsable text or
                // false leaves the current GDD setting alone.
                if (gddNode != null && bool.TryParse(gddNode.InnerText, out hasGddUnit))
                {
                    if (hasGddUnit == true)
                    {
                        this.SetGddUnit(new SpectraDeepSeeUnitControl_MaiTai(this.m_Communication, this.ID));
                    }
                }
            }
            catch (Exception e)
            {
                // Any exception while reading the GDD element is wrapped in an MTBException
                // carrying the laser's name.
                throw new MTBException(
                    MTBResource.Instance.GetResString("errConfigFile"), MTBExceptionCode.Err_RuntimeEnv_XmlExc, e, new object[] { "NLO Laser \"" + this.Name + "\"" });
            }

            // A change in GDD presence marks the configuration as changed, but only if the base
            // comparison had not already done so.
            if ((oldLaser != null) && (this.ConfigurationHasChanged == false))
            {
                if (this.HasGDD != oldLaser.HasGDD)
                {
                    this.ConfigurationHasChanged = true;
                }
            }
        }

        /// <summary>
        /// Read current controller state.
        /// </summary>
        /// <returns><see langword="true"/> If operation is successful, otherwise <see langword="false"/>.</returns>
        public override bool InitFromHardware()
        {
            // Base initialization must succeed first. Offline, the laser is not touched.
            if (log.IsDebugEnabled)
            {
                log.Debug("InitFromHardware - MTBRTCtrlLaserNLO_SpectraMaiTai");
            }

            if (base.InitFromHardware() == false)
            {
                return false;
            }

            if (IsOffline == true)
            {
                return true;
            }

            // Force the laser to use power level 3
            if (this.HasGDD == true)
            {
                m_Communication.SendCommand("CONT:REMWAV 0");    
            }

            // The power changer's current position is published as changed and settled, so
            // listeners get a starting value. It is derived from m_State as it stands at this
            // point.
            int position = ReadInternalChangerPosition(InternalChangerID_PowerOnOff);

            OnInternalChangerPositionChanged(InternalChangerID_PowerOnOff, position);

            OnInternalChangerPositionSettled(InternalChangerID_PowerOnOff, position);

            return true;
        }

        /// <summary>
        /// Finnish driver work.
        /// </summary>
        public override void Uninitialize()
        {
            // With a GDD unit, CONT:REMWAV 1 is sent before base.Uninitialize, reversing the
            // CONT:REMWAV 0 sent in InitFromHardware.
            if (this.HasGDD == true)
            {
                // Allow the laser to use any power level
                m_Communication.SendCommand("CONT:REMWAV 1");
            }

            base.Uninitialize();
        }
        #endregion Functions to access and control the laser and the devices connected to it

        #region protected virtual methods

        /// <summary>
        /// Switch off the laser without checking the state.
        /// </summary>
        protected override void LaserOff()
        {
            // Unlike LaserPowerOff, PowerShouldBeOff is not set. ControlLaserOnOff then only
            // closes shutters and sends no OFF, so the laser can keep emitting while the API
            // reports it as Off.
            CloseAllShutters();

            InternalState oldState;
            InternalState newState;

            lock (m_LockProperties)
            {
                // Get original state
                oldState = m_State;

                // Clear all pending power on steps
                m_State &= ~(InternalState.PendingWakeupCommand | InternalState.PendingInitialWavelength | InternalState.PendingPowerOnCommand | InternalState.WarmupTuning);

                // Clear the power on request
                m_State &= ~InternalState.PowerShouldBeOn;

                newState = m_State;
            }

            if (oldState != newState)
            {
                if (log.IsDebugEnabled == true)
                {
                    log.DebugFormat("{0}: Internal status: 0x{1:X4}.", ID, (uint)newState);
                }

                OnStateChanged(newState);
            }
        }

        /// <summary>
        /// Wait untilt the shutter is perfectly closed.
        /// </summary>
        /// <remarks>
        /// The shutter mechanics is very slow. Therefore, closing cannot be accomplist by a mere timer.
        /// Instead, the actual state is observed until it is perfectly closed.
        /// </remarks>
        protected override void WaitForShuttersClosed()
        {
            // Blocks the caller, polling every 100 ms. Each pass re-closes an open shutter,
            // resends a pending move and re-reads SHUT?. The loop ends once the shutter is not
            // busy, or after more than 3000 ms (about 30 passes) with an error log.
            const int retryDelay = 100;
            const int errTimeout = 3000;

            var errorTimer = new System.Diagnostics.Stopwatch();

            errorTimer.Start();

            for (; ; )
            {
                // Is some shutter opened (maybe a delayed command)?
                if (m_ShutterState.Value != 0)
                {
                    CloseAllShutters();
                }

                // Is there a non-effective move command?
                if (m_ShutterState.MustMove == true)
                {
                    WriteShutterToHardware();
                }

                System.Threading.Thread.Sleep(retryDelay);

                ReadShutterFromHardware();

                if (m_ShutterState.IsBusy == true)
                {
                    if (errorTimer.ElapsedMilliseconds > errTimeout)
                    {
                        log.ErrorFormat("{0}: Failed to close the shutter", ID);

                        break;
                    }

                    continue;
                }

                break;
            }
        }
        #endregion

        #region Specific driver functions

        /// <summary>
        /// Reads the current position of a given changer.
        /// </summary>
        /// <param name="changerID">The unique internal changer ID. </param>
        /// <returns>The current position.</returns>
        protected override int ReadInternalChangerPosition(int changerID)
        {
            // The power position is 1 whenever any Mask_PowerOn bit is set: WarmingUp alone gives
            // 1, Sleeping alone gives 0. The shutter position is its current value. Any other ID
            // throws.
            int currentPosition = 0;

            switch (changerID)
            {
                case InternalChangerID_PowerOnOff:
                    lock (m_LockProperties)
                    {
                        currentPosition = (m_State & InternalState.Mask_PowerOn) == 0 ? (0) : (1);
                    }

                    break;

                case InternalChangerID_Shutter:
                    lock (m_LockProperties)
                    {
                        currentPosition = m_ShutterState.CurrentValue;
                    }

                    break;

                default:
                    throw new InvalidOperationException("No internal changer " + changerID.ToString());
            }

            return currentPosition;
        }

        /// <summary>
        /// Writes the internal changer position.
        /// </summary>
        /// <param name="changerID">The unique internal changer ID.</param>
        /// <param name="position">New position.</param>
        /// <param name="mode">Mode to use.</param>
        /// <param name="timeout">Operation timeout.</param>
        /// <returns><see langword="true"/> If operation successful, otherwise <see langword="false"/>.</returns>
        protected override bool WriteInternalChangerPosition(
            int changerID, int position, MTBCmdSetModes mode, int timeout)
        {
            // Both changers also announce the same target for beam 0. The power changer accepts
            // only 0 and 1; other values return false before DoJob. For the shutter any nonzero
            // position requests open.
            switch (changerID)
            {
                case InternalChangerID_PowerOnOff:
                    OnBeamOnOffTargetChanged(0, position);

                    switch (position)
                    {
                        case 0:
                            LaserPowerOff();
                            break;

                        case 1:
                            LaserPowerOn();
                            break;

                        default:
                            return false;
                    }

                    break;

                case InternalChangerID_Shutter:
                    OnBeamOnOffTargetChanged(0, position);

                    SetShutter(position != 0);

                    break;

                default:
                    throw new InvalidOperationException("No internal changer " + changerID.ToString());
            }

            // DoJob runs after the request flags are set, so the control overrides can act on
            // them.
            DoJob();

            return true;
        }


        /// <summary>
        /// Reads the trigger status for the given beam.
        /// </summary>
        /// <param name="beamID">Beam ID.</param>
        /// <returns>The beam OnOff state.</returns>
        /// <remarks>
        /// Ignores the power state.
        /// </remarks>
        protected override int ReadOnOffForBeam(int beamID)
        {
            // Reports 0 whenever the laser is not pulsing, otherwise the shutter's current
            // position.
            if (beamID != 0)
            {
                throw new InvalidOperationException("On/Off not supported for beam " + beamID.ToString());
            }

            lock (m_LockProperties)
            {
                if ((m_State & InternalState.Pulsing) == 0)
                {
                    return 0;
                }

                return m_ShutterState.CurrentValue;
            }
        }
        
        /// <summary>
        /// Writes the onOff trigger for the given beam.
        /// </summary>
        /// <param name="beamID">Beam id.</param>
        /// <param name="state">Requested state.</param>
        /// <param name="mode">The operation mode.</param>
        /// <param name="timeout">The operation timeout, ignored if async mode is used.</param>
        /// <returns><see langword="true"/> if state was succesfully set, otherwise <see langword="false"/>.</returns>
        protected override bool WriteOnOffForBeam(int beamID, int state, MTBCmdSetModes mode, int timeout)
        {
            // 0 runs LaserOff, which closes shutters but does not set PowerShouldBeOff. 1 requests
            // power-on and an open shutter. The open waits in ControlShutters until the laser is
            // pulsing and the shutter is not moving. Other values return false without DoJob.
            if (beamID != 0)
            {
                throw new InvalidOperationException("On/Off not supported for beam " + beamID.ToString());
            }

            switch (state)
            {
                case 0:
                    OnInternalChangerPositionTargetChanged(InternalChangerID_Shutter, 0);

                    LaserOff();
                    break;

                case 1:
                    OnInternalChangerPositionTargetChanged(InternalChangerID_Shutter, 1);

                    LaserPowerOn();

                    break;

                default:
                    return false;
            }

            SetShutter(state != 0);

            DoJob();

            return true;
        }

        /// <summary>
        /// Read pump power.
        /// </summary>
        /// <param name="beamID">Beam ID.</param>
        /// <returns>The pump power.</returns>
        protected override int ReadPumpPowerForBeam(int beamID)
        {
            // Returns the cached reading scaled by 1000 without touching hardware. It is refreshed
            // by ReadPumpPowerFromHardware, called from UpdatePower.
            if (beamID != 0)
            {
                throw new InvalidOperationException("Pump power not supported for beam " + beamID.ToString());
            }

            lock (m_LockProperties)
            {
                return (int)(m_PumpPower * 1000.0);
            }
        }

        /// <summary>
        /// Reads internal optimization.
        /// </summary>
        /// <param name="beamID">Beam ID.</param>
        /// <returns>The current internal optimisation state.</returns>
        protected override int ReadInternalOptimizationForBeam(int beamID)
        {
            // Returns the cached dither state, refreshed by the status poll.
            if (beamID != 0)
            {
                throw new InvalidOperationException("Internal optimization not supported for beam " + beamID.ToString());
            }

            lock (m_LockProperties)
            {
                return m_PumpDither.CurrentValue;
            }
        }
        
        /// <summary>
        /// Write internal optimization.
        /// </summary>
        /// <param name="beamID">Beam ID.</param>
        /// <param name="optimization">Requested optimization state.</param>
        /// <param name="mode">The operation mode.</param>
        /// <param name="timeout">The operation timeout.</param>
        /// <returns><see langword="true"/> if state was succesfully set, otherwise <see langword="false"/>.</returns>
        protected override bool WriteInternalOptimizationForBeam(int beamID, int optimization, MTBCmdSetModes mode, int timeout)
        {
            // Any nonzero value requests dither on. The PDITHER command is sent later by
            // ControlInternalOptimization once the laser is pulsing and neither tuning nor
            // positioning the GDD.
            if (beamID != 0)
            {
                throw new InvalidOperationException("Internal optimization not supported for beam " + beamID.ToString());
            }

            lock (m_LockProperties)
            {
                m_PumpDither.RequestedValue = optimization == 0 ? 0 : 1;
            }

            DoJob();

            return true;
        }

        #endregion Specific driver functions

        #region Base driver overrides (called by controller)

        /// <summary>
        /// One status poll per call. The success flag of ReadLaserStateFromHardware is dropped
        /// here.
        /// </summary>
        protected override void UpdateLaserStatus()
        {
            ReadLaserStateFromHardware();
        }

        /// <summary>
        /// 200 while tuning, positioning the GDD, tuning for power-on, or while shutter or dither
        /// are busy. 5000 while no power bit is set. Otherwise the base value. Tuning wins over the
        /// power-off case, because WarmupTuning itself counts as powered.
        /// </summary>
        protected override int UpdateInterval
        {
            get
            {
                // Short interval if tuning is active
                lock (m_LockProperties)
                {
                    if ((m_State & (InternalState.Tuning | InternalState.GDDPositioning | InternalState.WarmupTuning)) != 0)
                    {
                        return 200;
                    }

                    // Short interval if shutter or dither are moving
                    if (m_ShutterState.IsBusy || m_PumpDither.IsBusy)
                    {
                        return 200;
                    }

                    // Low interval if power is off
                    if ((m_State & InternalState.Mask_PowerOn) == 0)
                    {
                        return 5000;
                    }
                }

                return base.UpdateInterval;
            }
        }

        /// <summary>
        /// Wavelength changes are refused unless the laser is pulsing, and only then is the base
        /// class asked.
        /// </summary>
        protected override bool CanSetWavelength()
        {
            lock (m_LockProperties)
            {
                if ((m_State & InternalState.Pulsing) == 0)
                {
                    return false;
                }
            }

            return base.CanSetWavelength();
        }

        /// <summary>
        /// Requires pulsing and no busy bit before the base class is asked.
        /// </summary>
        protected override bool CanSetGddPosition()
        {
            lock (m_LockProperties)
            {
                if ((m_State & InternalState.Pulsing) == 0)
                {
                    return false;
                }

                // The next command has no effect when the laser is busy
                // Sending it anyway results in timeout and a long busy-wait
                if ((m_State & InternalState.Busy) != 0)
                {
                    return false;
                }
            }

            return base.CanSetGddPosition();
        }

        /// <summary>
        /// Determines whether the laser is ready to open a shutter.
        /// </summary>
        /// <returns><see langword="true"/> Shutter can be opened, otherwise <see langword="false"/>.</returns>
        protected virtual bool CanOpenShutter()
        {
            // Opening needs a pulsing laser and a shutter that is not already moving.
            // ControlShutters calls this while holding m_LockProperties, so the nested lock is
            // re-entered.
            lock (m_LockProperties)
            {
                if ((m_State & InternalState.Pulsing) == 0)
                {
                    return false;
                }

                if (m_ShutterState.IsMoving == true)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Performs at most one waiting step of the power sequence per call. Example from sleep:
        /// the first pass sends ON and clears the wake-up request. Later passes wait for WarmedUp.
        /// One pass then runs the initial tune, and following passes wait for 800 nm before sending
        /// ON and MODE PPOW. Requests stay set until their step succeeds, so failures are retried
        /// next pass.
        /// </summary>
        protected override void ControlLaserOnOff()
        {
            if (IsOffline)
            {
                return;
            }

            InternalState state = InternalState.Unknown;
            bool powerOn = false;
            bool powerOff = false;
            
            lock (m_LockProperties)
            {
                powerOn = ((m_State & InternalState.PowerShouldBeOn) != 0);
                powerOff = ((m_State & InternalState.PowerShouldBeOff) != 0);
                state = m_State;
            }

            // Switch the laser completely off if any error occurred
            if ((state & InternalState.Mask_ErrorState) != 0)
            {
                CloseAllShutters();

                return;
            }

            // Switch off
            if (powerOn == false)
            {
                CloseAllShutters();

                if (powerOff == true)
                {
                    if ((state & (InternalState.Emission | InternalState.Pulsing)) != 0)
                    {
                        if (log.IsDebugEnabled)
                        {
                            log.DebugFormat("{0}: Power off: Explictly requested.", ID);
                        }

                        if (m_Communication.SendCommand("OFF") == false)
                        {
                            log.ErrorFormat("{0}: Failed to send power OFF command.", ID);
                        }
                    }
                }

                return;
            }

            // Power should be On

            // Wake Up
            if ((state & InternalState.PendingWakeupCommand) != 0)
            {
                // MaiTai in sleep mode?
                if ((state & InternalState.Sleeping) != 0)
                {
                    if (log.IsDebugEnabled)
                    {
                        log.DebugFormat("{0}: Power on: Wake up from sleep.", ID);
                    }

                    if (m_Communication.SendCommand("ON") == false)
                    {
                        log.ErrorFormat("{0}: Failed to send wake up command.", ID);

                        return;
                    }
                }

                RemoveInternalLaserRequest(InternalState.PendingWakeupCommand);
            }

            // Wait for warmup end
            if ((state & InternalState.WarmedUp) == 0)
            {
                if (log.IsDebugEnabled)
                {
                    log.DebugFormat("{0}: Power on: Wait for warmup end ({1:D} %).", ID, ReadWarmupProgress());
                }

                return;
            }

            // Set initial wavelength
            if ((state & InternalState.PendingInitialWavelength) != 0)
            {
                // Send wavelength setting command if laser is not pulsing yet
                if ((state & InternalState.Pulsing) == 0)
                {
                    bool sent = false;

                    if (TuneForPowerOn(out sent) == false)
                    {
                        return;
                    }

                    if (sent == true)
                    {
                        SetInternalLaserState(state | InternalState.WarmupTuning);
                    }
                }

                RemoveInternalLaserRequest(InternalState.PendingInitialWavelength);

                return;
            }
            
            // Switch power on
            if ((state & InternalState.PendingPowerOnCommand) != 0)
            {
                // Only switch POWER ON if pulsing

                if ((state & InternalState.Pulsing) == 0)
                {
                    // The wavelength is read fresh from hardware, so the 800 nm check uses the
                    // current tuning rather than a cached value.
                    if (ReadWavelengthFromHardware() == false)
                    {
                        log.ErrorFormat("{0}: Power on: Failed to read current wavelength", ID);

                        return;
                    }

                    int currentWavelength = ReadWavelengthForBeam(0);

                    // Any wavelength other than exactly 800 sets WarmupTuning and waits. Example:
                    // reading 795 returns here, and the next pass reads again. At 800 WarmupTuning
                    // is cleared and the power commands follow.
                    if (currentWavelength != 800)
                    {
                        SetInternalLaserState(state | InternalState.WarmupTuning);

                        if (log.IsDebugEnabled)
                        {
                            log.DebugFormat("{0}: Power on: Wait for 800 nm (current: {1:D} nm)", ID, currentWavelength);
                        }

                        return;
                    }

                    RemoveInternalLaserRequest(InternalState.WarmupTuning);

                    if (log.IsDebugEnabled)
                    {
                        log.DebugFormat("{0}: Power on: Power ON.", ID);
                    }

                    // If ON or MODE PPOW fails, PendingPowerOnCommand stays set, so the next pass
                    // re-reads the wavelength and sends both commands again.
                    if (m_Communication.SendCommand("ON") == false)
                    {
                        log.ErrorFormat("{0}: Failed to send power ON command.", ID);

                        return;
                    }

                    if (log.IsDebugEnabled)
                    {
                        log.DebugFormat("{0}: Power on: Power mode.", ID);
                    }

                    if (m_Communication.SendCommand("MODE PPOW") == false)
                    {
                        log.ErrorFormat("{0}: Failed to send power mode command.", ID);
                        
                        return;
                    }
                }

                // When the laser is already pulsing, the request is just cleared without sending
                // anything.
                RemoveInternalLaserRequest(InternalState.PendingPowerOnCommand);
            }
        }

        /// <summary>
        /// Fault forces a close request and writes it at once. Otherwise nothing is written when no
        /// move is pending, or when an open is pending but CanOpenShutter refuses. That open stays
        /// pending for a later pass. Only Fault forces closing here, and the other error states
        /// rely on ControlLaserOnOff.
        /// </summary>
        protected override void ControlShutters()
        {
            if (IsOffline)
            {
                return;
            }

            lock (m_LockProperties)
                {
                    if ((m_State & InternalState.Fault) != 0)
                    {
                        m_ShutterState.RequestedValue = 0;
                    }
                    else
                    {
                        if (m_ShutterState.MustMove == false)
                        {
                            return;
                        }

                        if ((m_ShutterState.RequestedValue == 1) && (this.CanOpenShutter() == false))
                        {
                            return;
                        }
                    }
                }

                WriteShutterToHardware();
        }

        /// <summary>
        /// Dither changes are sent only when one is pending, the laser is pulsing, and no tuning or
        /// GDD positioning is under way. Otherwise the request waits for a later pass.
        /// </summary>
        protected override void ControlInternalOptimization()
        {
            if (IsOffline)
            {
                return;
            }

            lock (m_LockProperties)
            {
                // Is any dither change requested? 
                if (m_PumpDither.MustMove == false)
                {
                    return;
                }

                // Laser able to change DITther state?
                if ((m_State & InternalState.Pulsing) == 0)
                {
                    return;
                }

                if ((m_State & (InternalState.Tuning | InternalState.GDDPositioning)) != 0)
                {
                    return;
                }
            }

            WritePumpDitherToHardware();
        }

        /// <summary>
        /// Corrects the laser power with the given percentage parameter.
        /// </summary>
        protected override void UpdatePower()
        {
            // Skipped when no power bit is set and the cached pump power is effectively zero, or
            // during tuning, GDD positioning or warm-up tuning. A laser off with a cached 0.8
            // still passes, so the next reading can drop to 0 and raise a change.
            if (IsOffline)
            {
                return;
            }

            lock (m_LockProperties)
            {
                if ((m_State & InternalState.Mask_PowerOn) == 0 && m_PumpPower < double.Epsilon)
                {
                    return;
                }

                if ((m_State & (InternalState.Tuning | InternalState.GDDPositioning | InternalState.WarmupTuning)) != 0)
                {
                    return;
                }
            }

            // After the base correction, the pump power is read back, so the cache and its change
            // event follow the new setting.
            base.UpdatePower();

            this.ReadPumpPowerFromHardware();
        }
        #endregion Control
    }
}
