using System;
using System.Reflection;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Threading;

using log4net;

using ZENLELIO.MTB.Api;
using ZENLELIO.MTB.MTBRT.Kernel;

namespace ZENLELIO.MTB.MicControl
{
	/// <summary>
    /// MTB interface for the Spectra-Physics family (Mai-Tai, Innova, Tsunami and friends).
    /// </summary>
    /// <remarks>
    /// This class captures the common properties and methods available for the different model variants.
    /// </remarks>
    public abstract class MTBRTCtrlLaserNLO_SpectraBase
        : MTBRTCtrlLaserNLO
    {
        private static readonly ILog log =
            LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

    #region Variables
        /// <summary>
        /// The locker for all properties but WarmupPercent and OutputPower.
        /// </summary>
        private readonly Object m_LockWavelengthAndGdd = new Object();

        /// <summary>
        /// The locker for WarmupPercent and OutputPower.
        /// </summary>
        private readonly Object m_LockSimpleProperties = new Object();
        
        protected SpectraCommunication m_Communication;

        /// <summary>
        /// The percent.
        /// </summary>
        private int m_WarmupPercent;
        /// <summary>
        /// The power.
        /// </summary>
        private double m_OutputPower;
        /// <summary>
        /// The wavelength.
        /// </summary>
        private HardwarePropertyWithPolling m_Wavelength;
        /// <summary>
        /// The GDD unit.
        /// </summary>
        private SpectraDeepSeeUnitControl m_GDDUnit;

        /// <summary>
        /// The retriedOnce.
        /// </summary>
        private bool m_RetriedGddOnce;

        /// <summary>
        /// The worker thread.
        /// </summary>
        private Thread m_WorkerThread;
        /// <summary>
        /// The event that there is something to do.
        /// </summary>
        private AutoResetEvent m_EventDoJob;
        /// <summary>
        /// The event to stop the thread.
        /// </summary>
        private ManualResetEvent m_EventStopThread;
    #endregion
    #region Construction
        /// <summary>
        /// Initializes a new instance of the <see cref="ZENLELIO.MTB.MicControl.MTBRTCtrlLaserNLO_SpectraBase"/> class.
        /// </summary>
        /// <param name="device">Device.</param>
        public MTBRTCtrlLaserNLO_SpectraBase(MTBCtrlDevice device)
            : base(device)
        {
            // One communication object is shared with the GDD unit that derived classes pass to
            // SetGddUnit.
            m_Communication = new SpectraCommunication(device);
			m_WarmupPercent = 0;
            m_OutputPower = 0.0;
            // we asume that at least wavelength properties are there and can be accessed; signal default values in case of problems
            m_Wavelength = new HardwarePropertyWithPolling();

            m_GDDUnit = null;
            m_RetriedGddOnce = false;

            m_WorkerThread = null;
            m_EventDoJob = null;
            m_EventStopThread = null;
        }
    #endregion

        /// <summary>
        /// Gets the last read warmup progress in percent.
        /// </summary>
        /// <value>The warmup progress.</value>
        protected int WarmupPercent
        {
            get
            {
                lock (m_LockSimpleProperties)
                {
                    return m_WarmupPercent;
                }
            }
        }

    #region Override of HardwarePropertyWithPolling
    
        /// <summary>
        /// Reads the warmup progress. Used by the polling mechanism.
        /// </summary>
        /// <returns>The warmup progress in percent.</returns>
        protected override int ReadWarmupProgress()
        {
			lock (m_LockSimpleProperties)
			{
				return m_WarmupPercent;
			}
        }
        #endregion
    #region Override of MTBRTCtrlLaserNLO
        
        /// <summary>
        /// Reads the the wavelength limits for a beam from the laser hardware.
        /// </summary>
        /// <param name="beamID"> The beam ID.</param>
        /// <param name="minWavelength">The current minimal wavelength.</param>
        /// <param name="maxWavelength">The current maximal wavelength.</param>
        /// <returns>Returns if wavelength was read from hardware successfully.</returns>
        protected override bool ReadWavelengthLimitsForBeam(int beamID, out int minWavelength, out int maxWavelength)
        {
            if (0 != beamID)
            {
                throw new InvalidOperationException("Wavelength tuning not supported for beam " + beamID.ToString());
            }

            minWavelength = 0;
            maxWavelength = 0;

            // Offline, or without limits, a fallback range of 0..2000 nm is set so that clipping
            // still works, but false is still returned.
            if (!m_Wavelength.HasValidRange || IsOffline)
            {
                lock (m_LockWavelengthAndGdd)
                {
                    if (!IsOffline)
                    {
                        log.ErrorFormat("{0}: Hardware limits were not determined.", ID);
                    }
                    m_Wavelength.Min = 0;
                    m_Wavelength.Max = 2000;
                }
                return false;
            }
			lock (m_LockWavelengthAndGdd)
			{
				minWavelength = m_Wavelength.Min;
				maxWavelength = m_Wavelength.Max;
			}
			return true;
        }
        
        /// <summary>
        /// Reads the actual and target wavelength for a beam from the laser hardware.
        /// </summary>
        /// <param name="beamID"> The beam ID.</param>
        /// <returns>The wavelength.</returns>
        protected override int ReadWavelengthForBeam(int beamID)
        {
            if (0 != beamID)
            {
                throw new InvalidOperationException("Wavelength tuning not supported for beam " + beamID.ToString());
            }

			lock (m_LockWavelengthAndGdd)
			{
				return m_Wavelength.CurrentValue;
			}
        }
        
        /// <summary>
        /// Writes wavelength for a beam to hardware.
        /// </summary>
        /// <param name="beamID">The beam ID.</param>
        /// <param name="wavelength">The target wavelength.</param>
        /// <param name="mode">The mode.</param>
        /// <param name="timeout">The timeout in ms.</param>
        /// <returns>Returns if wavelength was written to hardware successfully.</returns>
        protected override bool WriteWavelengthForBeam(int beamID, int wavelength, MTBCmdSetModes mode, int timeout)
        {
            if (0 != beamID)
            {
                throw new InvalidOperationException("Wavelength tuning not supported for beam " + beamID.ToString());
            }
            
            lock (m_LockWavelengthAndGdd)
			{
				// Update target wavelength.
				int targetWavelength = wavelength;
				if (!m_Wavelength.IsValid(wavelength))
				{
					targetWavelength = m_Wavelength.MakeValid(wavelength);
					log.ErrorFormat("{0}: Wavelength out of range ({1:D} nm), clipping to {2:D} nm.",
					                ID, wavelength, targetWavelength);
				}
				// Offline there is no hardware; the target is taken as reached at once, and both
				// changed and settled are raised.
				if (IsOffline)
				{
					m_Wavelength.CurrentValue = targetWavelength;
					OnWavelengthChanged(0, targetWavelength);
					OnWavelengthSettled(0, targetWavelength);
					DoJob();
					return true;
				}
				if (log.IsDebugEnabled)
				{
					log.DebugFormat("{0}: Target wavelength = {1:D} nm", ID, targetWavelength);
				}
				// Only the request is stored here; the worker thread sends it in
				// ControlWavelength.
				m_Wavelength.RequestedValue = targetWavelength;
				
				if (HasGDD)
				{
					double precomp;
					// Each wavelength has its own calibrated GDD position, so the GDD target moves
					// along with the wavelength.
					if (GetCalibratedGddPositionForWavelength(0, targetWavelength, out precomp))
					{
						if (log.IsDebugEnabled)
						{
							log.DebugFormat("{0}: Calibrated GDD position = {1:F2}", ID, precomp);
						}
						OnGddPositionTargetChanged(0, (int)(precomp * 100.0));
						// Converted to hundredths and truncated; a calibration of 12.347 gives
						// 1234.
						m_GDDUnit.RequestedValue = (int)(precomp * 100.0);
					}
				}
            }
            
            // Called outside the lock, so the worker wakes without waiting on a lock this thread
            // holds.
            DoJob();
            
            return true;
        }
        
        /// <summary>
        /// Reads the current gdd precompensation from hardware.
        /// </summary>
        /// <param name="beamID">The beam ID.</param>
        /// <returns>Returns the current gdd precompensation.</returns>
        protected override int ReadGddPositionForBeam(int beamID)
        {
            if (0 != beamID || !HasGDD)
            {
                throw new InvalidOperationException("GDD-precompensation not supported for beam " + beamID.ToString());
            }
            lock (m_LockWavelengthAndGdd)
			{
				return m_GDDUnit.CurrentValue;
			}
        }
        
        /// <summary>
        /// Writes gdd position for a beam to hardware.
        /// </summary>
        /// <param name="beamID">The beam ID.</param>
        /// <param name="position">The target gdd position.</param>
        /// <param name="mode">The mode.</param>
        /// <param name="timeout">The timeout in ms.</param>
        /// <returns>Returns if gdd position was written to hardware successfully.</returns>
        protected override bool WriteGddPositionForBeam(int beamID, int position, MTBCmdSetModes mode, int timeout)
        {
            if (0 != beamID || !HasGDD)
            {
                throw new InvalidOperationException("GDD-precompensation not supported for beam " + beamID.ToString());
            }
            lock (m_LockWavelengthAndGdd)
			{
				m_GDDUnit.RequestedValue = position;
			}
			DoJob();
			return true;
        }
        
        /// <summary>
        /// Reads current output power of a beam.
        /// </summary>
        /// <param name="beamID">The beam ID.</param>
        /// <returns>The output power.</returns>
        protected override int ReadOutputPowerForBeam(int beamID)
        {
            if (0 != beamID)
            {
                throw new InvalidOperationException("Output power not supported for beam " + beamID.ToString());
            }
			lock (m_LockSimpleProperties)
			{
				// The power is stored as a double and reported in thousandths: 1.2345 becomes
				// 1234.
				return (int)(m_OutputPower * 1000);
			}
        }
        
        /// <summary>
        /// Writes output power to a beam.
        /// </summary>
        /// <param name="beamID">The beam ID.</param>
        /// <param name="power">The power.</param>
        /// <param name="mode">The mode.</param>
        /// <param name="timeout">The timeout.</param>
        /// <returns>Returns true on success.</returns>
        protected override bool WriteOutputPowerForBeam(int beamID, int power, MTBCmdSetModes mode, int timeout)
        {
        	throw new InvalidOperationException("Setting output power is not supported.");

        }
        
        /// <summary>
        /// Writes power to a beam.
        /// </summary>
        /// <param name="beamID">The beam ID.</param>
        /// <param name="power">The power.</param>
        /// <param name="mode">The mode.</param>
        /// <param name="timeout">The timeout.</param>
        /// <returns>Returns true on success.</returns>
        protected override bool WritePumpPowerForBeam(int beamID, int power, MTBCmdSetModes mode, int timeout)
        {
        	throw new InvalidOperationException("Setting pump power is not supported.");
        }
        #endregion
        #region Methods

		/// <summary>
		/// Only for derived classes with SpectraDeepSeeUnitControl
		/// </summary>
		/// <param name="unit">Unit.</param>
        protected void SetGddUnit(SpectraDeepSeeUnitControl unit)
        {
			lock (m_LockWavelengthAndGdd)
			{
				m_GDDUnit = unit;
			}
        }
    #region Helper methods
        /// <summary>
        /// Retrieve an integer value from an answer string that may contain additonal units.
        /// </summary>
        /// <param name="answer">The string to parse.</param>
        /// <returns>The integer value.</returns>
        protected int IntegerFromAnswer(String answer)
        {
            // Everything after the first '.' is dropped, so "800.5nm" gives 800 (truncated, not
            // rounded).
            int indexOfPoint = answer.IndexOf('.');
            if (indexOfPoint > 0)
            {
                answer = answer.Substring(0, indexOfPoint);
            }
            // The integer is taken from the first part before any non-digit. A leading sign or
            // text leaves an empty first part, and int.Parse then throws; callers treat that as a
            // format error.
            String[] parts = Regex.Split(answer, @"\D+");
            if (parts.Length < 1)
            {
                throw new Exception();
            }
            return int.Parse(parts[0]);
        }

        /// <summary>
        /// Retrieve an double value from an answer string.
        /// </summary>
        /// <param name="answer">The string to parse.</param>
        /// <returns>The double value.</returns>
        protected double DoubleFromAnswer(String answer)
        {
            // Splits on single non-digits and joins the first two parts with '.', so "1.234W"
            // gives 1.234. Only the first fraction is kept, and any sign is lost.
            String[] parts = Regex.Split(answer, @"\D");
            if (parts.Length < 1)
            {
                throw new Exception();
            }
            if (parts.Length == 1)
            {
                return double.Parse(parts[0], CultureInfo.InvariantCulture);
            }
            else
            {
                return double.Parse(parts[0] + "." + parts[1], CultureInfo.InvariantCulture);
            }
        }
        #endregion
    #region Update properties
		
		/// <summary>
		/// Queries the version from the Mai Tai.
		/// </summary>
		protected bool ReadHardwareVersion()
        {
			HardwareVersion = String.Empty;
			if (IsOffline)
			{
				return true;
			}

			String answer = String.Empty;
			//Fehler: Nach Reboot von MTBNetDevice scheint die erste
			//Message nie beantwortet zu werden.
			if (!m_Communication.SendCommandAndWaitForAnswer("*IDN?", out answer))
			{
				if (!m_Communication.SendCommandAndWaitForAnswer("*IDN?", out answer))
				{
					return false;
				}
			}
			log.InfoFormat("{0}: Hardware version: {1}", ID, answer);
			String[] splittedAnswer = answer.Split(',');
			// Only a reply with exactly four comma-separated fields is used; anything else leaves
			// HardwareVersion empty but still counts as success.
			if (splittedAnswer.Length != 4)
			{
				log.WarnFormat("{0}: Failed to evaluate hardware version: Unknown format.", ID);
				return true;
			}
			HardwareVersion = splittedAnswer[3].Replace(" ", "");
			return true;
        }
        
        /// <summary>
		/// Queries the current warmup progress.
        /// </summary>
        /// <returns>Returns if warmup progress was read from hardware successfully.</returns>
        protected bool ReadWarmupFromHardware()
        {
            if (IsOffline)
            {
                return true;
            }
            String answer = String.Empty;

            // Read current percent.
            if (!m_Communication.SendCommandAndWaitForAnswer("READ:PCTW?", out answer))
            {
                return false;
            }

            int percentInt = 0;
            try
            {
                percentInt = IntegerFromAnswer(answer);
            }
            catch
            {
                log.ErrorFormat("{0}: Failed to determine warmup progress, wrong response format.", ID);
                return false;
            }
			bool changed = false;
			lock (m_LockSimpleProperties)
			{
				if (m_WarmupPercent != percentInt) 
				{
					changed = true;
				}
				m_WarmupPercent = percentInt;
			}
			if (changed) 
			{
				// The event is raised outside the lock, so handlers may read properties that take
				// the same lock.
				OnWarmupProgressChanged(percentInt);
			}

            return true;
        }
        
        /// <summary>
		/// Queries the current output power.
        /// </summary>
        /// <returns>Returns if local output power was read from hardware successfully.</returns>
        protected bool ReadOutputPowerFromHardware()
        {
            if (IsOffline)
            {
                return true;
            }
            String answer = String.Empty;
            // Read current power.
            if (!m_Communication.SendCommandAndWaitForAnswer("READ:POW?", out answer))
            {
                return false;
            }

            double powerDouble = 0.0;
            try
            {
                powerDouble = DoubleFromAnswer(answer);
            }
            catch
            {
                log.ErrorFormat("{0}: Failed to determine output power, wrong response format.", ID);
                return false;
            }
			bool changed = false;
			lock (m_LockSimpleProperties)
			{
				if (m_OutputPower != powerDouble)
				{
					changed = true;
				}
				m_OutputPower = powerDouble;
			}
			if (changed)
			{
            	OnOutputPowerChanged(0, (int)(powerDouble * 1000.0));
            }
            return true;
        }

        /// <summary>
        /// Tunes to 800 nm on power-on, waits until the reading shows the tuning started, then
        /// requests the start wavelength again through the normal path. mustTune tells the caller
        /// whether a tune was issued.
        /// </summary>
        protected bool TuneForPowerOn(out bool mustTune)
        {
            mustTune = false;
            // Read current wavelength.
            if (!ReadWavelengthFromHardware())
            {
                log.ErrorFormat("{0}: Power on: Failed to read current wavelength.", m_ID);
                return false;
            }
            int startWavelength = ReadWavelengthForBeam(0);

            // If not 800 nm
            if (800 != startWavelength)
            {
                mustTune = true;
                if (log.IsDebugEnabled)
                {
                    log.DebugFormat("{0}: Power on: Tune to 800 nm (current: {1:D} nm).", m_ID, startWavelength);
                }
                // Tune to 800 nm and wait for done.
                if (!WriteWavelengthToHardware(800))
                {
                    log.ErrorFormat("{0}: Power on: Failed to tune to 800 nm.", m_ID);
                    return false;
                }
                int tries = 0;
			
			    // Wait a short time to see if tuning started.
			    do {
				    Thread.Sleep(100);
				    if (!ReadWavelengthFromHardware())
				    {
					    log.ErrorFormat("{0}: Power on: Failed to read current wavelength.", m_ID);
					    return false;
				    }
			    } while ((ReadWavelengthForBeam(0) == startWavelength) && (++tries <= 10));
			
			    if (ReadWavelengthForBeam(0) == startWavelength)
			    {
				    log.ErrorFormat("{0}: Power on: Failed to start tuning to 800 nm.", m_ID);
				    return false;
			    }
            }

            lock(m_LockWavelengthAndGdd)
			{
	            // The start wavelength is restored only if no other target is pending; a newer
	            // request takes precedence.
	            if (!m_Wavelength.MustMove)
	            {
	            	if (log.IsDebugEnabled)
	            	{
		                log.DebugFormat("{0}: Power on: Restoring wavelength: {1:D} nm).", m_ID, startWavelength);
					}
					OnWavelengthTargetChanged(0, startWavelength);
					WriteWavelengthForBeam(0, startWavelength, MTBCmdSetModes.CSM_IMMEDIATE_ACTION, 0);

	            }
            }

            return true;
        }

		/// <summary>
		/// Queries the current wavelength.
		/// </summary>
        /// <returns>Returns if wavelength was read from hardware successfully.</returns>
        protected bool ReadWavelengthFromHardware()
        {
            if (IsOffline)
            {
                return true;
            }
            String answer = String.Empty;
            // Read current wavelength.
            if (!m_Communication.SendCommandAndWaitForAnswer("READ:WAV?", out answer))
            {
                return false;
            }

            int wavelengthInt = 0;
            try
            {
                wavelengthInt = IntegerFromAnswer(answer);
            }
            catch
            {
                log.ErrorFormat("{0}: Failed to determine wavelength, wrong response format.", ID);
                return false;
            }
            bool changedWavelength = false;
            lock (m_LockWavelengthAndGdd)
			{
	            m_Wavelength.CurrentValue = wavelengthInt;
	            // Only a real change raises the wavelength changed event, so polling does not
	            // flood listeners.
	            changedWavelength = m_Wavelength.IsChanged;
            }
            if (changedWavelength)
            {
                OnWavelengthChanged(0, wavelengthInt);
            }
            return true;
        }

		/// <summary>
		/// Tunes the wavelength to the target.
		/// </summary>
		/// <returns>True if success.</returns>
        private bool WriteWavelengthToHardware()
        {
            int wavelength = 0;
            lock (m_LockWavelengthAndGdd)
			{
	            if (!m_Wavelength.MustMove)
	            {
	                return true;
	            }

	            wavelength = m_Wavelength.RequestedValue;
            	
            }
            // The command is sent outside the lock, so the slow serial exchange does not block
            // readers.
            if (!WriteWavelengthToHardware(wavelength))
            {
                return false;
            }
            lock (m_LockWavelengthAndGdd)
            {
	            m_Wavelength.Start();
	            // stop polling until read from hardware
	            if (HasGDD)
	            {
	                m_GDDUnit.InvalidateRange();
	            }
            }
            return true;
        }
        
        /// <summary>
        /// Tries to set the laser wavelength to the new target wavelength.
        /// </summary>
        /// <param name="wavelength">target wavelength</param>
        /// <returns>Returns if wavelength tuning was started successfully.</returns>
        protected bool WriteWavelengthToHardware(int wavelength)
        {
            if (IsOffline)
            {
                return true;
            }
            String commandString = String.Format("WAV {0:D}", wavelength);
            if (log.IsDebugEnabled)
            {
                log.DebugFormat("{0}: Set wavelength to {1:D} nm", ID, wavelength);
            }
            if (!m_Communication.SendCommand(commandString))
            {
                log.ErrorFormat("{0}: Failed to set wavelength to {1:D}.", ID, wavelength);
                return false;
            }
            return true;
        }
        #endregion
    #region GDD-precompensation handling
		
		/// <summary>
		/// True if laser has GDD
		/// </summary>
		/// <value><c>true</c> if GDD; otherwise, <c>false</c>.</value>
		protected bool HasGDD
		{
			get
			{
				if (IsOffline)
				{
					return false;
				}
				// Offline always counts as having no GDD, so every GDD path is skipped.
				return m_GDDUnit != null;
			}
		}
		
		/// <summary>
		/// Read GDD limits from Hardware.
		/// </summary>
		/// <returns>True if laser has GDD</returns>
		private bool ReadGddRangeFromHardware()
		{
			if (IsOffline)
			{
				return true;
			}
			if (!HasGDD)
			{
				return false;
			}
			// read gdd limits
			if (!m_GDDUnit.ReadRange())
			{
				return false;
			}
			int gddMin = 0;
			int gddMax = 0;
			lock (m_LockWavelengthAndGdd)
			{
				gddMin = m_GDDUnit.Min;
				gddMax = m_GDDUnit.Max;
			}
			OnGddRangeChanged(0,gddMin,gddMax);
			return true;
		}
		
		/// <summary>
		/// Reads current GDD position from hardware.
		/// </summary>
		/// <returns>True if laser has GDD</returns>
		private bool ReadGddPositionFromHardware()
		{
			if (IsOffline)
			{
				return true;
			}
			if (!HasGDD)
			{
				return false;
			}
			if (!m_GDDUnit.ReadPosition())
			{
				log.ErrorFormat("{0}: Failed to determine GDD position.", ID);
				return false;
			}
			int currentGddPosition = 0;
			bool changed = false;
			lock (m_LockWavelengthAndGdd)
			{
				currentGddPosition = m_GDDUnit.CurrentValue;
				changed = m_GDDUnit.IsChanged;
			}
			if (changed)
			{
				OnGddPositionChanged(0, currentGddPosition);
			}
			return true;
		}
		
		/// <summary>
		/// Moves GDD to target position.
		/// </summary>
		/// <returns>True if laser has GDD</returns>
		private bool WriteGddPositionToHardware()
		{
			if (IsOffline)
			{
				return true;
			}
			if (!HasGDD)
			{
				return false;
			}
			// Set after the laser rejected the previous target; this is the attempt with freshly
			// read limits.
			if (m_RetriedGddOnce)
			{
				log.InfoFormat("{0}: Set GDD position (2nd try)...", ID);
			}

			bool result = true;
			try 
			{
				result = m_GDDUnit.WritePosition();
				m_RetriedGddOnce = false;
			}
			
			catch (ArgumentOutOfRangeException)
			{
				// wrong range for gdd
				lock (m_LockWavelengthAndGdd)
				{
					// First rejection: the range is invalidated so the next try reads the limits
					// again. Second rejection: the unit is reset and the counter cleared, so the
					// loop does not retry forever. result stays true in both cases.
					if(!m_RetriedGddOnce) 
					{
						m_GDDUnit.InvalidateRange();
						m_RetriedGddOnce = true;
					}
					else
			        {
			            m_GDDUnit.Reset();
			            m_RetriedGddOnce = false;
			        } 
				}
			}
			return result;
		}
    #endregion
    #endregion
    #region Startup procedures
    
        /// <summary>
        /// Init this instance.
        /// Corresponds to EINITIALIZE subrole
        /// </summary>
		public override void Init()
        {
			if (log.IsDebugEnabled)
			{
				log.Debug("Init - MTBRTCtrlLaserNLO_SpectraBase");
			}
			// base implementation registers on device events
			// but first: initialize communication
			base.Init();
			m_Communication.Name = this.ID;
			// if no gdd
			if (!HasGDD)
			{
				foreach (IMTBRTLaserBeam laserBeam in LaserBeams)
				{
					MTBRTCtrlLaserBeamNLO laserBeamNLO = laserBeam as MTBRTCtrlLaserBeamNLO;
					if (laserBeamNLO != null)
					{
						// A model without a GDD unit must disable precompensation on every NLO
						// beam, or clients would offer it.
						laserBeamNLO.DeactivateGddPrecompensation();
					}
				}
			}
        }
        
        /// <summary>
        /// Called to init this instance from hardware.
        /// Corresponds to GETINITIALIZATIONDATA subrole
        /// </summary>
        /// <returns>Returns true on success.</returns>
		public override bool InitFromHardware()
        {
			if (log.IsDebugEnabled)
			{
				log.Debug("InitFromHardware - MTBRTCtrlLaserNLO_SpectraBase");
			}
			// base implementation queries limits and current values
			if (!base.InitFromHardware()) 
			{
				// first thing to do is to check communication (und determine limits)
				return false;
			}
            if (IsOffline)
            {
                return true;
            }

            //Read hardware version
            if (!ReadHardwareVersion())
            {
            	log.ErrorFormat("{0}: Failed to initialize, laser is not responding.", ID);
                return false;
            }
			
            // Sent without checking the reply.
            m_Communication.SendCommand("TIM:WATC 0");
            
            // Read possible wavelength limits.
            String answerMin = String.Empty;
            String answerMax = String.Empty;
            // Both limits must be read. A partial read fails initialization rather than leaving a
            // mixed range.
            if (m_Communication.SendCommandAndWaitForAnswer("WAV:MIN?", out answerMin)
                && m_Communication.SendCommandAndWaitForAnswer("WAV:MAX?", out answerMax))
            {
                try
                {
                    lock (m_LockWavelengthAndGdd)
					{
	                    m_Wavelength.Min = IntegerFromAnswer(answerMin);
	                    m_Wavelength.Max = IntegerFromAnswer(answerMax);
                    }
                }
                catch
                {
                    log.ErrorFormat("{0}: Failed to determine wavelength limits, wrong response format.", ID);
                    return false;
                }
            }
            else
            {
                log.ErrorFormat("{0}: Failed to determine wavelength limits, laser is not responding.", ID);
                return false;
            }

			//Don't care about WarmupState

            // Read current wavelength.
            if (!ReadWavelengthFromHardware())
            {
                return false;
            }
            
            // if laser type has gdd read gdd limits and current value
            if (HasGDD)
            {
    			// Read gdd limits.
    			if (!ReadGddRangeFromHardware())
    			{
    				return false;
    			}
    
    			// Read current gdd position.
    			if (!ReadGddPositionFromHardware())
    			{
    				return false;
    			}
            }

            return true;
        }
		
		/// <summary>
		/// Called when initialization is finished.
		/// Corresponds to FINISHINITIALIZATIONDATA subrole
		/// </summary>
		/// <returns>Returns true on success.</returns>
		public override bool FinishInitialization()
        {
			if (log.IsDebugEnabled)
			{
				log.Debug("FinishInitialization - MTBRTCtrlLaserNLO_SpectraBase");
			}
			// base impl sets InitializationFinished flag
			if (!base.FinishInitialization()) 
			{
				return false;
			}
            if (IsOffline)
            {
                return true;
            }

            // Check if we know the range, set a default if it's not the case
            lock (m_LockWavelengthAndGdd)
			{
	            if (!m_Wavelength.HasValidRange)
	            {
	                log.ErrorFormat("{0}: Hardware limits were not determined.", ID);
	                // Same 0..2000 nm fallback as ReadWavelengthLimitsForBeam, so clipping works
	                // once the worker runs.
	                m_Wavelength.Min = 0;
	                m_Wavelength.Max = 2000;
	            }
			}
			// The events are created before the thread starts, because the thread reads them at
			// once, and DoJob does nothing while they are null.
			m_EventDoJob = new AutoResetEvent(false);
            m_EventStopThread = new ManualResetEvent(false);
            m_WorkerThread = new Thread(() => ControlAndUpdateProperties(this));
            m_WorkerThread.Name = "LaserControllingThread:" + m_ID;
            m_WorkerThread.Start();

			// make sure the thread is running before continue
			while (!m_WorkerThread.IsAlive)
			{}

			// trigger initial hardware communication
			DoJob();

			return true;
        }
        
        /// <summary>
        /// Called to init this instance with calibration.
        /// Corresponds to LOADCALIBRATIONDATA subrole
        /// </summary>
        /// <param name="calibrationData">The calibration data.</param>
        /// <returns>Returns true on success.</returns>
        public override bool SendCalibrationToHardware(MTBRTCalibration calibrationData)
        {
            if (!base.SendCalibrationToHardware(calibrationData))
            {
                return false;
            }
            if (HasGDD)
            {
            	object[] calibrationList = calibrationData != null ? calibrationData.CalibrationList : null;
	            if (calibrationList == null || calibrationList.Length == 0)
        	    {
            	    return true;
	            }

            	for (int i = 0; i < calibrationList.Length; i++)
            	{
                	MTBRTCalibrationListUniqueData uniqueCalibration =
                    	         calibrationList[i] as MTBRTCalibrationListUniqueData;
                	if (uniqueCalibration == null)
                	{
                    	continue;
                	}
                	
                	string paramValue = null;
                	// Only the first entry of the unique-data type is looked at; a missing or
                	// unparsable GDDIdleTime keeps the current idle time.
                	if (!uniqueCalibration.GetValue("GDDIdleTime", out paramValue))
                	{
                    	break;
                	}
                	double idletime = 1.0;
                	if (!double.TryParse(paramValue, NumberStyles.Float,
                        	                 CultureInfo.InvariantCulture,
                            	             out idletime))
                	{
                    	break;
					}
					// Seconds, and IdleTime only ever raises the stored value.
					m_GDDUnit.IdleTime = idletime;
					break;
            	}
            }
			return true;
        }
        
        /// <summary>
        /// Called when object is uninitialized
        /// </summary>
        public override void Uninitialize()
        {
            if (m_WorkerThread != null)
            {
                // Stop is set before the job event, so the woken thread sees the stop request in
                // the same pass.
                m_EventStopThread.Set();
                m_EventDoJob.Set();
                // Give thread 5 seconds to join.
	            try
	            {
	                // Waits 5 s so the thread can close the shutters before it is aborted.
	                if (!m_WorkerThread.Join(5000) && m_WorkerThread.IsAlive)
	                {
	                    m_WorkerThread.Abort();
	                }
	            }
	            catch(Exception ex) 
	            {
	                log.ErrorFormat("{0}: Failed to stop the worker thread: \"{1}\"", ID, ex.Message);
	            }
            }
            
			base.Uninitialize();
        }
    #endregion
    
    #region Polling thread
    
		/// <summary>
		/// The static method to use in the thread.
		/// </summary>
		/// <param name="laser">This laser.</param>
		private static void ControlAndUpdateProperties(MTBRTCtrlLaserNLO_SpectraBase laser)
		{

			if (laser == null)
			{
				log.ErrorFormat("Failed to start worker thread: No laser object.");
				return;
			}

			int timeout = 1000;
			try
			{
	            // Loop until stopping is triggered.
	            while (true)
	            {
	                // Wait for do something event or every seconds.
	                laser.m_EventDoJob.WaitOne(timeout, true);
       			
					// Read current status from hardware.
					laser.UpdateLaserStatus();
					laser.ControlLaserOnOff();
					
					laser.ControlShutters();
					
	
	                // Check if we should stop.
	                if (laser.m_EventStopThread.WaitOne(0))
	                {
	                    break;
	                }
	
	                // Wavelength is handled before GDD; while tuning is busy, CanSetGddPosition
	                // holds the GDD move back.
	                laser.ControlWavelength();
	                laser.ControlInternalOptimization();
	                laser.ControlGddPosition();
	                // Read current status from hardware.
	                laser.UpdatePower();

                    timeout = laser.UpdateInterval;
	            }
	            // After stopping is triggered, only close the external and internal
	            // shutter if they are open.
	            laser.CloseAllShutters();
	            laser.WaitForShuttersClosed();
			}
			catch (Exception e)
			{
			    log.ErrorFormat("{0}: Worker thread: Caught exception: \"{1}\".", laser.ID, e.Message);
			}
		}
        /// <summary>
        /// Gets the update interval.
        /// </summary>
        /// <value>The update interval.</value>
		protected virtual int UpdateInterval
		{
			get
			{
				// Faster polling while moving, so settle events arrive within about 200 ms.
				if ( m_Wavelength.IsMoving || (HasGDD && m_GDDUnit.IsMoving))
				{
					return 200;
				}
				else
				{
					return 1000;
				}
			}
		}
		
        /// <summary>
        /// Signals worker thread to do something
        /// </summary>
        protected void DoJob()
		{
			if (m_WorkerThread != null && m_EventDoJob != null)
			{
				m_EventDoJob.Set();
			}
		}

        /// <summary>
        /// Updates the power properties.
        /// </summary>
        protected virtual void UpdatePower()
        {
			if (IsOffline)
			{
				return;
			}

            // Read current output power.
            ReadOutputPowerFromHardware();
        }
        #endregion
        #region Handling of wavelength and sub-system wavelength tuning

		/// <summary>
        /// Controls status for wavelength changes.
        /// </summary>
        /// <returns>Returns true if laser is busy.</returns>
        protected bool IsTuning()
        {
            if(IsOffline)
            {
                return false;
            }
			bool isMoving = false;
			lock(m_LockWavelengthAndGdd)
			{
            	isMoving = m_Wavelength.IsMoving;
			}
			if (isMoving) 
			{
				ReadWavelengthFromHardware();
			}
			bool isSettled = false;
			int newPosition = 0;
	        lock(m_LockWavelengthAndGdd)
	        {
	            if (m_Wavelength.IsBusy)
	            {
	            	return true;
	            }
	            if (m_Wavelength.IsSettled)
	            {
	            	isSettled = true;
	            	newPosition = m_Wavelength.CurrentValue;
	            }
	        }
	        // we can't call OnWavelengthSettled inside lock of property since CanSetWavelength may be called directly or triggered by stop event
	        if (isSettled)
	        {
            	OnWavelengthSettled(0, newPosition);
            	ReadGddRangeFromHardware();
	        }
            return false;
        }

        /// <summary>
        /// Returns current state of internals and whether tuning is ok.
        /// </summary>
        /// <returns>True if wavelength can be set.</returns>
        protected virtual bool CanSetWavelength()
        {
            // avoid conflict with simultaneous tuning of wavelength and gdd-position
            lock (m_LockWavelengthAndGdd)
			{
	            // Wavelength tuning waits while the GDD optics move; CanSetGddPosition applies the
	            // same rule the other way.
	            if (HasGDD && m_GDDUnit.IsMoving)
	            {
	                return false;
	            }
			}
			return true;
        }

        /// <summary>
        /// Checks current hardware state and performs wavelength changes if needed.
        /// </summary>
        protected void ControlWavelength()
        {
			if (IsOffline)
			{
				return;
			}
			lock (m_LockWavelengthAndGdd)
			{
            	if (!m_Wavelength.MustMove)
            	{
                	return;
            	}
				if (!CanSetWavelength())
				{
					return;
				}
            }

            // Runs outside the lock; the overload checks MustMove again before sending.
            WriteWavelengthToHardware();
        }
        #endregion


        #region Handling of GDD position and sub-system GDD tuning

        /// <summary>
        /// Checks whether gdd position has to be changed and performs the change
        /// </summary>
        protected void ControlGddPosition()
        {
			if (IsOffline)
			{
				return;
			}
			if (!HasGDD)
			{
				return;
			}
			lock (m_LockWavelengthAndGdd)
			{
				if (!m_GDDUnit.MustMove)
				{
					return;
				}
				if (!CanSetGddPosition())
				{
					return;
				}
			}
			WriteGddPositionToHardware();
        }

        /// <summary>
        /// Determines if laser is in the process of changing the GDD position of the 
        /// used subsystem (internal optics) or is otherwise busy.
        /// </summary>
        /// <returns>True if laser is busy and GDD cant be changed</returns>
        protected bool IsGddPositioning()
        {
			if (!HasGDD)
			{
				return false;
			}
            // For polling if gdd is moving and read back status from hardware
			if (m_GDDUnit.IsMoving) 
			{
				ReadGddPositionFromHardware();
			}
			// Check and return gdd status
			if (m_GDDUnit.IsMoving)
			{
				return true;
			}

			// Get information if gdd is settled
			bool isSettled = false;
			int position = 0;
			lock (m_LockWavelengthAndGdd)
			{
				if (m_GDDUnit.IsBusy)
				{
					return true;
				}
				if (m_GDDUnit.IsSettled)
				{
					isSettled = true;
					position = m_GDDUnit.CurrentValue;
				}
			}

			// Signal gdd settled if necessary
			if (isSettled)
			{
				OnGddPositionSettled(0, position);
			}
			return false;
        }

        /// <summary>
        /// Returns whether the gdd position can be changed now
        /// </summary>
        /// <returns>false if wavelength tuning is active or gdd is moving</returns>
        protected virtual bool CanSetGddPosition()
        {
			// gdd position equals wavelength tuning in that respect.
			lock (m_LockWavelengthAndGdd)
			{
	            if (m_Wavelength.IsBusy)
	            {
	                return false;
	            }
	            // Do not set GDD position while tuning or moving.
				if (m_GDDUnit.IsMoving)
				{
					return false;
				}
			}
			return true;
        }
        #endregion
        #region Local laser management (these properties are no AUTOMATION related properties)
        protected abstract void WaitForShuttersClosed();

       
       /// <summary>
       /// Read the status of the laser from hardware
       /// </summary>
        protected abstract void UpdateLaserStatus();
       

        /// <summary>
        /// Evaluate the internal laser status and process the on/off if necessary
        /// </summary>
		protected abstract void ControlLaserOnOff();
        
        /// <summary>
        /// Control the internal and external shutter
        /// </summary>
        protected abstract void ControlShutters();
        
        /// <summary>
        /// Performs internal optimization in case of a bleaching laser head
        /// </summary>
        protected abstract void ControlInternalOptimization();
        #endregion
    }
}
