/*
 * Drives a mode-locked laser over a text command link. Each poll sends a fixed series of queries
 * and folds the answers into the flags word m_State. The top bits of that word hold the requested
 * power and survive every poll; the lower bits hold what the hardware reported. When the word
 * changes, the laser state and the beam state are derived from it together with the shutter and
 * pump peak hold properties. Outside writes only record requests and call DoJob; the Control
 * methods of the periodic job later turn them into commands. All shared state is read and written
 * under m_LockProperties, and device commands are sent outside that lock.
 */
#region " Using "
using System;
using System.Diagnostics;
using System.Globalization;
using System.Threading;
using System.Reflection;
using System.Xml;
using log4net;
using ZENLELIO.MTB.Api;
#endregion

namespace ZENLELIO.MTB.MicControl
{
    internal class MTBRTCtrlLaserNLO_ChameleonUltraVision : MTBRTCtrlLaserNLO_CoherentBase
    {
        static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        
        #region " Fields "

        /// <summary>
        /// Guards m_State, m_ShutterState and m_PumpPeakHold. Methods copy values out under this
        /// lock and then talk to the device after releasing it, so a slow command never blocks
        /// readers.
        /// </summary>
        private readonly object m_LockProperties = new object();

        

        /// <summary>
        /// Its requested value is set by SetShutter or ControlShutters, and its current value comes
        /// from the "?S" answer. Start is called only after a shutter command has been sent
        /// successfully.
        /// </summary>
        private HardwarePropertyForceKeepValue m_ShutterState; // Shutter transition state
        

        /// <summary>
        /// Holds the device's pump peak hold value. The beam optimization API sees its inverse: a
        /// device value of 0 reads as optimization 1.
        /// </summary>
        private HardwarePropertyWithAutoChange m_PumpPeakHold;

        /// <summary>
        /// The single beam and the power changer share ID 0, so beam events and power changer
        /// events go to the same index.
        /// </summary>
        private const int InternalChangerID_PowerOnOff = 0;
        private const int InternalChangerID_Shutter = 1;

        /// <summary>
        /// Internal laser state. Access only in critical sections!
        /// </summary>
        private InternalState m_State;
        /// <summary>
        /// The low nibble holds error bits, 0xF0 holds power bits, 0x100 to 0x800 hold status bits,
        /// and the top nibble holds requests that SetInternalLaserState carries over from poll to
        /// poll.
        /// </summary>
        [Flags()]
        enum InternalState : uint
        {
            Unknown             = 0x00000000,

            /// <summary>
            /// Mask_ErrorState (0x0F) must cover every error bit, because OnStateChanged and
            /// ControlLaserOnOff test errors only through that mask.
            /// </summary>
            NoCommunication     = 0x00000001,   // Please set mask_ErrorState accordinly!
            KeyLocked           = 0x00000002,   // Please set mask_ErrorState accordinly!
            Fault               = 0x00000004,   // Please set mask_ErrorState accordinlgy!

            LaserOn             = 0x00000010,
            Emission            = 0x00000020,
            ModeLocked          = 0x00000040,

            /// <summary>
            /// Set on every poll that reaches the device. A poll that finds it cleared, as on the
            /// first poll or after a communication loss, queries the key switch again.
            /// </summary>
            Connected           = 0x00000100,   // Only for ErrorRequested == NoCommunication

            Tuning              = 0x00000200,
            GddBusy             = 0x00000400,
            CavityPeakHold      = 0x00000800,   // CavityPeakHold != PumpPeakHold

            /*
             * Global variables
             */
            PowerShouldBeOn     = 0x10000000,
            /// <summary>
            /// Set only by LaserPowerOff. It makes ControlLaserOnOff send "L=0" instead of only
            /// closing the shutter.
            /// </summary>
            PowerShouldBeOff    = 0x20000000,

            /**
             * V-masks
             */
            Mask_ErrorState     = 0x0000000F,
            /// <summary>
            /// Covers LaserOn (0x10), Emission (0x20) and ModeLocked (0x40). Any of them makes the
            /// power changer read 1.
            /// </summary>
            Mask_PowerOn        = 0x000000F0,
            /// <summary>
            /// Covers PowerShouldBeOn and PowerShouldBeOff. These bits are kept when hardware bits
            /// are replaced and cleared only by the power methods.
            /// </summary>
            Mask_Requests       = 0xF0000000
        }

        #endregion
        #region " Construction "
        public MTBRTCtrlLaserNLO_ChameleonUltraVision(MTBCtrlDevice device)
            : base(device)
        {
            m_State = InternalState.Unknown;
            // Hardware values
            m_ShutterState = new HardwarePropertyForceKeepValue();
            m_ShutterState.Min = 0;
            m_ShutterState.Max = 1;
            
            m_PumpPeakHold = new HardwarePropertyWithAutoChange();
            m_PumpPeakHold.Min = 0;
            m_PumpPeakHold.Max = 1;
            // Same value as the default used in SendCalibrationToHardware; a calibration entry can
            // override it later.
            m_PumpPeakHold.TimeForAutoRecover = 4.0;
        }
        #endregion

        #region " Overridables "

        /// <summary>
        /// Every beam name maps to ID 0, so the laser exposes exactly one beam.
        /// </summary>
        protected override int GetUniqueIDForBeam(string beamName)
        {
            return InternalChangerID_PowerOnOff;
        }

        protected override int GetUniqueIDForInternalChanger(string changerName)
        {
            // Case-insensitive substring match with "power" checked first. A name containing both
            // words maps to the power changer, and an unmatched name gives -1.
            string filteredName = changerName.ToLower();
            if (filteredName.Contains("power")) return InternalChangerID_PowerOnOff;
            if (filteredName.Contains("shutter")) return InternalChangerID_Shutter;
            return -1;
        }
        #endregion
        #region " State management "

        /// <summary>
        /// Derives two states by priority: errors, then a missing power request, then a laser that
        /// is not mode locked, then the ready case. The laser state and the beam state differ only
        /// in the ready case. A laser that is on but shows neither mode lock nor emission leaves
        /// both states at NONE. Example: PowerShouldBeOn|LaserOn|ModeLocked with a shutter value of
        /// 0 gives laser ON and beam LASER_OFF.
        /// </summary>
        private void OnStateChanged(InternalState state)
        {
            MTBRTLaserStates requestedState = MTBRTLaserStates.MTB_LASER_STATE_NONE;
            MTBRTLaserStates requestedChangerState = MTBRTLaserStates.MTB_LASER_STATE_NONE;
            // Only one error is reported: communication loss outranks the key lock, which outranks
            // a fault.
            if ((state & InternalState.Mask_ErrorState) != InternalState.Unknown)
            {
                // Hardware error
                if ((state & InternalState.NoCommunication) != 0)
                    requestedChangerState = requestedState = MTBRTLaserStates.MTB_LASER_ERR_COMM;
                else if ((state & InternalState.KeyLocked) != 0)
                    requestedChangerState = requestedState = MTBRTLaserStates.MTB_LASER_ERR_KEYLOCK;
                else if ((state & InternalState.Fault) != 0)
                    requestedChangerState = requestedState = MTBRTLaserStates.MTB_LASER_ERR_FAULT;
            }
            else if ((state & InternalState.PowerShouldBeOn) == 0)
            {
                // Without a power request, the beam is reported off even if the hardware still
                // shows it running.
                requestedChangerState = requestedState = MTBRTLaserStates.MTB_LASER_STATE_LASER_OFF;
            }
            else if ((state & InternalState.ModeLocked) == 0)
            {
                // Hardware is not ready for switching on lasers
                if ((state & InternalState.LaserOn) == 0)
                    requestedChangerState = requestedState = MTBRTLaserStates.MTB_LASER_STATE_QUENCHED; // Key switch is turned off
                else if ((state & InternalState.Emission) != 0)
                    requestedChangerState = requestedState = MTBRTLaserStates.MTB_LASER_STATE_MODE_LOCKED; // Warm up
            }
            else
            {
                // The laser is reported ON here. The beam state then walks a fixed order: shutter
                // closed, shutter busy, tuning, GDD busy, pump peak hold busy, cavity peak hold
                // missing, and only then ON.
                requestedState = MTBRTLaserStates.MTB_LASER_STATE_ON;
                // Hardware is ready
                int shutterState = 0;
                bool shutterBusy = false;
                bool waitForHwPHC = false;
                // The shutter and pump values are snapshotted under the lock. The state argument
                // is already a copy taken by the caller.
                lock (m_LockProperties)
                {
                    shutterState = m_ShutterState.Value;
                    shutterBusy = m_ShutterState.IsBusy;
                    waitForHwPHC = m_PumpPeakHold.IsBusy;
                }
                if (shutterState == 0)
                    requestedChangerState = MTBRTLaserStates.MTB_LASER_STATE_LASER_OFF;
                else if (shutterBusy)
                    requestedChangerState = MTBRTLaserStates.MTB_LASER_STATE_SHUTTER_BUSY;
                else if ((state & InternalState.Tuning) != 0)
                    requestedChangerState = MTBRTLaserStates.MTB_LASER_STATE_TUNING;
                else if ((state & InternalState.GddBusy) != 0)
                    requestedChangerState = MTBRTLaserStates.MTB_LASER_STATE_GDD_BUSY;
                else if (waitForHwPHC)
                    requestedChangerState = MTBRTLaserStates.MTB_LASER_STATE_WAIT_FOR_PHC;
                else if ((state & InternalState.CavityPeakHold) == 0)
                    requestedChangerState = MTBRTLaserStates.MTB_LASER_STATE_WAIT_FOR_CPHC;
                else
                    requestedChangerState = MTBRTLaserStates.MTB_LASER_STATE_ON;
            }
            SetLaserState(requestedState);
            // Set all beams to the same state
            SetLaserStateForBeam(InternalChangerID_PowerOnOff, requestedChangerState);
        }

        /// <summary>
        /// Replaces every hardware bit with the given state and keeps the request bits. Example:
        /// m_State = PowerShouldBeOn|Connected|LaserOn, called with Connected|LaserOn|ModeLocked,
        /// becomes PowerShouldBeOn|Connected|LaserOn|ModeLocked.
        /// </summary>
        private void SetInternalLaserState(InternalState state)
        {
            InternalState oldState = InternalState.Unknown;
            InternalState newState = InternalState.Unknown;
            lock (m_LockProperties)
            {
                oldState = m_State;
                m_State = (m_State & InternalState.Mask_Requests) | state;
                newState = m_State;
            }
            // Events are raised after the lock is released, because OnStateChanged takes the lock
            // itself.
            if (oldState != newState)
                OnStateChanged(newState);

            // The power changer reads 1 while any power bit is set; a flip is reported to it.
            int newPower = (newState & InternalState.Mask_PowerOn) == 0 ? 0 : 1;
            // Example: the old state has LaserOn (0x10) and the new state has only
            // Fault|Connected. The power changer goes from 1 to 0, and both changed and settled
            // are reported at once.
            if (((oldState & InternalState.Mask_PowerOn) == 0 ? 0 : 1) != newPower)
            {
                OnInternalChangerPositionChanged(InternalChangerID_PowerOnOff, newPower);
                OnInternalChangerPositionSettled(InternalChangerID_PowerOnOff, newPower);
            }
        }
        #endregion

        #region " Hardware polling "

        #region State
        /// <summary>
        /// Polls in the order key switch, laser state, mode lock, shutter, then peak holds, and
        /// stops at the first condition that decides the state. It returns false only when the base
        /// read or the "?L" query fails. A failed "?L" leaves m_State untouched.
        /// </summary>
        protected override bool ReadLaserStateFromHardware()
        {
            // Offline, the state is never touched and the poll counts as successful.
            if (IsOffline) return true;
            // The previous state decides whether the key switch is queried and whether fault
            // errors must be read.
            InternalState state = InternalState.Unknown;
            lock (m_LockProperties)
                state = m_State;

            // We use some access modes that are only available when connected (e.g. Level 1)
            if (!base.ReadLaserStateFromHardware())
            {
                // NoCommunication replaces every hardware bit, Connected included, so the next
                // successful poll queries the key switch first.
                SetInternalLaserState(InternalState.NoCommunication);
                return false;
            }

            // Laser tuning is a special state
            if (LaserIsTuning)
            {
                // While the base reports tuning, the device is not queried further and the old
                // hardware bits are kept with Tuning added; the requests stay as they are now.
                state = (state & ~InternalState.Mask_Requests) | InternalState.Connected | InternalState.Tuning;
                // No device query is made on this path, so the shutter and peak hold values are
                // not refreshed while tuning.
                SetInternalLaserState(state);
                return true;
            }

            int laserState = 0;

            // Check for a locked laser
            InternalState newState = InternalState.Connected;
            // "?K" is sent only after a key lock or while not connected. An answer of 1 keeps just
            // Connected|KeyLocked. A failed read or any other answer falls through to "?L".
            if ((((state & InternalState.KeyLocked) != 0) || ((state & InternalState.Connected) == 0)) &&
                 ReadIntegerFromDevice("?K", out laserState) &&
                 (laserState == 1)) // key is turned off
            {
                newState |= InternalState.KeyLocked;
                SetInternalLaserState(newState);
                return true;
            }

            // Not key locked
            if (!ReadIntegerFromDevice("?L", out laserState))
                return false;

            // An answer of 2 means a fault. The error list is read only when entering the fault,
            // because the previous state lacked Fault. The shutter is still read so that its
            // position keeps being reported.
            if (laserState == 2)
            {
                // Laser fault
                if ((state & InternalState.Fault) == 0)
                    ReadLastErrorsFromHardware();
                newState |= InternalState.Fault;
                ReadShutterFromHardware();
                SetInternalLaserState(newState);
                return true;
            }

            // An answer of 1 means the laser is on. Any other answer leaves only Connected, apart
            // from the tuning and GDD bits added below.
            if (laserState == 1)
            {
                newState |= InternalState.LaserOn;
                // Check for mode locked
                if (ReadIntegerFromDevice("?MDLK", out laserState))
                {
                    // A "?MDLK" answer of 1 adds ModeLocked and 2 adds Emission. A failed read or
                    // any other answer leaves just LaserOn.
                    switch (laserState)
                    {
                        case 1:
                            newState |= InternalState.ModeLocked;
                            break;
                        case 2:
                            newState |= InternalState.Emission;
                            break;
                    } // switch laserState
                }
            } // if laser is on

            // Reached on every poll that is neither key locked nor faulted, whatever the laser
            // state.
            ReadShutterFromHardware();

            if (IsTuning())
                newState |= InternalState.Tuning;

            if (IsGddPositioning())
                newState |= InternalState.GddBusy;

            // Peak hold status is only polled while mode locked and not tuning.
            if ((newState & (InternalState.ModeLocked | InternalState.Tuning)) == InternalState.ModeLocked)
            {
                // A failed read or an answer of 0 leaves CavityPeakHold clear, which
                // OnStateChanged reports as waiting for the cavity peak hold.
                if (ReadIntegerFromDevice("?PHLDC", out laserState) && (laserState != 0))
                    newState |= InternalState.CavityPeakHold;
                
                // The pump peak hold is read only on this mode-locked, non-tuning path.
                ReadPumpPeakHoldFromHardware();
            } // Poll for PHLDC/P only if the laser is ready

            SetInternalLaserState(newState);
            return true;
        }
        #endregion

        #region Getter/Setter
        /// <summary>
        /// Reports a shutter change to both the beam on/off channel and the shutter changer, then
        /// recomputes the states. The beam state depends on the shutter, and SetInternalLaserState
        /// would not notice a shutter change because m_State is unchanged.
        /// </summary>
        private void CheckShutterState()
        {
            bool shutterChanged = false;
            bool shutterSettled = false;
            int state = 0;
            lock (m_LockProperties)
            {
                state = m_ShutterState.CurrentValue;
                shutterChanged = m_ShutterState.IsChanged;
                shutterSettled = m_ShutterState.IsSettled;
            }

            if (shutterChanged)
            {
                OnBeamOnOffChanged(InternalChangerID_PowerOnOff, state);
                OnInternalChangerPositionChanged(InternalChangerID_Shutter, state);
            }

            if (shutterSettled)
            {
                OnBeamOnOffSettled(InternalChangerID_PowerOnOff, state);
                OnInternalChangerPositionSettled(InternalChangerID_Shutter, state);
            }

            // The beam state depends on the shutter, which the internal state does not hold.
            if (shutterChanged || shutterSettled)
            {
                // m_State is re-read rather than passed in, so the recomputation uses whatever the
                // latest poll stored.
                InternalState internalState;
                lock (m_LockProperties)
                    internalState = m_State;
                OnStateChanged(internalState);
            }
        }

        /// <summary>
        /// The "?S" answer becomes the shutter's current value. A failed read changes nothing and
        /// raises no events.
        /// </summary>
        private bool ReadShutterFromHardware()
        {
            if (IsOffline) return true;
            int readState = 0;
            if (!ReadIntegerFromDevice("?S", out readState))
                return false;
            lock (m_LockProperties) m_ShutterState.CurrentValue = readState;
            CheckShutterState();
            return true;
        }

        /// <summary>
        /// An open request is only recorded; ControlShutters opens the shutter later once
        /// CanOpenShutter allows it. A close is written at once unless tuning, in which case it
        /// waits for a later ControlShutters call.
        /// </summary>
        private void SetShutter(bool open)
        {
            lock (m_LockProperties)
                m_ShutterState.RequestedValue = open ? 1 : 0;
            if (!open && !LaserIsTuning)
            {
                // We need an immediate close
                WriteShutterToHardware();
            }
        }

        /// <summary>
        /// Returns true without sending anything when no move is pending. It returns false while
        /// tuning or when the send fails, and in both cases Start is not called.
        /// </summary>
        private bool WriteShutterToHardware()
        {
            // We want access to m_ShutterState, but the hardware must not be touched during tuning
            int requestState = 0;
            lock (m_LockProperties)
            {
                if (!m_ShutterState.MustMove)
                    return true;
                requestState = m_ShutterState.RequestedValue;
            }

            if (LaserIsTuning)
            {
                log.ErrorFormat("{0}: Failed to set shutter to {1:D}, command not allowed (tuning)", m_ID, requestState);
                return false;
            }
            // Example: a requested value of 1 sends "S=1".
            string command = string.Format("S={0:D}", requestState);
            if (log.IsDebugEnabled) log.DebugFormat("{0}: Set shutter: {1:D}", ID, requestState);
            if (!m_Communication.SendCommand(command))
            {
                log.ErrorFormat("{0}: Failed to set shutter to {1:D}.", ID, requestState);
                return false;
            }
            
            lock (m_LockProperties)
                m_ShutterState.Start();
            
            return true;
        }

        
        /// <summary>
        /// Uses the inverted value, so a device value of 0 is reported as optimization 1, matching
        /// ReadInternalOptimizationForBeam.
        /// </summary>
        private void CheckPumpPeakHoldState()
        {
            bool pphcChanged = false;
            bool pphcSettled = false;
            int state = 0;
            lock (m_LockProperties)
            {
                state = (m_PumpPeakHold.CurrentValue == 0 ? 1 : 0); // Inverese
                pphcChanged = m_PumpPeakHold.IsChanged;
                pphcSettled = m_PumpPeakHold.IsSettled;
            }

            if (pphcChanged)
                OnInternalOptimizationChanged(InternalChangerID_PowerOnOff, state);
            if (pphcSettled)
                OnInternalOptimizationSettled(InternalChangerID_PowerOnOff, state);
        }

        /// <summary>
        /// Stores the "?PHLDP" answer as the current value and reports changes. A failed read
        /// changes nothing.
        /// </summary>
        private bool ReadPumpPeakHoldFromHardware()
        {
            if (IsOffline) return true;
            int readState = 0;
            if (!ReadIntegerFromDevice("?PHLDP", out readState))
                return false;
            lock (m_LockProperties) m_PumpPeakHold.CurrentValue = readState;
            CheckPumpPeakHoldState();
            return true;
        }

        /// <summary>
        /// Mirrors WriteShutterToHardware for the pump peak hold, sending "PHLDP=n" with the
        /// requested device value.
        /// </summary>
        private bool WritePumpPeakHoldToHardware()
        {
            // We want access to m_PumpPeakHold, but the hardware must not be touched during tuning
            int requestState = 0;
            lock (m_LockProperties)
            {
                if (!m_PumpPeakHold.MustMove)
                    return true;
                requestState = m_PumpPeakHold.RequestedValue;
            }

            if (LaserIsTuning)
            {
                log.ErrorFormat("{0}: Failed to set pump peak hold to {1:D}, command not allowed (tuning)", m_ID, requestState);
                return false;
            }
            string command = string.Format("PHLDP={0:D}", requestState);
            if (log.IsDebugEnabled) log.DebugFormat("{0}: Set pump peak hold: {1:D}", ID, requestState);
            if (!m_Communication.SendCommand(command))
            {
                log.ErrorFormat("{0}: Failed to set pump peak hold to {1:D}.", ID, requestState);
                return false;
            }

            lock (m_LockProperties)
                m_PumpPeakHold.Start();

            return true;
        }
        #endregion
        #endregion

        #region Methods
        /// <summary>
        /// Only flags the request and clears any pending off request; ControlLaserOnOff sends "L=1"
        /// on its next pass.
        /// </summary>
        private void LaserPowerOn()
        {
            lock (m_LockProperties)
            {
                m_State = m_State & ~InternalState.PowerShouldBeOff;
                m_State = m_State | InternalState.PowerShouldBeOn;
            }
        }

        /// <summary>
        /// LaserOff closes the shutter and clears PowerShouldBeOn. Adding PowerShouldBeOff makes
        /// ControlLaserOnOff send "L=0" as well; without it, the laser would only have its shutter
        /// closed.
        /// </summary>
        private void LaserPowerOff()
        {
            LaserOff();
            lock (m_LockProperties)
            {
                m_State |= InternalState.PowerShouldBeOff;
            }
        }
        #endregion
        #region " Overrides "
        /// <summary>
        /// Create m_CalibrationData
        /// </summary>
        protected override void CreateCalibrationData()
        {
            // Check the "Generalized Delay Device"
            if (this.HasGDD)
            {
                // The calibration type is chosen by whether a GDD unit is present.
                m_CalibrationData = new MTBRTLaserCalibration_CoherentChameleonVision();
            }
            else
            {
                // Chameleon Ultra has no GDD
                m_CalibrationData = new MTBRTLaserCalibration_CoherentChameleonUltra();
            }
        }
        /// <summary>
        /// Initialises an MTBRTLaserControl object from an xml stream
        /// </summary>
        /// <param name="node"></param>
        /// <param name="toCompare"></param>
        public override void InitFromXML(XmlNode node, MTBCtrlIdent toCompare)
        {
            // A null node leaves everything unchanged, and the base is not initialised either.
            if (node == null) return;
            if (log.IsDebugEnabled) log.Debug("InitFromXML - MTBRTCtrlLaserNLO_ChameleonUltraVision");
            base.InitFromXML(node, toCompare);
            MTBRTCtrlLaserNLO_ChameleonUltraVision compareToMe = null;
            // A toCompare of another runtime type makes this cast throw InvalidCastException.
            if (toCompare != null) compareToMe = (MTBRTCtrlLaserNLO_ChameleonUltraVision)toCompare;
            try
            {
                // Get the "Generalized Delay Device"
                bool hasGdd = false;
                // Only a GddUnit element whose text parses as true activates the unit. A missing
                // element, unparsable text or false leaves the GDD setting as it was.
                XmlNode gddUnitNode = node["GddUnit"];
                if ((gddUnitNode != null) && bool.TryParse(gddUnitNode.InnerText, out hasGdd))
                {
                    if (hasGdd)
                    {
                        ActivateGddUnit();
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure while reading the GDD element is rethrown as a configuration file
                // error naming this laser.
                throw new MTBException(MTBResource.Instance.GetResString("errConfigFile"), MTBException.MTB_UNSPECIFIED_ERROR, ex, "NLO Laser \"" + Name + "\"");
            }
            // Check if the configuration has changed
            if ((compareToMe != null) && (!ConfigurationHasChanged) &&
                (HasGDD != compareToMe.HasGDD)
               )
            {
                // The flag is only ever raised here, never cleared, and only when GDD presence
                // differs from the compared configuration.
                ConfigurationHasChanged = true;
            }
        }

        public override bool InitFromHardware()
        {
            if (log.IsDebugEnabled) log.Debug("InitFromHardware - MTBRTCtrlLaserNLO_ChameleonUltraVision");
            // The base runs first, and the offline check comes after it so offline lasers still
            // get base initialisation.
            if (!base.InitFromHardware())
                return false;
            if (IsOffline) return true;
            // Get operation time
            int hours = 0;
            // The operating hours are only logged; a failed read does not fail initialisation.
            if(ReadIntegerFromDevice("?HH", out hours))
            {
                log.InfoFormat("{0}: Operating hours: {1:D}", ID, hours);
            }
            return true;
        }

        /// <summary>
        /// Only the first unique-data entry is used: the loop breaks after it whether or not its
        /// value was accepted. The value must parse with the invariant culture and exceed 1.0.
        /// Example: "2.5" sets 2.5, while "1", "0.5" or "2,5" keeps the previous time.
        /// </summary>
        public override bool SendCalibrationToHardware(MTBRTCalibration calibrationData)
        {
            if (!base.SendCalibrationToHardware(calibrationData))
            {
                return false;
            }

            
            // A peak hold wait time?
            if (calibrationData != null && calibrationData.CalibrationList != null && calibrationData.CalibrationList.Length > 0)
            {
                for (int i = 0; i < calibrationData.CalibrationList.Length; i++)
                {
                    MTBRTCalibrationListUniqueData uniqueData = calibrationData.CalibrationList[i] as MTBRTCalibrationListUniqueData;
                    if (uniqueData != null)
                    {
                        string value = "";
                        if (!uniqueData.GetValue("PeakHoldWaitTime", out value))
                            break;
                        double waitTime = 4.0;
                        if (!double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out waitTime))
                            break;
                        if (!(waitTime > 1.0))
                            break;
                        m_PumpPeakHold.TimeForAutoRecover = waitTime;
                        break;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Closes the shutter and drops the power request but leaves PowerShouldBeOff as it is.
        /// Unless LaserPowerOff set that bit, ControlLaserOnOff then only keeps the shutter closed
        /// and sends no "L=0".
        /// </summary>
        protected override void LaserOff()
        {
            // Turn everything off
            CloseAllShutters();
            // We reset the whole state
            lock (m_LockProperties)
            {
                m_State = m_State & ~(InternalState.PowerShouldBeOn); // Shutter will be closed due to timeout in ControlShutters
            }
        }
        
        /// <summary>
        /// Acts only when the shutter's value is nonzero. It announces target 0 on the shutter
        /// changer and the beam before recording the close.
        /// </summary>
        protected override void CloseAllShutters()
        {
            if (m_ShutterState.Value != 0)
            {
                OnInternalChangerPositionTargetChanged(InternalChangerID_Shutter, 0);
                OnBeamOnOffTargetChanged(InternalChangerID_PowerOnOff, 0);
                SetShutter(false);
            }
        }

        /// <summary>
        /// Every 100 ms it repeats the close request, writes it if needed and reads the shutter
        /// back. It stops once the shutter is no longer busy or after more than 3000 ms, so it
        /// returns even when the shutter never confirms.
        /// </summary>
        protected override void WaitForShuttersClosed()
        {
            Stopwatch sw = new Stopwatch();
            sw.Start();

            do
            {
                // Check states and do close if necessary
                if (m_ShutterState.Value != 0)
                    CloseAllShutters();
                
                if (m_ShutterState.MustMove)
                    WriteShutterToHardware();

                Thread.Sleep(100);

                // Wait for the shutters to disable
                ReadShutterFromHardware();
                if (! m_ShutterState.IsBusy)
                {
                    break;
                }

                if (sw.ElapsedMilliseconds > 3000) // TimeOut: 3 sec
                {
                    log.ErrorFormat("{0}: Failed to close the shutter", ID);
                    break; // TimeOut
                }
            }
            while (true);
        }

        protected override void OnTuningStart()
        {
            // We assume that the GDD does not work
            m_PumpPeakHold.ExpectedValue = 0;
        }
        #endregion
        #region "Control"
        /// <summary>
        /// The power changer reports hardware power bits, not the request, so it can read 1 while
        /// power off is still pending. The shutter reports its last read value.
        /// </summary>
        protected override int ReadInternalChangerPosition(int changerID)
        {
            int state = 0;
            switch (changerID)
            {
                case InternalChangerID_PowerOnOff:
                    lock (m_LockProperties)
                    {
                        state = (m_State & InternalState.Mask_PowerOn) == 0 ? 0 : 1;
                    }
                    break;
                case InternalChangerID_Shutter:
                    lock (m_LockProperties)
                    {
                        state = m_ShutterState.CurrentValue;
                    }
                    break;
                default:
                    throw new InvalidOperationException("No internal changer " + changerID.ToString());
            }
            return state;
        }

        /// <summary>
        /// Power position 0 requests off and 1 requests on; any other position returns false
        /// without DoJob, although its target has already been announced. Any nonzero shutter
        /// position means open. DoJob runs so the control methods act on the new request.
        /// </summary>
        protected override bool WriteInternalChangerPosition(int changerID, int position, MTBCmdSetModes mode, int timeout)
        {
            switch (changerID)
            {
                case InternalChangerID_PowerOnOff:
                    OnBeamOnOffTargetChanged(InternalChangerID_PowerOnOff, position);
                    switch (position)
                    {
                        case 0: // Off
                            LaserPowerOff();
                            break;
                        case 1: // On
                            LaserPowerOn();
                            break;
                        default:
                            return false;
                    }
                    break;
                case InternalChangerID_Shutter:
                    OnBeamOnOffTargetChanged(InternalChangerID_PowerOnOff, position);
                    SetShutter(position != 0);
                    break;
                default:
                    throw new InvalidOperationException("No internal changer " + changerID.ToString());
            }
            DoJob();
            return true;
        }
        #endregion
        #region "Power Control"

        /// <summary>
        /// Reads 0 whenever the laser is not mode locked, whatever the shutter position; otherwise
        /// it reads the shutter's last value.
        /// </summary>
        protected override int ReadOnOffForBeam(int beamID)
        {
            if (beamID != InternalChangerID_PowerOnOff)
                throw new InvalidOperationException("On/Off not supported for beam " + beamID.ToString());
            
            lock (m_LockProperties)
            {
                if ((m_State & InternalState.ModeLocked) == InternalState.Unknown)
                    return 0; // Off, because the controller decides
                return m_ShutterState.CurrentValue;
            }
        }

        /// <summary>
        /// State 0 announces a shutter target of 0 and calls LaserOff. State 1 announces both
        /// targets and requests power on. Any other state returns false before SetShutter or DoJob
        /// run.
        /// </summary>
        protected override bool WriteOnOffForBeam(int beamID, int state, MTBCmdSetModes mode, int timeout)
        {
            if (beamID != InternalChangerID_PowerOnOff)
                throw new InvalidOperationException("On/Off not supported for beam " + beamID.ToString());

            switch (state)
            {
                case 0: // Off
                    OnInternalChangerPositionTargetChanged(InternalChangerID_Shutter, 0);
                    LaserOff();
                    break;
                case 1: // On
                    OnInternalChangerPositionTargetChanged(InternalChangerID_PowerOnOff,1);
                    OnInternalChangerPositionTargetChanged(InternalChangerID_Shutter,1);
                    LaserPowerOn();
                    break;
                default:
                    return false;
            }
            // For state 1 this only records the open request; ControlShutters performs it once the
            // laser is mode locked and the shutter is not moving.
            SetShutter(state != 0);
            DoJob();
            return true;
        }

        /// <summary>
        /// Inverse of the device value: a pump peak hold of 0 reads as optimization 1.
        /// </summary>
        protected override int ReadInternalOptimizationForBeam(int beamID)
        {
            if (beamID != InternalChangerID_PowerOnOff)
                throw new InvalidOperationException("On/Off not supported for beam " + beamID.ToString());
            lock (m_LockProperties)
            {
                return (m_PumpPeakHold.CurrentValue == 0 ? 1 : 0); // Inverse
            }
        }

        /// <summary>
        /// Optimization 0 requests device value 1, and any nonzero optimization requests 0.
        /// </summary>
        protected override bool WriteInternalOptimizationForBeam(int beamID, int optimization, MTBCmdSetModes mode, int timeout)
        {
            if (beamID != InternalChangerID_PowerOnOff)
                throw new InvalidOperationException("On/Off not supported for beam " + beamID.ToString());
            
            lock (m_LockProperties)
            {
                m_PumpPeakHold.RequestedValue = (optimization == 0 ? 1 : 0); // Inverse
            }
            DoJob();
            return true;
        }
        #endregion
        #region "job"

        /// <summary>
        /// Polls every 200 ms while tuning or while the shutter or pump peak hold is busy, every
        /// 5000 ms when no power bit is set, and at the base rate otherwise. The fast cases are
        /// checked first, so a busy shutter on a powered-down laser still polls at 200 ms.
        /// </summary>
        protected override int UpdateInterval
        {
            get
            {
                lock (m_LockProperties)
                {
                    // if tuning is active it is save to expect that the wave length must be adjusted
                    // in this case: reduce the interval
                    if ((m_State & InternalState.Tuning) != 0)
                        return 200;

                    // Wait for a shutter to settle or PHC is busy
                    if (m_ShutterState.IsBusy || m_PumpPeakHold.IsBusy)
                        return 200;

                    // For saving the counter part in file + SCAN, we reduce the update interval when power is off
                    if ((m_State & InternalState.Mask_PowerOn) == 0)
                        return 5000;
                    return base.UpdateInterval;
                }
            }
        }

        protected override void UpdateLaserStatus()
        {
            ReadLaserStateFromHardware();
        }

        /// <summary>
        /// Called from ControlShutters while m_LockProperties is already held; taking it again
        /// works because C# locks are re-entrant on the same thread.
        /// </summary>
        protected virtual bool CanOpenShutter()
        {
            lock (m_LockProperties)
            {
                // The shutter may only be opened when the laser is mode locked
                if ((m_State & InternalState.ModeLocked) == 0)
                    return false;
                if (m_ShutterState.IsMoving)
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Errors only force the shutter closed, and tuning skips control entirely. With a power
        /// request, "L=1" is sent on every pass. Without one, the shutter is closed and "L=0" is
        /// sent only if PowerShouldBeOff is set, again on every pass.
        /// </summary>
        protected override void ControlLaserOnOff()
        {
            if (IsOffline) return;

            InternalState state = InternalState.Unknown;
            bool powerShouldBeOn = false;
            bool powerShouldBeOff = false;
            lock (m_LockProperties)
            {
                state = m_State;
                powerShouldBeOn = (m_State & InternalState.PowerShouldBeOn) != 0;
                powerShouldBeOff = (m_State & InternalState.PowerShouldBeOff) != 0;
            }

            if ((state & InternalState.Mask_ErrorState) != 0)
            {
                CloseAllShutters();
                return;
            }

            // Wait with control while tuning is active
            if (LaserIsTuning)
            {
                return;
            }

            // First check laser status
            if (!powerShouldBeOn)
            {
                CloseAllShutters();
                if (powerShouldBeOff)
                {
                    if (log.IsDebugEnabled) log.DebugFormat("{0}: Power off: Explictly requested.", m_ID);
                    if (!m_Communication.SendCommand("L=0"))
                        log.ErrorFormat("{0}: Failed to send power OFF command.", m_ID);
                }
            }
            else
            {
                if (log.IsDebugEnabled) log.DebugFormat("{0}: Power ON.", m_ID);
                if (!m_Communication.SendCommand("L=1"))
                    log.ErrorFormat("{0}: Failed to send power ON command.", m_ID);
            }
        }

        /// <summary>
        /// A fault forces the requested value to 0 and always reaches the write, which still sends
        /// nothing if no move is pending. Otherwise a pending close is written at once, and a
        /// pending open only when CanOpenShutter allows it.
        /// </summary>
        protected override void ControlShutters()
        {
            if (IsOffline) return;
            lock (m_LockProperties)
            {
                if ((m_State & InternalState.Fault) != InternalState.Unknown)
                {
                    // We want to force close the shutter if we can't read
                    // the laser state
                    m_ShutterState.RequestedValue = 0;
                }
                else if (!m_ShutterState.MustMove)
                {
                    return;
                }
                else
                {
                    if (m_ShutterState.RequestedValue == 1) // Want to open the shutter
                        if (!CanOpenShutter())
                            return;
                }
            } // of lock
            WriteShutterToHardware();
        }

        /// <summary>
        /// Skips the write while tuning, when nothing is pending, or while a previous change is
        /// still moving.
        /// </summary>
        protected override void ControlInternalOptimization()
        {
            if (IsOffline) return;

            // Wait with control while tuning is active
            if (LaserIsTuning)
            {
                return;
            }

            lock (m_LockProperties)
            {
                if (!m_PumpPeakHold.MustMove || m_PumpPeakHold.IsMoving)
                    return;
            } // of lock

            // The request is sent; the property asks again while the device does not hold it.
            WritePumpPeakHoldToHardware();
        }

        /// <summary>
        /// With no power bit set, the base update is skipped when the measured output power is
        /// already 0. The power is read while the lock is held.
        /// </summary>
        protected override void UpdatePower()
        {
            // We want to avoid the "writing background scan data" during switch off activity
            // Switching off the shutter is not sufficient, because a special power measurement
            // must be done "Power very low"
            lock (m_LockProperties)
            {
                if ((m_State & InternalState.Mask_PowerOn) == 0)
                {
                    if (ReadOutputPowerForBeam(InternalChangerID_PowerOnOff) == 0)
                        return;
                }
            }
            base.UpdatePower();
        }
        #endregion
    }
}
