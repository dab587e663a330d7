using System;
using System.Collections.Generic;
using System.Xml;
using System.Linq;
using System.Reflection;
using log4net;
using ZENLELIO.MTB.Api;
using ZENLELIO.MTB.MicControl.Calibration;

namespace ZENLELIO.MTB.MicControl
{
	public abstract partial class MTBRTCtrlLaserNLO : MTBRTCtrlLaserLSM, ISupportsCalibrationDirectory
	{
		private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType); //!< log4net logger.

		// Externals
		#region ISupportsCalibrationDirectory

		public string CalibrationDirectory { get; private set; }

		#endregion

		// Locals
        protected MTBRTLaserCalibration m_CalibrationData;                              //!< Calibration fetched from laser and merged with new system-level calibration.
		protected string ValidatedVersion { get; private set; }                      //!< Validated (cached) version string (from XML file)
        protected string HardwareVersion { get; set; }

        private MTBRTLaserStates m_LaserState;                                          //!< Local version of current laser status.
        private readonly object m_LockState = new object();

        /// <summary>
        /// The masks split the 32-bit state: the top four bits are kept across updates and the low
        /// 28 bits are replaced by each new state. Example: current 0x10000010 with incoming
        /// 0x00001000 gives 0x10001000.
        /// </summary>
        private const MTBRTLaserStates PersistentStatesMask = ~(MTBRTLaserStates)0x0FFFFFFF;   //!< State bits kept when a new state is received.
        /// <summary>
        /// A state counts as radiating if any bit from 0x00001000 to 0x08000000 is set; GetOnOff
        /// and the on/off event both use this mask, so they always agree.
        /// </summary>
        private const MTBRTLaserStates RadiatingStatesMask = (MTBRTLaserStates)0x0FFFF000;     //!< State bits signalling laser output.
        /// <summary>
        /// Warm-up covers only bits 4-7 and 12-15. Bits 12-15 also fall inside the radiating mask,
        /// so a laser can report being on and warming up at the same time.
        /// </summary>
        private const MTBRTLaserStates WarmupStatesMask = (MTBRTLaserStates)0x0000F0F0;        //!< State bits signalling warmup.
        /// <summary>
        /// Settling is the warm-up bits plus bits 20-23. Any change in the result toggles the
        /// device busy state.
        /// </summary>
        private const MTBRTLaserStates SettlingStatesMask = (MTBRTLaserStates)0x00F0F0F0;      //!< State bits signalling settling.

		#region << Constructor / Destructor >>

		/// <summary>
		/// Initializes a new instance of the <see cref="MTBRTCtrlLaserNLO"/> class.
		/// </summary>
		/// <param name="device">The device.</param>
		public MTBRTCtrlLaserNLO(MTBCtrlDevice device)
			: base(device)
		{
			ValidatedVersion = String.Empty;
            HardwareVersion = String.Empty;
			CalibrationDirectory = String.Empty;
			m_CalibrationData = null;

            m_LaserState = MTBRTLaserStates.None;
            m_BeamStates = new Dictionary<int, MTBRTLaserStates>();

            m_MapBeamID2Index = new Dictionary<int, int>();
            m_MapInternalChanger2Index = new Dictionary<int, int>();
        }

		#endregion

		/// <summary>
		/// Whether the controlling device runs in offline mode.
		/// </summary>
		protected internal bool IsOffline
		{
			get
			{
				// Offline mode is reported only when the controlling device is an NLO laser
				// device.
				return m_Device != null && m_Device is MTBRTCtrlDeviceLaserNLO && (m_Device as MTBRTCtrlDeviceLaserNLO).IsOffline;
			}
		}

		// Abstracts
		#region MTBCtrlBase overrides

		/// <summary>
		/// Initializes from XML.
		/// </summary>
		/// <param name="node">  The node.</param>
		/// <param name="toCompare">  The toCompare.</param>
		public override void InitFromXML(XmlNode node, MTBCtrlIdent toCompare)
		{
			if (node == null)
				return;

			if (log.IsDebugEnabled)
				log.Debug("InitFromXML - MTBRTCtrlLaserNLO");

			base.InitFromXML(node, toCompare);

			MTBRTCtrlLaserNLO toComp = null;
			if (toCompare != null)
			{
				toComp = (MTBRTCtrlLaserNLO)toCompare;
			}

			try
			{
				XmlNode attr = node["CalibrationDirectory"];
				if (attr != null)
				{
					CalibrationDirectory = attr.InnerText;
				}
				attr = node["ValidatedVersion"];
				if (attr != null)
				{
					ValidatedVersion = attr.InnerText;
				}
			}
			catch (Exception e)
			{
				// Any failure while reading the config child nodes is rethrown as a
				// configuration-file error naming this laser.
				throw new MTBException(MTBResource.Instance.GetResString("errConfigFile"), MTBExceptionCode.Conf_Errorconfigfile, e, new object[] { "NLO Laser \"" + this.Name + "\"" });
			}

			// Only a change in the validated version marks the configuration as changed.
			// CalibrationDirectory differences are not compared.
			if (toComp != null && !ConfigurationHasChanged && ValidatedVersion != toComp.ValidatedVersion)
			{
				ConfigurationHasChanged = true;
			}
		}

		/// <summary>
		/// Inits +> uses values from config file (XmlConfig)
		/// </summary>
		public override void Init()
		{
			if (log.IsDebugEnabled)
				log.Debug("Init - MTBRTCtrlLaserNLO");

			base.Init();

			// Offline mode strips beam components and internal features and marks everything not
			// installed. If no access mode is set, it falls back to emulated.
			if (IsOffline)
			{
				if (LaserBeams != null)
				{
					for (int idxBeam = 0; idxBeam < LaserBeams.Length; idxBeam++)
					{
						MTBRTCtrlLaserBeamNLO beam = LaserBeams[idxBeam] as MTBRTCtrlLaserBeamNLO;
						if (beam != null)
							beam.DeactivateComponentsForOfflineMode();
					}
				}

				foreach (string featureID in m_FeatureIDs)
				{
					IMTBComponent comp = m_Device.GetComponentFullConfig(featureID);
					if (comp != null)
						m_Device.RemoveComponent(comp.ID);
				}
				// m_FeatureIDs is cleared here, so the internal-component loop below does nothing
				// in offline mode.
				m_FeatureIDs.Clear();

                SetLaserState(MTBRTLaserStates.NotInstalled | MTBRTLaserStates.NotConnected);

				if ((m_Accessibility & (MTBAccessibility.MTBHardwareAvailable | MTBAccessibility.MTBEmulated)) == 0)
					m_Accessibility |= MTBAccessibility.MTBEmulated;
			}

			// initialize the beams
			if (LaserBeams != null)
			{
				for (int idxBeam = 0; idxBeam < LaserBeams.Length; idxBeam++)
				{
					MTBRTCtrlLaserBeamNLO beam = LaserBeams[idxBeam] as MTBRTCtrlLaserBeamNLO;
					if (beam == null)
					{
						log.ErrorFormat("MTBRTCtrlLaserNLO::Init({0}): Invalid beam type for beam {1}, must be NLO.", ID, LaserBeams[idxBeam] != null ? LaserBeams[idxBeam].ID : null);
						continue;
					}

					int beamID = GetUniqueIDForBeam(beam.ID);
					if (beamID < 0)
					{
						log.ErrorFormat("MTBRTCtrlLaserNLO::Init({0}): Unknown beam ({1}), ID could not be retrieved.", ID, beam.ID);
						continue;
					}

					int beamIndex = -1;
					// Duplicate backend IDs are skipped; the first beam that registered an ID
					// keeps it.
					if (m_MapBeamID2Index.TryGetValue(beamID, out beamIndex))
					{
						log.ErrorFormat("MTBRTCtrlLaserNLO::Init({0}): Unexpected beam ({1}), ID already assigned.", ID, beam.ID);
						continue;
					}

					if (log.IsDebugEnabled)
						log.DebugFormat("MTBRTCtrlLaserNLO::Init({0}): Adding beam {1} with ID {2:D}.", ID, beam.ID, beamID);

					// Each beam gets an initial None state so that later state updates find an
					// entry.
					m_BeamStates[beamID] = MTBRTLaserStates.None;
					m_MapBeamID2Index[beamID] = idxBeam;

					beam.SetControllingLaser(this, beamID);
				}
			}

			// Offline, the registered beams are marked not installed and not connected too.
			if (IsOffline)
			{
				foreach (int beamID in m_MapBeamID2Index.Keys)
					SetLaserStateForBeam(beamID, MTBRTLaserStates.NotInstalled | MTBRTLaserStates.NotConnected);
			}

			// Initialize internal components
			if (m_FeatureIDs != null)
			{
				for (int idxFeature = 0; idxFeature < m_FeatureIDs.Count; idxFeature++)
				{
					IMTBComponent comp = m_Device.GetComponentFullConfig(m_FeatureIDs[idxFeature]);
					if (comp == null)
						continue;

					if (comp is MTBRTCtrlLaserInternalChangerNLO)
					{
						MTBRTCtrlLaserInternalChangerNLO changer = comp as MTBRTCtrlLaserInternalChangerNLO;

						int changerID = GetUniqueIDForInternalChanger(changer.ID);
						if (changerID < 0)
						{
							log.ErrorFormat("MTBRTCtrlLaserNLO::Init({0}): Unknown changer ({1}), ID could not be retrieved.", ID, changer.ID);
							continue;
						}

						int changerIndex = -1;
						if (m_MapInternalChanger2Index.TryGetValue(changerID, out changerIndex))
						{
							log.ErrorFormat("MTBRTCtrlLaserNLO::Init({0}): Unexpected changer ({1}), ID already assigned.", ID, changer.ID);
							continue;
						}

						if (log.IsDebugEnabled)
							log.DebugFormat("MTBRTCtrlLaserNLO::Init({0}): Adding internal changer {1} with ID {2:D}.", ID, changer.ID, changerID);

						// Changers are mapped to their position within m_FeatureIDs, not within
						// LaserBeams.
						m_MapInternalChanger2Index[changerID] = idxFeature;

						changer.SetControllingLaser(this, changerID);
					}
                    else if (comp is ILaserFeatureNLO)
					{
						if (log.IsDebugEnabled)
							log.DebugFormat("MTBRTCtrlLaserNLO::Init({0}): Adding feature {1}.", ID, comp.ID);

						(comp as ILaserFeatureNLO).SetControllingLaser(this, 0);
					}
				}
			}
		}

		/// <summary>
		/// Retrieves initial configuration values directly from the hardware.
		/// </summary>
		public override bool InitFromHardware()
		{
			if (log.IsDebugEnabled)
				log.Debug("InitFromHardware - MTBRTCtrlLaserNLO");

			if (!base.InitFromHardware())
				return false;

			// Monitoring starts before calibration is loaded, so status events may arrive while
			// calibration is still missing.
			StartMonitoring(ID);

			//Create calibration Data
			CreateCalibrationData();
			if (m_CalibrationData != null)
			{
				// Determine storage folder
				string directory = String.Empty;
				if (MTBRTCalibrationHelper.FindCalibrationFilesDirectory(this, out directory))
				{
					// Request calibration from laser and merge with values in local file.
					if (m_CalibrationData.LoadOrCreateCalibration(directory, ID, null)) // Load or create
					{
						// Pass merged calibration to hardware
						MTBRTCalibration calData;
						if (m_CalibrationData.GetCalibration(out calData))
						{
							string infoMessages = string.Empty;
							string errorMessages = string.Empty;
							// Messages are newline-separated. Validation problems are only logged:
							// the calibration is still sent and initialisation still succeeds.
							m_CalibrationData.Validate(m_ID, ref infoMessages, ref errorMessages);
							if (infoMessages != string.Empty)
							{
								foreach (string info in infoMessages.Split(new char[] { '\n' }))
								{
									log.Warn(info);
								}
							}
							if (errorMessages != string.Empty)
							{
								foreach (string error in errorMessages.Split(new char[] { '\n' }))
								{
									log.Error(error);
								}
							}
							if (!SendCalibrationToHardware(calData))
							{
								log.Error("MTBRTCtrlLaserNLO::InitFromHardware(" + ID + "): Failed to send calibration data to hardware!");
							}
						}
						else
						{
							log.Error("MTBRTCtrlLaserNLO::InitFromHardware(" + ID + "): Failed to retrieve calibration data!");
						}
					}
					else
					{
						log.Error("MTBRTCtrlLaserNLO::InitFromHardware(" + ID + "): Failed to load calibration data from file!");
					}
				}
				else
				{
					log.Error("MTBRTCtrlLaserNLO::InitFromHardware(" + ID + "): Failed to determine calibration file folder!");
				}
			}

			// Calibration failures never fail hardware initialisation; only a base failure returns
			// false.
			return true;
		}

		/// <summary>
		/// Finishes the initialization -> for notifying about initialization done on the config observer.
		/// </summary>
		/// <returns>Whether successful (affects overall initialization state)</returns>
		public override bool FinishInitialization()
		{
			if (log.IsDebugEnabled)
				log.Debug("FinishInitialization - MTBRTCtrlLaserNLO");

			if (!base.FinishInitialization())
				return false;

			// Check validated laser version against hardware version found - must match at initialization
			if (ValidatedVersion != String.Empty && HardwareVersion != String.Empty && !ValidatedVersion.Equals(HardwareVersion))
			{
                log.WarnFormat("{0}: Hardware version mismatch: is {1}, should be {2}.", ID, HardwareVersion, ValidatedVersion);
				MTBRTLaserStates laserState;
				lock (m_LockState)
				{
					laserState = m_LaserState;
				}
				// ValidatedHardwareVersionMismatch is expected to lie in the persistent bits so that
				// later state events do not clear it. It is set outside the lock, as events may follow.
				SetLaserState(laserState | MTBRTLaserStates.ValidatedHardwareVersionMismatch);
            }

            m_HasOnOff = false; // yet
            m_Power = -1;       // Not available

			return true;
		}

		/// <summary>
		/// Uninitialize this instance. This prepares a shutdown of the MTB system, so you should clean up memory here.
		/// </summary>
		public override void Uninitialize()
		{
            // The laser is switched off before monitoring stops, so the last state change can
            // still be observed.
            LaserOff();
			StopMonitoring(ID);
			base.Uninitialize();
		}

		#endregion

		#region Assisting virtuals

		/// <summary>
		/// Passes calibration data to the laser hardware.
		/// </summary>
		/// <param name="calibrationData">The hardware-independent calibration data.</param>
		/// <returns>True if successfully sent all data to hardware.</returns>
		public virtual bool SendCalibrationToHardware(MTBRTCalibration calibrationData)
		{
			return true; // stub
		}

        #endregion

		#region IMTBBase

		public override bool StartMonitoring(string clientID)
		{
			if (!base.StartMonitoring(clientID))
				return false;

			foreach (string featureID in m_FeatureIDs)
			{
				IMTBComponent comp = m_Device.GetComponentFullConfig(featureID);
				if (comp != null)
					comp.StartMonitoring(clientID);
			}

            // LaserBeams is not null-checked here, unlike in Init.
            foreach (IMTBRTLaserBeam beam in LaserBeams)
			{
				if (beam != null)
					beam.StartMonitoring(clientID);
			}

			return true;
		}

		public override bool StopMonitoring(string clientID)
		{
			if (!base.StopMonitoring(clientID))
				return false;

			foreach (string featureID in m_FeatureIDs)
			{
				IMTBComponent comp = m_Device.GetComponentFullConfig(featureID);
				if (comp != null)
					comp.StopMonitoring(clientID);
			}

			foreach (IMTBRTLaserBeam beam in LaserBeams)
			{
				if (beam != null)
					beam.StopMonitoring(clientID);
			}

			return true;
		}
		#endregion

		#region Laser On/Off Implementation

		/// <summary>
		/// Gets the on off.This method must not block access to the devices internal on off state.
		///  It may query the device immediately but must not await the return of the underlying
		/// device via an event.
		/// </summary>
		/// <returns></returns>
		public override MTBOnOff GetOnOff()
		{
            lock (m_LockState)
            {
                // On means any radiating bit is set; the beam's own states are not considered.
                return (m_LaserState & RadiatingStatesMask) != 0
                    ? MTBOnOff.On
                    : MTBOnOff.Off;
            }
		}

		/// <summary>
		/// Override to implement the switch on/off operation. This is called synchronously within the <see cref="SetOnOff"/>
		/// method, which ensures the state is stored correctly upon return. It must be assured that all on/off caching mechanisms
		/// of derived classes are properly reset.
		/// </summary>
		/// <param name="onOff">The value to switch to.</param>
		/// <returns></returns>
		public override bool InternalSetOnOff(MTBOnOff onOff)
		{
			return false;
		}

		/// <summary>
		/// Gets the time in which the laser turns on (if its actually on).
		/// </summary>
		/// <returns>
		/// time in ms the laser has been on since it was enabled ...
		/// </returns>
		/// <remarks>
		/// - by default not available
		/// - Laser is not enabled: -1;
		/// - LaserEnable in ON: >= 0
		/// </remarks>
		public override int GetLaserEnableTime()
		{
			return -1;
		}
		/// <summary>
		/// The time the laser needs to achieve the warm up (<see cref="RemainingWarmUpTime"/> = 0).
		/// </summary>
		/// <remarks>
		///		- TimeSpan.MaxValue: warmup running, remaining time unknown
		///		- 0: no warmup necessary
		///</remarks>
		public override TimeSpan RemainingWarmUpTime
		{
			get
			{
				lock (m_LockState)
                {
					// The remaining warm-up time is unknown, so warming up reports MaxValue and
					// otherwise zero.
					return m_IsWarmingUp ? TimeSpan.MaxValue : TimeSpan.FromMilliseconds(0);
                }
            }
		}
        /// <summary>
		/// The absolute finish time for warmup in DateTime.
		/// </summary>
		/// <remarks>
		///		- DateTime.MaxValue: warmup running, finish time unknown
		///		- DateTime.Now: no warmup necessary
		///</remarks>
		public override DateTime WarmUpFinishTime 
        { 
            get 
            {
				lock (m_LockState)
				{
					return m_IsWarmingUp ? DateTime.MaxValue : DateTime.Now;
				}
            } 
        }
        /// <summary>
		/// Stores laser state as received via external event
		/// </summary>
		/// <param name="state">Laser/beam state</param>
		protected void SetLaserState(MTBRTLaserStates state)
		{
            MTBRTLaserStates prevState = MTBRTLaserStates.None;
            MTBRTLaserStates currState = MTBRTLaserStates.None;
            bool prevWarmingUp, currWarmingUp;

            lock (m_LockState)
            {
                prevState = m_LaserState;
                // Persistent bits such as a hardware version mismatch survive this update. A
                // caller can only clear them by writing m_LaserState directly.
                m_LaserState = (m_LaserState & PersistentStatesMask) | state;
                currState = m_LaserState;
                // The warm-up flag changes with the state, under the lock its getters take.
                prevWarmingUp = m_IsWarmingUp;
                m_IsWarmingUp = currWarmingUp = (currState & WarmupStatesMask) != 0;
            }

            // Events fire only on an actual change and are raised outside the lock, so subscribers
            // can call GetOnOff or RemainingWarmUpTime without deadlocking.
            if (prevState != currState)
            {
                if (log.IsDebugEnabled)
                    log.DebugFormat("{0}: Laser status: 0x{1:X8}.", ID, (int)currState);

                bool prevRadiating = (prevState & RadiatingStatesMask) != 0;
                bool currRadiating = (currState & RadiatingStatesMask) != 0;
                if (prevRadiating != currRadiating)
                    OnLaserOnOffChangedForced(currRadiating ? MTBOnOff.On : MTBOnOff.Off);

                if (prevWarmingUp != currWarmingUp)
                    OnWarmingUpChangedForced(currWarmingUp);

                bool prevChanging = (prevState & SettlingStatesMask) != 0;
                bool currChanging = (currState & SettlingStatesMask) != 0;
                if (prevChanging != currChanging)
                    m_Device.UpdateComponentIsBusy(this.ID, currChanging ? BusyState.SettlingStarted : BusyState.SettlingStopped);
            }
		}

        /// <summary>
        /// Stores laser state as received via external event
        /// </summary>
        /// <param name="beamID">Laser Beam ID</param>
        /// <param name="state">Laser/beam state</param>
        protected void SetLaserStateForBeam(int beamID, MTBRTLaserStates state)
        {
            MTBRTLaserStates prevState = MTBRTLaserStates.None;
            MTBRTLaserStates currState = MTBRTLaserStates.None;

            lock (m_LockState)
            {
                if (!m_BeamStates.TryGetValue(beamID, out prevState))
                    prevState = MTBRTLaserStates.None;

                // Beam states use the same persistent mask as the laser state. An unknown beam ID
                // starts from None and is still stored in the dictionary.
                currState = (prevState & PersistentStatesMask) | state;
                m_BeamStates[beamID] = currState;
            }

            if (prevState != currState)
            {
                if (log.IsDebugEnabled)
                    log.DebugFormat("{0}: Status for beam {1:D}: 0x{2:X8}.", ID, beamID, (int)currState);

                // The beam is notified with the incoming state, not with the merged currState that
                // keeps the persistent bits.
                int beamIndex = TryGetBeamIndexFromID(beamID);
                if (beamIndex >= 0)
                {
                    IMTBRTLaserBeam laserBeam = LaserBeams[beamIndex];
                    if (laserBeam is MTBRTCtrlLaserBeamNLO)
                        (laserBeam as MTBRTCtrlLaserBeamNLO).OnStatusChange(state);
               }
            }
        }

        /// <summary>
        /// Notifies subscribers of a new warmup-progress value.
        /// </summary>
        /// <param name="progress"></param>
        protected void OnWarmupProgressChanged(int progress)
        {
            MTBRTCtrlLaserWarmupProgressNLO feature = GetFeature<MTBRTCtrlLaserWarmupProgressNLO>();
            if (feature != null)
            {
                if (log.IsDebugEnabled)
                    log.DebugFormat("{0}: Current warmup = {1:D}", ID, progress);

                feature.UpdatePosition(progress);
            }
        }
        /// <summary>
        /// Retrieves the warmup-progress from the MTB backend and notifies about this progress.
        /// </summary>
        /// <returns>The current warmup-progress.</returns>
        internal int GetWarmupProgress()
        {
            int progress = ReadWarmupProgress();
            OnWarmupProgressChanged(progress);
            return progress;
        }
        /// <summary>
		/// Notifies subscribers of a new settled wavelength.
		/// Note: The settled value is always received after the current value.
		/// </summary>
		/// <param name="beamID"></param>
		/// <param name="wavelength"></param>
		protected void OnWavelengthSettled(int beamID, int wavelength)
		{
            int beamIndex = TryGetBeamIndexFromID(beamID);
            if (beamIndex >= 0)
            {
                MTBRTCtrlLaserWavelengthTunerNLO feature = LaserBeams[beamIndex].GetFeature<MTBRTCtrlLaserWavelengthTunerNLO>();
                if (feature != null)
                {
                    if (log.IsDebugEnabled)
                        log.DebugFormat("{0}: Wavelength for beam {1:D} settled @ {2:D} nm", ID, beamID, wavelength);

                    feature.UpdateSettled(wavelength);
                }
            }
		}
		/// <summary>
		/// Notifies subscribers of a new wavelength value.
		/// </summary>
		/// <param name="beamID"></param>
		/// <param name="wavelength"></param>
		protected void OnWavelengthChanged(int beamID, int wavelength)
		{
            int beamIndex = TryGetBeamIndexFromID(beamID);
            if (beamIndex >= 0)
            {
                MTBRTCtrlLaserWavelengthTunerNLO feature = LaserBeams[beamIndex].GetFeature<MTBRTCtrlLaserWavelengthTunerNLO>();
                if (feature != null)
                {
                    if (log.IsDebugEnabled)
                        log.DebugFormat("{0}: Current wavelength for beam {1:D} = {2:D} nm", ID, beamID, wavelength);

                    feature.UpdatePosition(wavelength);
                }
            }
		}
		/// <summary>
		/// Notifies subscribers of a new target wavelength.
		/// </summary>
		/// <param name="beamID"></param>
		/// <param name="wavelength"></param>
		protected void OnWavelengthTargetChanged(int beamID, int wavelength)
		{
            int beamIndex = TryGetBeamIndexFromID(beamID);
            if (beamIndex >= 0)
            {
                MTBRTCtrlLaserWavelengthTunerNLO feature = LaserBeams[beamIndex].GetFeature<MTBRTCtrlLaserWavelengthTunerNLO>();
                if (feature != null)
                {
                    if (log.IsDebugEnabled)
                        log.DebugFormat("{0}: Target wavelength for beam {1:D} = {2:D} nm", ID, beamID, wavelength);

                    feature.OnTargetPositionChanged(wavelength);
                }
            }
        }

        /// <summary>
		/// Retrieves the current wavelength value from the MTB backend and notifies subscribers of this value. 
		/// </summary>
        /// <param name="beamID"></param>
		/// <returns></returns>
		internal int GetWavelengthForBeam(int beamID)
		{
            // This call is made only to validate the beam ID: an unregistered ID throws
            // ArgumentOutOfRangeException before any hardware read.
            BeamID2Index(beamID);   // Throws ArgumentOutOfRangeException

            int wavelength = ReadWavelengthForBeam(beamID);
            OnWavelengthChanged(beamID, wavelength);
            return wavelength;
		}
		/// <summary>
		/// Sets a new target wavelength in the MTB backend.
		/// </summary>
		/// <param name="beamID"></param>
		/// <param name="wavelength"></param>
		/// <param name="mode"></param>
		/// <param name="timeout"></param>
		/// <returns></returns>
		internal bool SetWavelengthForBeam(int beamID, int wavelength, MTBCmdSetModes mode, int timeout)
		{
            BeamID2Index(beamID);   // Throws ArgumentOutOfRangeException

            // The target is reported to subscribers before the write, so it is announced even if
            // the write then fails or times out.
            OnWavelengthTargetChanged(beamID, wavelength);   // Feedback to frontend on changed target value.

            return WriteWavelengthForBeam(beamID, wavelength, mode, timeout);
		}
	    /// <summary>
	    /// Retrieves the wavelength limitation for the given buildup.
	    /// </summary>
		/// <param name="beamID"></param>
		/// <param name="minWavelength"></param>
		/// <param name="maxWavelength"></param>
		/// <returns>Whether the values could be retrieved.</returns>
		internal bool GetWavelengthLimitsForBeam(int beamID, out int minWavelength, out int maxWavelength)
		{
            BeamID2Index(beamID);   // Throws ArgumentOutOfRangeException

            return ReadWavelengthLimitsForBeam(beamID, out minWavelength, out maxWavelength);
        }

		/// <summary>
		/// Notifies subscribers of a new settled GDD position.
		/// Note: The settled value is always received after the current value.
		/// </summary>
		/// <param name="beamID"></param>
		/// <param name="position"></param>
		protected void OnGddPositionSettled(int beamID, int position)
		{
            int beamIndex = TryGetBeamIndexFromID(beamID);
            if (beamIndex >= 0)
            {
                MTBRTCtrlLaserGddPrecompensationNLO feature = LaserBeams[beamIndex].GetFeature<MTBRTCtrlLaserGddPrecompensationNLO>();
                if (feature != null)
                {
                    if (log.IsDebugEnabled)
                        log.DebugFormat("{0}: GDD for beam {1:D} settled @ {2:D}", ID, beamID, position);

                    feature.UpdateSettled(position);
                }
            }
		}
		/// <summary>
		/// Notifies subscribers of a new GDD position.
		/// </summary>
		/// <param name="beamID"></param>
		/// <param name="position"></param>
		protected void OnGddPositionChanged(int beamID, int position)
		{
            int beamIndex = TryGetBeamIndexFromID(beamID);
            if (beamIndex >= 0)
            {
                MTBRTCtrlLaserGddPrecompensationNLO feature = LaserBeams[beamIndex].GetFeature<MTBRTCtrlLaserGddPrecompensationNLO>();
                if (feature != null)
                {
                    if (log.IsDebugEnabled)
                        log.DebugFormat("{0}: Current GDD for beam {1:D} = {2:D}", ID, beamID, position);

                    feature.UpdatePosition(position);
                }
            }
		}
		/// <summary>
		/// Notifies subscribers of a new target GDD position.
		/// </summary>
		/// <param name="beamID"></param>
		/// <param name="position"></param>
		protected void OnGddPositionTargetChanged(int beamID, int position)
		{
            int beamIndex = TryGetBeamIndexFromID(beamID);
            if (beamIndex >= 0)
            {
                MTBRTCtrlLaserGddPrecompensationNLO feature = LaserBeams[beamIndex].GetFeature<MTBRTCtrlLaserGddPrecompensationNLO>();
                if (feature != null)
                {
                    if (log.IsDebugEnabled)
                        log.DebugFormat("{0}: Target GDD for beam {1:D} = {2:D}", ID, beamID, position);

                    feature.OnTargetPositionChanged(position);
                }
            }
        }
		/// <summary>
		/// Notifies subscribers of a new GDD range (for the current wavelength).
		/// </summary>
		/// <param name="beamID"></param>
		/// <param name="minPosition">Minimum GDD position.</param>
		/// <param name="maxPosition">Maximum GDD position.</param>
		protected void OnGddRangeChanged(int beamID, int minPosition, int maxPosition)
		{
            int beamIndex = TryGetBeamIndexFromID(beamID);
            if (beamIndex >= 0)
            {
                MTBRTCtrlLaserGddPrecompensationNLO feature = LaserBeams[beamIndex].GetFeature<MTBRTCtrlLaserGddPrecompensationNLO>();
                if (feature != null)
                {
                    if (log.IsDebugEnabled)
                        log.DebugFormat("{0}: GDD range for {1:D} nm: [{2:D}, {3:D}]", ID, ReadWavelengthForBeam(beamID), minPosition, maxPosition);

                    feature.SetGDDRange(minPosition, maxPosition);
                }
            }
		}

		/// <summary>
		/// Retrieves the current GDD position value from the MTB backend and notifies subscribers of this value. 
		/// </summary>
		/// <returns></returns>
		internal int GetGddPositionForBeam(int beamID)
		{
            BeamID2Index(beamID);   // Throws ArgumentOutOfRangeException

            int position = ReadGddPositionForBeam(beamID);
            OnGddPositionChanged(beamID, position);
            return position;
		}
		/// <summary>
		/// Sets a new target GDD posisition in the MTB backend.
		/// </summary>
		/// <param name="beamID"></param>
		/// <param name="position"></param>
		/// <param name="mode"></param>
		/// <param name="timeout"></param>
		/// <returns></returns>
		internal bool SetGddPositionForBeam(int beamID, int position, MTBCmdSetModes mode, int timeout)
		{
            BeamID2Index(beamID);   // Throws ArgumentOutOfRangeException

            OnGddPositionTargetChanged(beamID, position);   // Feedback to frontend on changed target value.

            return WriteGddPositionForBeam(beamID, position, mode, timeout);
		}
	    /// <summary>
	    /// Calculates the calibrated target GDD position for the given beam/wavelength.
	    /// </summary>
		/// <param name="beamID"></param>
		/// <param name="wavelength"></param>
		/// <param name="position"></param>
		/// <returns>Whether the position could be calculated.</returns>
		protected bool GetCalibratedGddPositionForWavelength(int beamID, int wavelength, out double position)
		{
            BeamID2Index(beamID);   // Throws ArgumentOutOfRangeException

            position = 0.0;

            if (m_CalibrationData != null)
            {
                // Any lookup failure from the calibration table is reported as false, with
                // position left at 0.0.
                try
                {
                    position = m_CalibrationData.GetGDDPositionForWavelength(beamID, wavelength);
                    return true;
                }
                catch
                {
                    // ignore
                }
            }
            return false;
        }
        /// <summary>
        /// Stores the current GDD position together with the current settled wavelength of the specified beam.
        /// </summary>
		/// <param name="beamID"></param>
		/// <returns>Whether the value could be stored.</returns>
		internal bool StoreCurrentGddPositionForBeam(int beamID)
		{
            // The stored GDD point pairs the live hardware wavelength with the feature's current
            // position in its first unit.
            int beamIndex = BeamID2Index(beamID);   // Throws ArgumentOutOfRangeException

            if (m_CalibrationData != null)
            {
                int wavelength = ReadWavelengthForBeam(beamID);

                MTBRTCtrlLaserGddPrecompensationNLO feature = LaserBeams[beamIndex].GetFeature<MTBRTCtrlLaserGddPrecompensationNLO>();
                if (feature != null)
                {
                    double position = feature.GetPosition(feature.GetPositionUnit(0));

                    return m_CalibrationData.AddGDDPosition(beamID, wavelength, position);
                }
            }

            log.ErrorFormat("Can't store GDD position for beam {0}: No calibration data or invalid configuration!", beamID);
            return false;
        }
	    /// <summary>
	    /// Resets the GDD position calibration table of the given beam.
	    /// </summary>
		/// <param name="beamID"></param>
		/// <returns>Whether the table could be reset.</returns>
		internal bool ResetGddPositionTableForBeam(int beamID)
		{
            BeamID2Index(beamID);   // Throws ArgumentOutOfRangeException

            if (m_CalibrationData != null)
            {
                return m_CalibrationData.ResetGDDPositionTable(beamID);
            }

            log.ErrorFormat("Can't reset GDD position table for beam {0}: No calibration data or invalid configuration!", beamID);
            return false;
        }
		/// <summary>
		/// Notifies subscribers of a new settled output power position.
		/// Note: The settled value is always received after the current value.
		/// </summary>
		/// <param name="beamID"></param>
		/// <param name="power"></param>
		protected void OnOutputPowerSettled(int beamID, int power)
		{
            int beamIndex = TryGetBeamIndexFromID(beamID);
            if (beamIndex >= 0)
            {
                MTBRTCtrlLaserOutputPowerNLO feature = LaserBeams[beamIndex].GetFeature<MTBRTCtrlLaserOutputPowerNLO>();
                if (feature != null)
                {
                    if (log.IsDebugEnabled)
                        log.DebugFormat("{0}: Output power settled @ {1:D}", ID, power);

                    feature.UpdateSettled(power);
                }
            }
		}
		/// <summary>
		/// Notifies subscribers of a new output power position.
		/// </summary>
		/// <param name="beamID"></param>
		/// <param name="power"></param>
		protected void OnOutputPowerChanged(int beamID, int power)
		{
            int beamIndex = TryGetBeamIndexFromID(beamID);
            if (beamIndex >= 0)
            {
                MTBRTCtrlLaserOutputPowerNLO feature = LaserBeams[beamIndex].GetFeature<MTBRTCtrlLaserOutputPowerNLO>();
                if (feature != null)
                {
                    feature.UpdatePosition(power);
                }
            }
		}
		/// <summary>
		/// Notifies subscribers of a new target output power position.
		/// </summary>
		/// <param name="beamID"></param>
		/// <param name="power"></param>
		protected void OnOutputPowerTargetChanged(int beamID, int power)
		{
            int beamIndex = TryGetBeamIndexFromID(beamID);
            if (beamIndex >= 0)
            {
                MTBRTCtrlLaserOutputPowerNLO feature = LaserBeams[beamIndex].GetFeature<MTBRTCtrlLaserOutputPowerNLO>();
                if (feature != null)
                {
                    if (log.IsDebugEnabled)
                        log.DebugFormat("{0}: Target output power for beam {1:D} = {2:D}", ID, beamID, power);

                    feature.OnTargetPositionChanged(power);
                }
            }
        }

		/// <summary>
		/// Retrieves the current output power position value from the MTB backend and notifies subscribers of this value. 
		/// </summary>
		/// <param name="beamID">Id of the wavelength</param>
		/// <returns></returns>
		internal int GetOutputPowerForBeam(int beamID)
		{
			BeamID2Index(beamID);   // Throws ArgumentOutOfRangeException

            int position = ReadOutputPowerForBeam(beamID);
            OnOutputPowerChanged(beamID, position);
            return position;
		}
		/// <summary>
		/// Sets a new target output power position in the MTB backend.
		/// </summary>
		/// <param name="beamID"></param>
		/// <param name="power"></param>
		/// <param name="mode"></param>
		/// <param name="timeout"></param>
		/// <returns></returns>
		internal bool SetOutputPowerForBeam(int beamID, int power, MTBCmdSetModes mode, int timeout)
		{
            BeamID2Index(beamID);   // Throws ArgumentOutOfRangeException

            OnOutputPowerTargetChanged(beamID, power);   // Feedback to frontend on changed target value.

            return WriteOutputPowerForBeam(beamID, power, mode, timeout);
		}

		/// <summary>
		/// Notifies subscribers of a new settled pump power position.
		/// Note: The settled value is always received after the current value.
		/// </summary>
		/// <param name="beamID">Id of the wavelength</param>
		/// <param name="power"></param>
		protected void OnPumpPowerSettled(int beamID, int power)
		{
            int beamIndex = TryGetBeamIndexFromID(beamID);
            if (beamIndex >= 0)
            {
                MTBRTCtrlLaserPumpPowerNLO feature = LaserBeams[beamIndex].GetFeature<MTBRTCtrlLaserPumpPowerNLO>();
                if (feature != null)
                {
                    if (log.IsDebugEnabled)
                        log.DebugFormat("{0}: Pump power for beam {1:D} settled @ {2:D} mW", ID, beamID, power);

                    feature.UpdateSettled(power);
                }
            }
        }

		/// <summary>
		/// Notifies subscribers of a new pump power position.
		/// </summary>
		/// <param name="beamID">Id of the wavelength</param>
		/// <param name="power"></param>
		protected void OnPumpPowerChanged(int beamID, int power)
		{
            int beamIndex = TryGetBeamIndexFromID(beamID);
            if (beamIndex >= 0)
            {
                MTBRTCtrlLaserPumpPowerNLO feature = LaserBeams[beamIndex].GetFeature<MTBRTCtrlLaserPumpPowerNLO>();
                if (feature != null) 
                {
                    feature.UpdatePosition(power);
                }
            }
		}

		/// <summary>
		/// Notifies subscribers of a new target pump power position.
		/// </summary>
		/// <param name="beamID">Id of the wavelength</param>
		/// <param name="power"></param>
		protected void OnPumpPowerTargetChanged(int beamID, int power)
		{
            int beamIndex = TryGetBeamIndexFromID(beamID);
            if (beamIndex >= 0)
            {
                MTBRTCtrlLaserPumpPowerNLO feature = LaserBeams[beamIndex].GetFeature<MTBRTCtrlLaserPumpPowerNLO>();
                if (feature != null)
                {
                    if (log.IsDebugEnabled)
                        log.DebugFormat("{0}: Target pump power for beam {1:D} = {2:D} mW", ID, beamID, power);

                    feature.OnTargetPositionChanged(power);
                }
            }
		}

		/// <summary>
		/// Retrieves the current pump power position value from the MTB backend and notifies subscribers of this value. 
		/// </summary>
		/// <param name="beamID">Id of the wavelength</param>
		/// <returns></returns>
		internal int GetPumpPowerForBeam(int beamID)
		{
            BeamID2Index(beamID);   // Throws ArgumentOutOfRangeException

            int position = ReadPumpPowerForBeam(beamID);
            OnPumpPowerChanged(beamID, position);
            return position;
		}
		/// <summary>
		/// Sets a new target pump power position in the MTB backend.
		/// </summary>
		/// <param name="beamID">Beam ID</param>
		/// <param name="power"></param>
		/// <param name="mode"></param>
		/// <param name="timeout"></param>
		/// <returns></returns>
		internal bool SetPumpPowerForBeam(int beamID, int power, MTBCmdSetModes mode, int timeout)
		{
            BeamID2Index(beamID);   // Throws ArgumentOutOfRangeException

            OnPumpPowerTargetChanged(beamID, power);   // Feedback to frontend on changed target value.

            return WritePumpPowerForBeam(beamID, power, mode, timeout);
		}

		/// <summary>
		/// Notifies subscribers of a new settled internal optimization position.
		/// Note: The settled value is always received after the current value.
		/// </summary>
		/// <param name="beamID">Id of the wavelength</param>
		/// <param name="optimizing"></param>
		protected void OnInternalOptimizationSettled(int beamID, int optimizing)
		{
            int beamIndex = TryGetBeamIndexFromID(beamID);
            if (beamIndex >= 0)
            {
                MTBRTCtrlLaserOptimizationNLO feature = LaserBeams[beamIndex].GetFeature<MTBRTCtrlLaserOptimizationNLO>();
                if (feature != null)
                {
                    if (log.IsDebugEnabled)
                        log.DebugFormat("{0}: Internal optimization for beam {1:D} settled @ {2:D}", ID, beamID, optimizing);

                    // Hardware reports optimisation positions zero-based, and the feature range
                    // starts at MinPosition. Example: a raw 0 with MinPosition 1 becomes position
                    // 1.
                    feature.UpdateSettled(optimizing + feature.MinPosition);
                }
            }
		}

		/// <summary>
		/// Notifies subscribers of a new internal optimization position.
		/// </summary>
		/// <param name="beamID">Id of the wavelength</param>
		/// <param name="optimizing"></param>
		protected void OnInternalOptimizationChanged(int beamID, int optimizing)
		{
            int beamIndex = TryGetBeamIndexFromID(beamID);
            if (beamIndex >= 0)
            {
                MTBRTCtrlLaserOptimizationNLO feature = LaserBeams[beamIndex].GetFeature<MTBRTCtrlLaserOptimizationNLO>();
                if (feature != null)
                {
                    if (log.IsDebugEnabled)
                        log.DebugFormat("{0}: Internal optimization for beam {1:D} = {2:D}", ID, beamID, optimizing);

                    feature.UpdatePosition(optimizing + feature.MinPosition);
                }
            }
        }

		/// <summary>
		/// Notifies subscribers of a new target internal optimization position.
		/// </summary>
		/// <param name="beamID">Id of the wavelength</param>
		/// <param name="optimizing"></param>
		protected void OnInternalOptimizationTargetChanged(int beamID, int optimizing)
		{
            int beamIndex = TryGetBeamIndexFromID(beamID);
            if (beamIndex >= 0)
            {
                MTBRTCtrlLaserOptimizationNLO feature = LaserBeams[beamIndex].GetFeature<MTBRTCtrlLaserOptimizationNLO>();
                if (feature != null)
                {
                    if (log.IsDebugEnabled)
                        log.DebugFormat("{0}: Target internal optimization for beam {1:D} = {2:D}", ID, beamID, optimizing);

                    // The target is cast to short, so a raw value plus MinPosition above 32767
                    // wraps around.
                    feature.OnTargetPositionChanged((short)(optimizing + feature.MinPosition));
                }
            }
		}

		/// <summary>
		/// Retrieves the current internal optimization maintenance position value from the MTB backend and notifies subscribers of this value. 
		/// </summary>
		/// <returns></returns>
		internal int GetInternalOptimizationForBeam(int beamID)
		{
            BeamID2Index(beamID);   // Throws ArgumentOutOfRangeException

            int optimizing = ReadInternalOptimizationForBeam(beamID);
            OnInternalOptimizationChanged(beamID, optimizing);
            return optimizing;
		}
		/// <summary>
		/// Sets a new target internal optimization position in the MTB backend.
		/// </summary>
		/// <param name="beamID">Beam ID</param>
		/// <param name="optimization"></param>
		/// <param name="mode"></param>
		/// <param name="timeout"></param>
		/// <returns></returns>
		internal bool SetInternalOptimizationForBeam(int beamID, int optimization, MTBCmdSetModes mode, int timeout)
		{
            BeamID2Index(beamID);   // Throws ArgumentOutOfRangeException

            OnInternalOptimizationTargetChanged(beamID, optimization);   // Feedback to frontend on changed target value.

            return WriteInternalOptimizationForBeam(beamID, optimization, mode, timeout);
		}

		/// <summary>
		/// Notifies subscribers of a new settled on/off position.
		/// Note: The settled value is always received after the current value.
		/// </summary>
		/// <param name="beamID">Id of the wavelength</param>
		/// <param name="stateOnOff"></param>
		protected void OnBeamOnOffSettled(int beamID, int stateOnOff)
		{
            int beamIndex = TryGetBeamIndexFromID(beamID);
            if (beamIndex >= 0)
            {
                MTBRTCtrlLaserBeamOnOffNLO feature = LaserBeams[beamIndex].GetFeature<MTBRTCtrlLaserBeamOnOffNLO>();
                if (feature != null)
                {
                    if (log.IsDebugEnabled)
                        log.DebugFormat("{0}: Beam {1:D} On/Off settled @ {2:D}", ID, beamID, stateOnOff);

                    // Beam on/off values from the hardware are zero-based and are shifted into the
                    // feature's position range.
                    feature.UpdateSettled(stateOnOff + feature.MinPosition);
                }
            }
		}

		/// <summary>
		/// Notifies subscribers of a new on/off position.
		/// </summary>
		/// <param name="beamID">Id of the wavelength</param>
		/// <param name="stateOnOff"></param>
		protected void OnBeamOnOffChanged(int beamID, int stateOnOff)
		{
            int beamIndex = TryGetBeamIndexFromID(beamID);
            if (beamIndex >= 0)
            {
                MTBRTCtrlLaserBeamOnOffNLO feature = LaserBeams[beamIndex].GetFeature<MTBRTCtrlLaserBeamOnOffNLO>();
                if (feature != null)
                {
                    if (log.IsDebugEnabled)
                        log.DebugFormat("{0}: Beam {1:D} On/Off = {2:D}", ID, beamID, stateOnOff);

                    feature.UpdatePosition(stateOnOff + feature.MinPosition);
                }
            }
		}

		/// <summary>
		/// Notifies subscribers of a new target on/off position.
		/// </summary>
		/// <param name="beamID">Id of the wavelength</param>
		/// <param name="stateOnOff"></param>
		protected void OnBeamOnOffTargetChanged(int beamID, int stateOnOff)
		{
            int beamIndex = TryGetBeamIndexFromID(beamID);
            if (beamIndex >= 0)
            {
                MTBRTCtrlLaserBeamOnOffNLO feature = LaserBeams[beamIndex].GetFeature<MTBRTCtrlLaserBeamOnOffNLO>();
                if (feature != null)
                {
                    if (log.IsDebugEnabled)
                        log.DebugFormat("{0}: Target beam {1:D} On/Off = {2:D}", ID, beamID, stateOnOff);

                    feature.OnTargetPositionChanged((short)(stateOnOff + feature.MinPosition));
                }
            }
		}

		/// <summary>
		/// Retrieves the current on/off position value from the MTB backend and notifies subscribers of this value. 
		/// </summary>
		/// <param name="beamID">Id of the wavelength</param>
		/// <returns></returns>
		internal int GetOnOffForBeam(int beamID)
		{
            BeamID2Index(beamID);   // Throws ArgumentOutOfRangeException

            int stateOnOff = ReadOnOffForBeam(beamID);
            OnBeamOnOffChanged(beamID, stateOnOff);
            return stateOnOff;
		}
		/// <summary>
		/// Sets a new target on/off position in the MTB backend.
		/// </summary>
		/// <param name="beamID">Beam ID</param>
		/// <param name="state"></param>
		/// <param name="mode"></param>
		/// <param name="timeout"></param>
		/// <returns></returns>
		internal bool SetOnOffForBeam(int beamID, int state, MTBCmdSetModes mode, int timeout)
		{
            BeamID2Index(beamID);   // Throws ArgumentOutOfRangeException

            OnBeamOnOffTargetChanged(beamID, state);   // Feedback to frontend on changed target value.

            return WriteOnOffForBeam(beamID, state, mode, timeout);
		}

		/// <summary>
		/// Notifies subscribers of a new settled position.
		/// Note: The settled value is always received after the current value.
		/// </summary>
		/// <param name="changerID">Id of the wavelength</param>
		/// <param name="position"></param>
		protected void OnInternalChangerPositionSettled(int changerID, int position)
		{
            MTBRTCtrlLaserInternalChangerNLO feature = GetInternalChangerFromID(changerID);
            if (feature != null)
            {
                if (log.IsDebugEnabled)
                    log.DebugFormat("{0}: Position for changer {1:D} settled @ {2:D}", ID, changerID, position);

                // Changer positions are zero-based in the backend and are offset by the feature's
                // MinPosition.
                feature.UpdateSettled(position + feature.MinPosition);
            }
        }

		/// <summary>
		/// Notifies subscribers of a new position.
		/// </summary>
		/// <param name="changerID">Id of the wavelength</param>
		/// <param name="position"></param>
		protected void OnInternalChangerPositionChanged(int changerID, int position)
		{
            MTBRTCtrlLaserInternalChangerNLO feature = GetInternalChangerFromID(changerID);
            if (feature != null)
            {
                if (log.IsDebugEnabled)
                    log.DebugFormat("{0}: Current position for changer {1:D} = {2:D}", ID, changerID, position);

                feature.UpdatePosition(position + feature.MinPosition);
            }
        }

		/// <summary>
		/// Notifies subscribers of a new target position.
		/// </summary>
		/// <param name="changerID">Id of the wavelength</param>
		/// <param name="position"></param>
		protected void OnInternalChangerPositionTargetChanged(int changerID, int position)
		{
            MTBRTCtrlLaserInternalChangerNLO feature = GetInternalChangerFromID(changerID);
            if (feature != null)
            {
                if (log.IsDebugEnabled)
                    log.DebugFormat("{0}: Target position for changer {1:D} = {2:D}", ID, changerID, position);

                // The target is narrowed to short, the same as for the other changer-like
                // features.
                feature.OnTargetPositionChanged((short)(position + feature.MinPosition));
            }
        }

		/// <summary>
		/// Retrieves the current position value from the MTB backend and notifies subscribers of this value. 
		/// </summary>
		/// <param name="changerID">Id of the wavelength</param>
		/// <returns></returns>
		internal int GetPositionForInternalChanger(int changerID)
		{
            ChangerID2Index(changerID);   // Throws ArgumentOutOfRangeException

            int position = ReadInternalChangerPosition(changerID);
            OnInternalChangerPositionChanged(changerID, position);
            return position;
		}
		/// <summary>
		/// Sets a new target position in the MTB backend.
		/// </summary>
		/// <param name="changerID">Changer ID</param>
		/// <param name="position"></param>
		/// <param name="mode"></param>
		/// <param name="timeout"></param>
		/// <returns></returns>
		internal bool SetPositionForInternalChanger(int changerID, int position, MTBCmdSetModes mode, int timeout)
		{
            ChangerID2Index(changerID);   // Throws ArgumentOutOfRangeException

            OnInternalChangerPositionTargetChanged(changerID, position);   // Feedback to frontend on changed target value.

            return WriteInternalChangerPosition(changerID, position, mode, timeout);
		}
		#endregion

        
        // Local
        #region Implementation

        //
        // Locals
        //
        private int BeamID2Index(int beamID)
        {
            int beamIndex = TryGetBeamIndexFromID(beamID);
            if (beamIndex < 0)
                throw new ArgumentOutOfRangeException("beamID");
            return beamIndex;
        }
        private int TryGetBeamIndexFromID(int beamID)
        {
            int beamIndex = -1;
            if (!m_MapBeamID2Index.TryGetValue(beamID, out beamIndex))
                return -1;

            // The stored index is checked again against LaserBeams, because the beam array may
            // have changed since registration.
            if (LaserBeams == null || beamIndex >= LaserBeams.Length)
                return -1;

            return beamIndex;
        }

        private int ChangerID2Index(int changerID)
        {
            int changerIndex = TryGetChangerIndexFromID(changerID);
            if (changerIndex < 0)
                throw new ArgumentOutOfRangeException("Invalid changer ID");
            return changerIndex;
        }
        private int TryGetChangerIndexFromID(int changerID)
        {
            int changerIndex = -1;
            if (!m_MapInternalChanger2Index.TryGetValue(changerID, out changerIndex))
                return -1;

            // The stored index must still fall within m_FeatureIDs, which offline Init clears.
            if (changerIndex >= m_FeatureIDs.Count)  
                return -1;

            return changerIndex;
        }
        private MTBRTCtrlLaserInternalChangerNLO GetInternalChangerFromID(int changerID)
        {
            int changerIndex = TryGetChangerIndexFromID(changerID);
            if (changerIndex < 0 || changerIndex >= m_FeatureIDs.Count)
                return null;

            // GetComponent is used here, whereas Init used GetComponentFullConfig, so a changer
            // that is not currently available resolves to null.
            IMTBComponent comp = m_Device.GetComponent(m_FeatureIDs[changerIndex]);
            if (comp == null || !(comp is MTBRTCtrlLaserInternalChangerNLO))
                return null;

            return (comp as MTBRTCtrlLaserInternalChangerNLO);
        }
        #endregion

        // Support logic
        #region Laser Validation Handling

        /// <summary>
        /// Does the calibration data generation / retrieval for the Celesta.
        /// </summary>
        protected abstract void CreateCalibrationData();
        #endregion

        #region Abstracts

        /// <summary>
        /// Retrieves the unique (to the backend) ID for the given beam name. 
        /// This is NOT the index within the beams list.
        /// </summary>
        /// <param name="beamName">Name of the beam as displayed to the user.</param>
        /// <returns>Unique ID of this beam or -1 if not available.</returns>
        protected abstract int GetUniqueIDForBeam(string beamName);
        /// <summary>
        /// Retrieves the unique (to the backend) ID for the given internal changer name. 
        /// This is NOT the index within the list.
        /// </summary>
        /// <param name="changerName">Name of the changer as displayed to the user.</param>
        /// <returns>Unique ID of this changer or -1 if not available.</returns>
        protected abstract int GetUniqueIDForInternalChanger(string changerName);

        protected abstract void CloseAllShutters();
        protected abstract void LaserOff();

        protected abstract int ReadWarmupProgress();

        protected abstract int ReadWavelengthForBeam(int beamID);
        protected abstract bool WriteWavelengthForBeam(int beamID, int wavelength, MTBCmdSetModes mode, int timeout);
        protected abstract bool ReadWavelengthLimitsForBeam(int beamID, out int minWavelength, out int maxWavelength);

        protected abstract int ReadGddPositionForBeam(int beamID);
        protected abstract bool WriteGddPositionForBeam(int beamID, int position, MTBCmdSetModes mode, int timeout);

        protected abstract int ReadOutputPowerForBeam(int beamID);
        protected abstract bool WriteOutputPowerForBeam(int beamID, int power, MTBCmdSetModes mode, int timeout);

        protected abstract int ReadPumpPowerForBeam(int beamID);
        protected abstract bool WritePumpPowerForBeam(int beamID, int power, MTBCmdSetModes mode, int timeout);

        protected abstract int ReadInternalOptimizationForBeam(int beamID);
        protected abstract bool WriteInternalOptimizationForBeam(int beamID, int optimization, MTBCmdSetModes mode, int timeout);

        protected abstract int ReadOnOffForBeam(int beamID);
        protected abstract bool WriteOnOffForBeam(int beamID, int state, MTBCmdSetModes mode, int timeout);

        protected abstract int ReadInternalChangerPosition(int changerID);
        protected abstract bool WriteInternalChangerPosition(int changerID, int position, MTBCmdSetModes mode, int timeout);
        #endregion
    }
}
