using System;
using System.Globalization;
using System.Threading;
using System.Diagnostics;
using System.Reflection;

using ZENLELIO.MTB.Api;

namespace ZENLELIO.MTB.MicControl
{
  public abstract class MTBRTCtrlLaserNLO_CoherentBase : MTBRTCtrlLaserNLO
  {

    #region Member-Variablen

    private static readonly log4net.ILog log = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

    private readonly object m_LockWavelengthAndGdd = new object();
    private readonly object m_LockSimpleProperties = new object();

    protected ChameleonCommunication m_Communication;
    private HardwarePropertyWithoutReadout m_Wavelength = null;
    private ChameleonGddUnitControl m_GDDUnit = null;
    private double m_OutputPower;
    private bool m_IsTuning;


    #endregion

    #region Thread-Behandlung


    private Thread m_WorkerThread = null;
    private AutoResetEvent m_EventDoJob = null;
    private ManualResetEvent m_EventStopThread = null;
    #endregion

    #region Konstruktoren
    /// <summary>
    /// Initialisiert eine neue Instanz der <see cref="MTBRTCtrlLaserNLO_CoherentBase"/>-Klasse.
    /// </summary>
    /// <param name="device">Das realtime-Hardwaregerät, auf dem das Laserobjekt aufsetzen soll.</param>
    public MTBRTCtrlLaserNLO_CoherentBase(MTBCtrlDevice device)
      : base(device)
    {
      m_Communication = new ChameleonCommunication(device);
      m_OutputPower = 0.0;
      m_IsTuning = false;

      m_Wavelength = new HardwarePropertyWithoutReadout();
      m_GDDUnit = null;

      m_WorkerThread = null;
      m_EventDoJob = null;
      m_EventStopThread = null;
    }

    #endregion

    #region Abstrakte Methoden

    /// <summary>
    /// Abstrakte Methode für Laser-spezifische Behandlungen, die beim Beginn eines Tuning-Vorganges auszuführen sind
    /// (Aufruf nach dem Setzen der neuen Wellenlänge).
    /// </summary>
    protected abstract void OnTuningStart();

    /// <summary>
    /// Abstrakte Methode; wartet bis alle Shutter geschlossen sind.
    /// </summary>
    protected abstract void WaitForShuttersClosed();

    /// <summary>
    /// Aktualisiert den Laserstatus.
    /// </summary>
    protected abstract void UpdateLaserStatus();

    /// <summary>
    /// Abstrakte Methode für die Kontrolle des Lasers und die Initialisierung.
    /// Klienten dieser Methode müssen sicherstellen, dass keine anderen SendCommand-Aufrufe laufen
    /// </summary>
    /// <remarks>
    /// <para>Nach Senden eines Befehls muss hier eine noch einmalige Antwortüberprüfung erfolgen.</para>
    /// <para>Klienten dieser Methode müssen sicherstellen, dass keine anderen SendCommand-Aufrufe laufen.</para>
    /// </remarks>
    protected abstract void ControlLaserOnOff();

    /// <summary>
    /// Abstrakte Methode für die Kontrolle der Lasershutter.
    /// Klienten dieser Methode müssen sicherstellen, dass keine anderen SendCommand-Aufrufe laufen.
    /// </summary>
    /// <remarks>
    /// <para>Nach Senden eines Befehls muss hier eine noch einmalige Antwortüberprüfung erfolgen.</para>
    /// <para>Klienten dieser Methode müssen sicherstellen, dass keine anderen SendCommand-Aufrufe laufen.</para>
    /// </remarks>
    protected abstract void ControlShutters();

    /// <summary>
    /// Abstrakte Methode für die Kontrolle aller internen Optimierungsvorgänge.
    /// </summary>
    protected abstract void ControlInternalOptimization();

    #endregion

    #region MTBRTCtrlLaserBase-Overrides


    /// <summary>
    /// Initialisiert das Laser-Objekt.
    /// </summary>
    public override void Init()
    {
      if (log.IsDebugEnabled) log.Debug("Init - MTBRTCtrlLaserNLO_CoherentBase");

      base.Init();
      m_Communication.Name = ID;

      // Without a GDD unit the beams get no precompensation, so it is switched off on every NLO
      // beam.
      if (!HasGDD)
      {
        foreach (IMTBRTLaserBeam laserBeam in LaserBeams)
        {
          MTBRTCtrlLaserBeamNLO nloBeam = laserBeam as MTBRTCtrlLaserBeamNLO;
          if (nloBeam != null)
          {
            nloBeam.DeactivateGddPrecompensation();
          }
        }
      }
    }

    /// <summary>
    /// Initialisiert das Laser-Objekt anhand der aktuellen Hardware-Werte.
    /// </summary>
    /// <returns></returns>
    public override bool InitFromHardware()
    {
      if (log.IsDebugEnabled) log.Debug("InitFromHardware - MTBRTCtrlLaserNLO_CoherentBase");
      if (!base.InitFromHardware())
      {
        return false;
      }

      if (IsOffline)
      {
        return true;
      }

      // Echo aus.
      m_Communication.SendCommand("ECHO=0");
      // Prompt aus.
      m_Communication.SendCommand("PROMPT=0");

      if (!ReadHardwareVersion())
      {
        log.ErrorFormat("{0}: Failed to initialize, laser is not responding.", ID);
        return false;
      }
      string valueMin = string.Empty;
      string valueMax = string.Empty;
      if (m_Communication.SendCommandAndWaitForAnswer("?TMIN", out valueMin)
        && m_Communication.SendCommandAndWaitForAnswer("?TMAX", out valueMax))
      {
        try
        {
          lock (m_LockWavelengthAndGdd)
          {
            // Int32.Parse throws on a reply that is not an integer; the catch below turns that
            // into a failed initialization.
            m_Wavelength.Min = Int32.Parse(valueMin);
            m_Wavelength.Max = Int32.Parse(valueMax);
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

      if (!ReadWavelengthFromHardware())
      {
        return false;
      }

      // HasGDD is false unless a derived class called ActivateGddUnit, so the GDD range is read
      // only for lasers with a GDD unit.
      if (HasGDD && (!ReadGddRangeFromHardware()))
      {
        return false;
      }

      return true;
    }

    /// <summary>
    /// Finalisiert die Initialisierung des Laser-Objektes und bereitet die Arbeit mit dem Lasergerät vor.
    /// Wird nach Abschluss der Initialisierung des Objektes durchlaufen, wenn alle anderen Component-Objekte und das Gerät selbst initialisiert sind.
    /// </summary>
    /// <returns>Initialsierung erfolgreich</returns>
    public override bool FinishInitialization()
    {
      if (log.IsDebugEnabled) log.Debug("FinishInitialization - MTBRTCtrlLaserNLO_CoherentBase");
      if (!base.FinishInitialization())
      {
        return false;
      }

      // If InitFromHardware did not read the limits (or the laser is offline), a 0..2000 nm range
      // is used so that clipping in WriteWavelengthForBeam still has bounds.
      lock (m_LockWavelengthAndGdd)
      {
        if (!m_Wavelength.HasValidRange)
        {
          if (!IsOffline)
            log.ErrorFormat("{0}: Hardware limits were not determined.", ID);
          m_Wavelength.Min = 0;
          m_Wavelength.Max = 2000;
        }
      }

      if (IsOffline)
      {
        return true;
      }

      m_EventDoJob = new AutoResetEvent(false);
      m_EventStopThread = new ManualResetEvent(false);

      // Thread zur Überwachung und kontinuierlichen Ansteuerung des Lasers einrichten
      m_WorkerThread = new Thread(delegate() { ControlAndUpdateProperties(this); });
      m_WorkerThread.Name = "LaserControllingThread:" + m_ID;
      m_WorkerThread.Start();
      // Busy wait until the thread has started, so the DoJob below is not sent before the worker
      // exists.
      do
      {
        ; // Warten bis der Thread läuft.
      }
      while (!m_WorkerThread.IsAlive);
      // Starts the first pass right away instead of after the first one-second timeout.
      DoJob();

      return true;
    }



    /// <summary>
    /// Sendet die angegebenen Kalibrationsdaten an das Gerät.
    /// Das angegebene Kalibrationspaket wird dabei als aktuelles Kalibrationspaket des Laser-Objektes übernommen.
    /// </summary>
    /// <param name="calibrationData">The  calibration data.</param>
    /// <returns></returns>
    public override bool SendCalibrationToHardware(MTBRTCalibration calibrationData)
    {
      if (!base.SendCalibrationToHardware(calibrationData))
      {
        return false;
      }

      // Only the first entry of type MTBRTCalibrationListUniqueData is used. If it has no
      // "GDDIdleTime" value or that value does not parse, the idle time stays unchanged and later
      // entries are not checked.
      if (HasGDD && calibrationData != null && calibrationData.CalibrationList != null && calibrationData.CalibrationList.Length > 0)
      {
        for (int idx = 0; idx < calibrationData.CalibrationList.Length; ++idx)
        {
          MTBRTCalibrationListUniqueData laserKalibration = calibrationData.CalibrationList[idx] as MTBRTCalibrationListUniqueData;
          if (laserKalibration != null)
          {
            string value;
            if (!laserKalibration.GetValue("GDDIdleTime", out value))
            {
              break;
            }

            // The 5.0 start value is overwritten by TryParse in every case and only assigned when
            // parsing succeeded.
            double waitTime = 5.0;
            if (!Double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out waitTime))
            {
              break;
            }

            m_GDDUnit.IdleTime = waitTime;
            break;
          }
        }
      }

      return true;
    }

    /// <summary>
    /// Entlädt das Objekt.
    /// </summary>
    public override void Uninitialize()
    {
      if (m_WorkerThread != null)
      {
        // Thread beenden 
        m_EventStopThread.Set();
        // The job event is also set so that the worker leaves its wait right away instead of after
        // up to one interval.
        m_EventDoJob.Set();
        try
        {
          // After 5 s the thread is aborted, so CloseAllShutters/WaitForShuttersClosed may not
          // have finished.
          if (!m_WorkerThread.Join(5000))
          {
            if (m_WorkerThread.IsAlive)
            {
              m_WorkerThread.Abort();
            }
          }
        }
        catch (Exception exc)
        {
          log.ErrorFormat("{0}: Failed to stop the worker thread: \"{1}\"", ID, exc.Message);
        }
      }

      base.Uninitialize();
    }


    /// <summary>
    /// Liest die unteren und oberen Grenzen der Beam-Wellenlängen aus dem Gerät aus.
    /// </summary>
    /// <param name="beamID">Die Nummer des Beams, für den die 
    /// Wellenlängenobergrenzen ausgelesen werden sollen.</param>
    /// <param name="minWavelength" >Variablenadresse für die Untergrenze.</param>
    /// <param name="maxWavelength" >Variablenadresse für die Obergrenze.</param>
    /// <returns> Bekamen wir die Werte</returns>
    /// <exception cref="InvalidOperationException">Laser unterstützt keine Wellenlängenabstimmung.</exception>
    protected override bool ReadWavelengthLimitsForBeam(int beamID, out int minWavelength, out int maxWavelength)
    {
      if (beamID != 0)
      {
        throw new InvalidOperationException("Wavelength tuning not supported for beam " + beamID);
      }

      lock (m_LockWavelengthAndGdd)
      {
        minWavelength = 0;
        maxWavelength = 0;
        // Offline, or with no valid range, the method returns false with 0/0 and sets the fallback
        // range 0..2000 nm.
        if (!(m_Wavelength.HasValidRange && (!IsOffline)))
        {
          if (!IsOffline)
          {
            log.ErrorFormat("{0}: Hardware limits were not determined.", ID);
          }

          m_Wavelength.Min = 0;
          m_Wavelength.Max = 2000;
          return false;
        }
        minWavelength = m_Wavelength.Min;
        maxWavelength = m_Wavelength.Max;
      }

      return true;
    }

    /// <summary>
    /// Liest die aktuelle Wellenlänge eines einzelnen Beams aus dem Gerät.
    /// </summary>
    /// <param name="beamID">Die Nummer des Beams, für den die 
    /// Wellenlänge ausgelesen werden soll.</param>
    /// <returns>Die Wellenlänge (in nm) des Beams <paramref name="beamID"/>.</returns>
    /// <exception cref="InvalidOperationException">Laser unterstützt keine Wellenlängenabstimmung.</exception>
    protected override int ReadWavelengthForBeam(int beamID)
    {
      if (beamID != 0)
      {
        throw new InvalidOperationException("Wavelength tuning not supported for beam " + beamID);
      }

      lock (m_LockWavelengthAndGdd)
      {
        return m_Wavelength.CurrentValue;
      }
    }


    /// <summary>
    /// Setzt die Wellenlänge des zum Wellenlängenbereich zugehörigen Lasers.
    /// </summary>
    /// <param name="beamID">Nummer des Beams, dessen Wellenlänge gesetzt werden soll.</param>
    /// <param name="wavelength">Neue Wellenlänge (nm), wird geclippt, falls außerhalb des
    /// Gerätemöglichen Bereichs.</param>
    /// <param name="mode">Setzt anzufahrende Wert normal, halt oder beenden</param>
    /// <param name="timeout">Timeout in Sek.</param>
    /// <exception cref="InvalidOperationException">Laser unterstützt keine Wellenlängenabstimmung.</exception>
    protected override bool WriteWavelengthForBeam(int beamID, int wavelength, MTBCmdSetModes mode, int timeout)
    {
      if (beamID != 0)
      {
        throw new InvalidOperationException("Wavelength tuning not supported for beam " + beamID);
      }

      lock (m_LockWavelengthAndGdd)
      {
        int newWavelength = wavelength;
        // Wavelengths outside the range are clipped by MakeValid and logged, not rejected; the
        // method still returns true.
        if (!m_Wavelength.IsValid(wavelength))
        {
          newWavelength = m_Wavelength.MakeValid(wavelength);
          log.ErrorFormat("{0}: Wavelength out of range ({1:D} nm), clipping to {2:D} nm.", ID, wavelength, newWavelength);
        }

        // Offline there is no device, so the value is taken over at once and both the changed and
        // settled events are raised directly.
        if (IsOffline)
        {
          m_Wavelength.CurrentValue = newWavelength;
          OnWavelengthChanged(0, newWavelength);
          OnWavelengthSettled(0, newWavelength);
        }
        else
        {
          // Online only the request is stored; the worker thread sends it when ControlWavelength
          // finds that the wavelength must move.
          m_Wavelength.RequestedValue = newWavelength;

          if (HasGDD)
          {
            double calibratedPosition = 0;
            // If calibration gives a GDD position for the new wavelength, it is requested together
            // with the wavelength. The cast to int truncates, e.g. 1234.9 becomes 1234.
            if (GetCalibratedGddPositionForWavelength(0, newWavelength, out calibratedPosition))
            {
              m_GDDUnit.RequestedValue = (int)calibratedPosition;
            }
          }
        }
      }

      DoJob();

      return true;
    }

    /// <summary>
    /// Liest die aktuelle GDD-Vorkompensation des Lasers aus.
    /// </summary>
    /// <param name="beamID">Die Nummer des Beams, für den die GDD-Vorkompensation ausgelesen werden soll.</param>
    /// <returns>Die aktuelle GDD-Vorkompensation des Beams <paramref name="beamID"/>.</returns>
    /// <exception cref="InvalidOperationException">Laser unterstützt keine Wellenlängenabstimmung bzw. GDD-Vorkompensation.</exception>
    protected override int ReadGddPositionForBeam(int beamID)
    {
      if ((beamID != 0) || (!HasGDD))
      {
        throw new InvalidOperationException("GDD-precompensation not supported for beam " + beamID);
      }

      lock (m_LockWavelengthAndGdd)
      {
        return m_GDDUnit.Value;
      }
    }

    /// <summary>
    /// Setzt die GDD-Vorkompensation des angegebenen Beams.
    /// </summary>
    /// <param name="beamID">Die Nummer des Beams, für den die GDD-Vorkompensation gesetzt wird.</param>
    /// <param name="position">Die neue GDD-Position.</param>
    /// <param name="mode">Setzt anzufahrende Wert normal, halt oder beenden</param>
    /// <param name="timeout">Timeout in Sek.</param>
    /// <exception cref="InvalidOperationException">Laser unterstützt keine Wellenlängenabstimmung bzw. GDD-Vorkompensation.</exception>
    protected override bool WriteGddPositionForBeam(int beamID, int position, MTBCmdSetModes mode, int timeout)
    {
      if ((beamID != 0) || (!HasGDD))
      {
        throw new InvalidOperationException("GDD-precompensation not supported for beam " + beamID);
      }

      lock (m_LockWavelengthAndGdd)
      {
        m_GDDUnit.RequestedValue = position;
      }

      DoJob();

      return true;

    }

    /// <summary>
    /// Liest den aktuellen Strahlungsleistungswert eines einzelnen Beams aus dem Gerät.
    /// </summary>
    /// <param name="beamID">Die Nummer des Beams, für den die  
    /// Leistung ausgelesen werden soll.</param>
    /// <returns>Die Leistung (in mW) für den Beam <paramref name="beamID"/>.</returns>
    protected override int ReadOutputPowerForBeam(int beamID)
    {
      if (beamID != 0)
      {
        throw new InvalidOperationException("Output power not supported for beam " + beamID);
      }

      lock (m_LockSimpleProperties)
      {
        return (int)m_OutputPower;
      }
    }

    /// <summary>
    /// Gibt den Fortschritt des Aufwärmens des Lasers zurück
    /// </summary>
    /// <returns>Fortschritt des Aufwärmens</returns>
    protected override int ReadWarmupProgress()
    {
      throw new InvalidOperationException("Warmup progress is not supported.");
    }

    /// <summary>
    /// Setzt die Leistung eines einzelnen Beams.
    /// </summary>
    /// <param name="beamID">Nummer des Beams, dessen Leistung gesetzt werden soll.</param>
    /// <param name="power">Neue Leistung bzw. Setzaktion, falls positiv in mW, falls negativ, s.u.</param>
    /// <param name="mode">Setzt anzufahrende Wert normal, halt oder beenden</param>
    /// <param name="timeout">Timeout in Sek.</param>
    /// <returns>Schreiben erfolgreich</returns>
    protected override bool WriteOutputPowerForBeam(int beamID, int power, MTBCmdSetModes mode, int timeout)
    {
      throw new InvalidOperationException("Setting output power is not supported.");
    }

    /// <summary>
    /// Setzt die Pumpleistung eines einzelnen Beams.
    /// </summary>
    /// <param name="beamID">Nummer des Beams, dessen Pumpenleistung gesetzt werden soll.</param>
    /// <param name="power">Neue Leistung bzw. Setzaktion, falls positiv in mW, falls negativ, s.u.</param>
    /// <param name="mode">Setzt anzufahrende Wert normal, halt oder beenden</param>
    /// <param name="timeout">Timeout in Sek.</param>
    /// <returns>Schreiben in Ordnung</returns>
    protected override bool WritePumpPowerForBeam(int beamID, int power, MTBCmdSetModes mode, int timeout)
    {
      throw new InvalidOperationException("Pump power is not supported.");
    }

    /// <summary>
    /// Holt die Leistung der Pumpe
    /// </summary>
    /// <param name="beamID"> Eindeutiger Schlüssel für Komponente</param>
    /// <returns> Istleistung der Pumpe</returns>
    protected override int ReadPumpPowerForBeam(int beamID)
    {
      throw new InvalidOperationException("Pump power is not supported.");
    }
    #endregion


    #region Thread-Methode: Laser-State abfragen und kontinuierlich ansteuern


    private static void ControlAndUpdateProperties(MTBRTCtrlLaserNLO_CoherentBase laser)
    {
      if (laser == null)
      {
        log.ErrorFormat("Failed to start worker thread: No laser object.");
        return;
      }

      int sleepTimeMs = 1000;

      try
      {
        while (true)
        {
          // Der DoJob wird bei Bedarf gesetzt, bei einem lokalen Timeout wird zur Überprüfung des Lasers 
          // trotzdem ein Durchlauf ausgeführt.
          laser.m_EventDoJob.WaitOne(sleepTimeMs, true);

          laser.UpdateLaserStatus();
          
          // While the device is tuning, the loop only polls the status every 100 ms and sends
          // nothing else, because the laser refuses other commands during tuning. The stop event
          // is not checked in this branch, so a stop request waits until tuning ends or the Join
          // timeout in Uninitialize runs out.
          if (laser.LaserIsTuning)
          {
            sleepTimeMs = 100;
          }
          else
          {
            // UpdateInterval gives 200 ms while a wavelength change is still being confirmed and
            // 1000 ms otherwise, so a settle is noticed sooner.
            sleepTimeMs = laser.UpdateInterval;

            laser.ControlLaserOnOff();
            laser.ControlShutters();
            // The stop check comes after the on/off and shutter control but before any new
            // wavelength or GDD move, so no new tuning is started once a stop has been requested.
            if (laser.m_EventStopThread.WaitOne(0))
            {
              break;
            }

            laser.ControlWavelength();
            laser.ControlInternalOptimization();
            laser.ControlGddPosition();
            laser.UpdatePower();
          }
        }
        // Thread beenden, vor dem Beenden alle Shutter schließen
        laser.CloseAllShutters();
        laser.WaitForShuttersClosed();
      }
      catch (Exception e)
      {
        log.ErrorFormat("{0}: Worker thread: Caught exception: \"{1}\".", laser.ID, e.Message);
      }

    }
    #endregion


    #region Interna

    /// <summary>
    /// Gibt das Update-Intervall (in Millisekunden) der Worker-Thread-Routine zurück.
    /// </summary>
    protected virtual int UpdateInterval
    {
      get
      {
        if (m_Wavelength.IsMoving)
        {
          return 200;
        }

        return 1000;
      }
    }


    /// <summary>
    /// Arbeitsauftrag setzen.
    /// </summary>
    protected void DoJob()
    {
      if (m_WorkerThread != null && m_EventDoJob != null)
      {
        m_EventDoJob.Set();
      }
    }
    /// <summary>
    /// Aktualisiert die Grösse OutputPower anhand des Hardwarezustandes.
    /// </summary>
    protected virtual void UpdatePower()
    {
      if (IsOffline)
      {
        return;
      }

      if (LaserIsTuning)
      {
        return;
      }

      ReadOutputPowerFromHardware();
    }

    /// <summary>
    /// Überprüft, ob der Laser im Tuning ist.
    /// Wenn eine Wellenlängenänderung beendet ist, wird die Wellenlänge neu gelesen;
    /// das Ereignis OnWavelengthSettled wird ausgelöst, wenn die Wellenlänge eingeschwungen ist.
    /// </summary>
    /// <returns>Ist der Laser im Tuning?</returns>
    protected bool IsTuning()
    {
      if (IsOffline)
      {
        return false;
      }

      if (LaserIsTuning)
      {
        return true;
      }

      bool wasMoving = false;
      lock (m_LockWavelengthAndGdd)
      {
        wasMoving = m_Wavelength.IsMoving;
      }
      if (wasMoving)
      {
        // The first non-tuning pass after a move reads back the wavelength the device actually
        // reached, then marks the move as idle.
        ReadWavelengthFromHardware();
        lock (m_LockWavelengthAndGdd)
        {
          m_Wavelength.SetIdle();
        }
      }

      int settledWavelength = 0;
      bool wasSettled = false;
      lock (m_LockWavelengthAndGdd)
      {
        if (m_Wavelength.IsSettled)
        {
          wasSettled = true;
          settledWavelength = m_Wavelength.CurrentValue;
        }
      }
      // Ereignis OnWavelengthSettled nur dann auslösen, wenn tatsächlich ein Settle vorliegt.
      if (wasSettled)
      {
        OnWavelengthSettled(0, settledWavelength);
        ReadGddRangeFromHardware();
      }

      return false;
    }

    /// <summary>
    /// Gibt einen Wert zurück, der angibt, ob die Wellenlänge eingestellt werden kann.
    /// </summary>
    /// <returns></returns>
    protected virtual bool CanSetWavelength()
    {
      if (LaserIsTuning)
      {
        return false;
      }

      lock (m_LockWavelengthAndGdd)
      {
        if (m_GDDUnit != null && m_GDDUnit.IsMoving)
        {
          return false;
        }
      }

      return true;
    }

    /// <summary>
    /// Kontrolliert den Wellenlängenausgang im Worker-Thread.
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

        // Takes the same lock again inside CanSetWavelength; this works because Monitor locks are
        // reentrant on the same thread.
        if (!CanSetWavelength())
        {
          return;
        }
      }

      WriteWavelengthToHardware();
    }

    /// <summary>
    /// Überprüft, ob die GDD-Einheit gerade eine Position anfährt.
    /// Das Ereignis OnGddPositionSettled wird ausgelöst, wenn die GDD-Position eingeschwungen ist.
    /// </summary>
    /// <returns>Befindet sich der Gdd im Einstellung</returns>
    protected bool IsGddPositioning()
    {
      if (!HasGDD)
      {
        return false;
      }

      if (m_GDDUnit.IsMoving)
      {
        return true;
      }

      bool wasSettled = false;
      int settledPosition = 0;
      lock (m_LockWavelengthAndGdd)
      {
        if (m_GDDUnit.IsSettled)
        {
          wasSettled = true;
          settledPosition = m_GDDUnit.Value;
        }
      }
      // Ereignis OnGddPositionSettled nur dann auslösen, wenn tatsächlich ein Settle vorliegt.
      if (wasSettled)
      {
        OnGddPositionSettled(0, settledPosition);
      }

      return false;
    }

    /// <summary>
    /// Gibt einen Wert zurück, der angibt, ob GDD-Position eingestellt werden kann.
    /// </summary>
    /// <returns></returns>
    protected virtual bool CanSetGddPosition()
    {
      // Tuning.
      if (LaserIsTuning)
      {
        return false;
      }

      lock (m_LockWavelengthAndGdd)
      {
        // Der Laser beschäftigt sich mit dem Einstellen der Wellenlänge
        if (m_Wavelength.IsBusy)
        {
          return false;
        }

        // Wenn die GDD-Unit noch mit dem Einstellen eines anderen Wertes beschäftigt ist
        if (m_GDDUnit.IsMoving)
        {
          return false;
        }
      }

      return true;
    }

    /// <summary>
    /// Kontrolliert den GDD-Position-Ausgang im Worker-Thread.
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

        // Überprüfung (Laser im Tuning - überprüft nicht der Laser selbst)
        if (!CanSetGddPosition())
        {
          return;
        }
      }

      WriteGddPositionToHardware();
    }

    #endregion


    #region Hardware-Kontakt


    /// <summary>
    /// Liest die Version des Lasergerätes aus und überprüft gleichzeitig die Verbindung mit der Hardware.
    /// </summary>
    /// <returns></returns>
    protected bool ReadHardwareVersion()
    {
      HardwareVersion = string.Empty;

      if (IsOffline)
      {
        return true;
      }

      string hardwareVersion = string.Empty;
      // Beim ersten Mal wirft der Laser einen Fehler: also nochmal probieren, falls es nicht klappt, Fehler.
      if (!m_Communication.SendCommandAndWaitForAnswer("?SV", out hardwareVersion))
      {
        // Ein zweites Mal...
        if (!m_Communication.SendCommandAndWaitForAnswer("?SV", out hardwareVersion))
        {
          return false;
        }
      }
      log.InfoFormat("{0}: Hardware version: {1}", ID, hardwareVersion);

      string serialNumber = string.Empty;
      // Die Seriennummer ist nicht so wichtig, deswegen ist es kein Problem, wenn hier ein Fehler passiert.
      if (m_Communication.SendCommandAndWaitForAnswer("?SN", out serialNumber))
      {
        log.InfoFormat("{0}: Serial number: {1}", ID, serialNumber);
      }

      // Spaces are removed from the stored version string; the log above shows the raw reply.
      HardwareVersion = hardwareVersion.Replace(" ", "");
      return true;
    }


    /// <summary>
    /// Liest aus dem Lasergerät den Tuning-Status aus und aktualisiert demnach das LaserIsTuning-Property.
    /// </summary>
    /// <returns></returns>
    protected virtual bool ReadLaserStateFromHardware()
    {
      if (IsOffline)
      {
        return true;
      }

      string value = string.Empty;

      // Das Kommando "?TS" fragt den Tuning-Status des Lasers ab (1 = Tuning läuft).
      if (!m_Communication.SendCommandAndWaitForAnswer("?TS", out value))
      {
        log.ErrorFormat("{0}: Failed to send command \"?TS\"", ID);
        return false;
      }

      int tuneStateValue = 0;
      // Any reply that parses, other than 1, counts as not tuning; a reply that does not parse
      // leaves the tuning state unchanged.
      if (!Int32.TryParse(value, out tuneStateValue))
      {
        log.ErrorFormat("{0}: Failed to send command \"?TS\", wrong response format", ID);
        return false;
      }

      lock (m_LockSimpleProperties)
      {
        m_IsTuning = (tuneStateValue == 1);
      }

      return true;
    }

    /// <summary>
    /// Fragt danach, ob im Laser nach dem Starten irgendwelche Komponenten nicht arbeiten.
    /// </summary>
    /// <returns></returns>
    protected bool ReadLastErrorsFromHardware()
    {
      if (IsOffline)
      {
        return true;
      }

      // Das Kommando "?F" fragt danach, ob im Laser nach dem Starten irgendwelche Komponenten nicht arbeiten.
      // Die Antwort davon: Alles ist ok, falls es "System Ok" lautet.

      string value = string.Empty;
      if (!m_Communication.SendCommandAndWaitForAnswer("?F", out value))
      {
        return false;
      }

      // "System OK" in any letter case means no fault. Otherwise the part before the first '&' is
      // logged as a fault unless it is "0". The method returns true whenever the query was
      // answered, even if a fault was reported.
      if (value.Equals("System OK", StringComparison.InvariantCultureIgnoreCase))
      {
        return true;
      }

      string[] errValues = value.Split('&');
      if ((errValues.Length > 0) && (!errValues[0].Equals("0")))
      {
        if (log.IsDebugEnabled)
        {
          log.DebugFormat("{0}: Device fault report: \"{1}\"", ID, value);
        }
      log.ErrorFormat("{0}: Device signals fault: \"{1}\"", ID, errValues[0]);
      }


      return true;
    }

    /// <summary>
    /// Liest eine Ganzzahl aus dem Gerät aus.
    /// </summary>
    /// <param name="command" >Das Kommando, mit dem der Wert von der Hardware gelesen werden kann. </param>
    /// <param name="value" >Der gelesene Wert.</param>
    /// <returns>Konnte der Wert über das Kommando gelesen werden.</returns>
    protected bool ReadIntegerFromDevice(string command, out int value)
    {
      value = 0;

      if (IsOffline)
      {
        return true;
      }

      // Wenn der Laser gerade im Tuning-Modus ist, kann man mit ihm keine Kommunikation halten.
      if (LaserIsTuning)
      {
        log.ErrorFormat("{0}: Failed to send command \"{1}\", command not allowed (tuning)", m_ID, command);
        return false;
      }

      string answer = string.Empty;
      if (!m_Communication.SendCommandAndWaitForAnswer(command, out answer))
      {
        log.ErrorFormat("{0}: Failed to send command \"{1}\"", ID, command);

        return false;
      }

      if (!Int32.TryParse(answer, out value))
      {
        log.ErrorFormat("{0}: Failed to send command \"{1}\", wrong response format", ID, command);
        return false;
      }

      return true;
    }

    /// <summary>
    /// Liest die Ausgangsleistung des Lasers.
    /// </summary>
    /// <returns></returns>
    protected bool ReadOutputPowerFromHardware()
    {
      if (IsOffline)
      {
        return true;
      }

      // Wenn der Laser gerade im Tuning-Modus ist, kann man mit ihm keine Kommunikation halten.
      if (LaserIsTuning)
      {
        log.ErrorFormat("{0}: Failed to send command \"?UF\", command not allowed (tuning)", m_ID);
        return false;
      }

      string answer = string.Empty;
      if (!m_Communication.SendCommandAndWaitForAnswer("?UF", out answer))
      {
        return false;
      }

      double value = 0;

      // Parsed with the invariant culture, like the GDD idle time. The event gets the value cut
      // down to whole mW.
      if (!double.TryParse(answer, NumberStyles.Float, CultureInfo.InvariantCulture, out value))
      {
        log.ErrorFormat("{0}: Failed to determine output power, wrong response format.", ID);

        return false;
      }

      lock (m_LockSimpleProperties)
      {
        m_OutputPower = value;
      }

      OnOutputPowerChanged(0, (int)value);
      return true;

    }


    /// <summary>
    /// Zeigt, ob der Laser sich im Tuning befindet.
    /// </summary>
    protected bool LaserIsTuning
    {
      get
      {
        lock (m_LockSimpleProperties)
        {
          return m_IsTuning;
        }
      }
      // The value passed in is ignored: any assignment sets the flag to true. Only a "?TS" reply
      // from ReadLaserStateFromHardware can clear it again.
      private set
      {
        lock (m_LockSimpleProperties)
        {
          m_IsTuning = true;
        }
      }
    }



    /// <summary>
    /// Liest aus dem Laser die Wellenlänge.
    /// </summary>
    /// <returns></returns>
    protected bool ReadWavelengthFromHardware()
    {
      if (IsOffline)
      {
        return true;
      }

      int value = 0;
      if (!ReadIntegerFromDevice("?VW", out value))
      {
        return false;
      }

      lock (m_LockWavelengthAndGdd)
      {
        m_Wavelength.CurrentValue = value;
      }

      OnWavelengthChanged(0, value);

      return true;
    }
    /// <summary>
    /// Stellt die Wellenlänge am Laser ein.
    /// </summary>
    /// <returns></returns>
    private bool WriteWavelengthToHardware()
    {
      if (IsOffline)
      {
        return true;
      }

      int requestedValue = 0;
      lock (m_LockWavelengthAndGdd)
      {
        if (!m_Wavelength.MustMove)
        {
          return true;
        }

        requestedValue = m_Wavelength.RequestedValue;
      }

      // Wenn der Laser gerade im Tuning-Modus ist, kann man ihn nicht umstellen.
      if (LaserIsTuning)
      {
        log.ErrorFormat("{0}: Failed to set wavelength to {1:D}, command not allowed (tuning)", m_ID, requestedValue);
        return false;
      }

      // Sent with SendCommand, which does not wait for an answer; whether tuning really began is
      // left to the next "?TS" poll.
      string command = string.Format("VW={0:D}", requestedValue);
      if (log.IsDebugEnabled)
      {
        log.DebugFormat("{0}: Set wavelength to {1:D} nm", ID, requestedValue);
      }

      // Abstimmung starten, d. h. dahin gefahren wird.
      if (!m_Communication.SendCommand(command))
      {
        log.ErrorFormat("{0}: Failed to set wavelength to {1:D}.", ID, requestedValue);
        return false;
      }

      OnTuningStart();

      // Set here before the next "?TS" poll, so every guarded command (?VW, ?UF, GDD reads and
      // writes) is refused from the moment the tuning command went out, not only once the device
      // reports tuning.
      LaserIsTuning = true;

      lock (m_LockWavelengthAndGdd)
      {
        // Start marks the wavelength as moving; the next non-tuning pass through IsTuning reads
        // "?VW" back and calls SetIdle. The GDD range is invalidated because it depends on the
        // wavelength and is only read again after the wavelength has settled.
        m_Wavelength.Start();
        if (m_GDDUnit != null)
        {
          m_GDDUnit.InvalidateRange();
        }
      }

      return true;
    }

    /// <summary>
    /// Gibt die GDD frei
    /// </summary>
    protected void ActivateGddUnit()
    {
      lock (m_LockWavelengthAndGdd)
      {
        m_GDDUnit = new ChameleonGddUnitControl(m_Communication, ID);
      }
    }

    /// <summary>
    /// Bestimmt, ob die GDD da ist
    /// </summary>
    protected bool HasGDD
    {
      get
      {
        if (IsOffline)
        {
          return false;
        }

        // Offline this is always false, even if ActivateGddUnit was called.
        return (m_GDDUnit != null);
      }
    }


    /// <summary>
    /// Liest aus dem Laser die Minimal- und Maximal-Position der Gdd aus.
    /// </summary>
    /// <returns></returns>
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

      // Wichtig!! Wenn der Laser im Tuning ist, kann man nichts mit der Gdd-Einheit machen.
      if (LaserIsTuning)
      {
        log.ErrorFormat("{0}: Failed to read GDD range, command not allowed (tuning)", m_ID);
        return false;
      }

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

      if (log.IsDebugEnabled)
      {
        // m_Wavelength.CurrentValue is read outside the lock here and is used only for the log
        // message.
        log.DebugFormat("{0}: GDD range for {1:D} nm: [{2,5:D}, {3,5:D}]", ID, m_Wavelength.CurrentValue, gddMin, gddMax);
      }

      OnGddRangeChanged(0, gddMin, gddMax);
      return true;
    }

    /// <remarks>
    /// Stellt die GDD-Wert am Laser ein.
    /// </remarks>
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

      // Wenn der Laser gerade im Tuning-Modus ist, kann man ihn nicht umstellen.
      if (LaserIsTuning)
      {
        log.ErrorFormat("{0}: Failed to set GDD position, command not allowed (tuning)", m_ID);
        return false;
      }

      if (!m_GDDUnit.WritePosition())
      {
        return false;
      }

      return true;
    }

    #endregion

  }
}
