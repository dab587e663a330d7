/*
 * Coordinates eight coupled servos (two pins, two apertures, two prisms, two wedges) so that a
 * client can set either a channel mode of up to three detector bands or a lambda scan around a
 * center wavelength, each with up to two blocking wavelengths. A public setter checks access and
 * locking, clamps the request into fields (SetLimitedParametersCM/SM), turns those fields into a
 * per-servo target table (SetServoParametersCM/SM), then starts a pooled thread that raises a
 * changed event, drives the servos in SetServos and raises a settled event. The target table is
 * shared between the calling thread and that pooled thread, guarded by a lock on the table and by
 * the m_RunServoMoveLoop flag. MoveAllowed checks moves against the minimum wavelength gap to the
 * opposite servo, both inside SetServos and in watchdog handlers that Init attaches to every
 * servo. m_Servos is filled only in Init, so every method that looks up a servo by key depends on
 * Init having run.
 */
namespace ZENLELIO.MTB.MicControl
{
    using System;
    using System.Collections;
    using System.Linq;
    using System.Collections.Generic;
    using System.Threading;
    using System.Xml;

    using log4net;

    using ZENLELIO.MTB.Api;

    /// <summary>
    ///  Zugriffsklasse auf die Komponente SpectralGroup.
    /// </summary>
    public class MTBRTCtrlSpectralGroup : MTBCtrlComponent, IMTBRTSpectralGroup
    {
        /// <summary>Logger for log4net</summary>
        private static readonly ILog log =
            LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        #region Defs

        /// <summary>
        /// The available slit widths in nm.
        /// </summary>
        public static double[] AvailableSlitWidths = new double[] { 3.0, 5.0, 10.0 };

        /// <summary>
        /// Occurs if the operation mode changed.
        /// </summary>
        public event MTBRTSpectralGroupOperationModeChangedHandler MTBRTOperationModeChangedEvent;

        /// <summary>
        /// Occurs if the channel mode settings changed.
        /// </summary>
        public event MTBRTSpectralGroupChannelModeSettingsChangedHandler MTBRTChannelModeSettingsChangedEvent;

        /// <summary>
        /// Occurs if the channel mode settings were settled.
        /// </summary>
        public event MTBRTSpectralGroupChannelModeSettingsChangedHandler MTBRTChannelModeSettingsSettledEvent;

        /// <summary>
        /// Occurs if the lambda scan settings changed.
        /// </summary>
        public event MTBRTSpectralGroupLambdaScanSettingsChangedHandler MTBRTLambdaScanSettingsChangedEvent;

        /// <summary>
        /// Occurs if the lambda scan settings were settled.
        /// </summary>
        public event MTBRTSpectralGroupLambdaScanSettingsChangedHandler MTBRTLambdaScanSettingsSettledEvent;


        /// <summary>
        /// Servo components keyed by their base name without the ID suffix, filled in Init. Every
        /// lookup in this class uses these fixed keys, so a key missing from the configuration
        /// raises KeyNotFoundException at the first lookup.
        /// </summary>
        private Dictionary<string, MTBRTCtrlCoupledServoLSM880> m_Servos;

        /// <summary>
        /// Changed only through the OperationMode setter, which raises the mode event; starts as
        /// None and goes back to None in Reset.
        /// </summary>
        private MTBRTSpectralGroupOperationMode m_OperationMode;
        /// <summary>
        /// Detector type to detector component ID, filled in Init. Fixed names are added for any of
        /// Short, Center and Long that are not found among the successors.
        /// </summary>
        private Dictionary<MTBRTSpectralGroupDetectorType, string> m_DetectorIDs;

        /// <summary>
        /// Pool slot for SetCMAsync, requested once in the constructor and started again for every
        /// accepted channel mode command.
        /// </summary>
        private int m_SetCMThreadID;
        /// <summary>
        /// Clamped bands of the last checked or set channel mode request. CheckChannelModeSettings
        /// also overwrites them, so GetChannelModeSettings returns whatever was clamped last, even
        /// if no servo moved.
        /// </summary>
        private List<MTBRTSpectralGroupBand> m_SpectralBandsToSetCM;
        /// <summary>
        /// Clamped blocking wavelengths that go with m_SpectralBandsToSetCM; the same list instance
        /// is handed to events and to getters.
        /// </summary>
        private List<double> m_BlockingWavelengthToSetCM;

        /// <summary>
        /// The current move plan: one entry per servo key with a target raw position and a MoveDone
        /// flag. It is also the lock object, so planning and SetServos never touch it at the same
        /// time.
        /// </summary>
        private Dictionary<string, ServoTargetPosition> m_ServoTargetPositions;
        /// <summary>
        /// Cleared before a new plan takes the lock so that a running SetServos leaves its loop and
        /// releases the lock; set again once the new table is complete.
        /// </summary>
        private bool m_RunServoMoveLoop;

        /// <summary>
        /// Pool slot for SetSMAsync, requested in the constructor like m_SetCMThreadID.
        /// </summary>
        private int m_SetSMThreadID;
        /// <summary>
        /// Clamped lambda scan center, together with the width and blocking list below; all three
        /// are what GetLambdaScanSettings reports and what the lambda scan events carry.
        /// </summary>
        private double m_CenterWavelengthToSetSM;
        private double m_WidthSM;
        private List<double> m_BlockingWavelengthToSetSM;

        #endregion

        #region Construction

        /// <summary>
        ///  Konstruktor.
        /// </summary>
        /// <param name="device">Zugriff auf die Kernel-DLL.</param>
        public MTBRTCtrlSpectralGroup(MTBCtrlDevice device)
            : base( device)
        {
            m_Servos = new Dictionary<string, MTBRTCtrlCoupledServoLSM880>();

            m_OperationMode = MTBRTSpectralGroupOperationMode.None;
            m_DetectorIDs = new Dictionary<MTBRTSpectralGroupDetectorType, string>();

            m_ServoTargetPositions = new Dictionary<string, ServoTargetPosition>();

            // Both worker slots are reserved here; the commands only call StartThread with these
            // IDs, so each command reuses the same pooled method.
            m_SetCMThreadID = MTBThreadPool.RequestThread(this.SetCMAsync);
            m_SetSMThreadID = MTBThreadPool.RequestThread(this.SetSMAsync);

            // Registers both commands in the base table with Asynchronous mode, which matches
            // their being run on the pooled threads.
            m_AvailableCmdSetModes["SETCHANNELMODE"] = MTBCmdSetModes.Asynchronous;
            m_AvailableCmdSetModes["SETLAMBDASCAN"] = MTBCmdSetModes.Asynchronous;
        }

        #endregion

        #region Member

        /// <summary>
        /// Determines if a move of a servo to a specified position is allowed.
        /// </summary>
        /// <param name="servoID">The servo ID.</param>
        /// <param name="targetPosition">The target position.</param>
        /// <param name="newTargetPosition">The new target position.</param>
        /// <param name="returnNewTarget">If set to <c>false</c> no new target is returned.</param>
        /// <returns>True if the move is allowed (false => a collision is going to appear).</returns>
        public bool MoveAllowed(string servoID, int targetPosition, out int newTargetPosition, bool returnNewTarget = true)
        {
            // Preset so that the early true returns and callers passing returnNewTarget false get
            // the requested target back unchanged.
            newTargetPosition = targetPosition;
            // A target at or below the current raw position counts as moving in and is allowed
            // without any check. Example: Position 1200, target 1000 returns true at once; target
            // 1300 goes on to the wavelength checks.
            if (m_Servos[servoID].Position >= targetPosition)
            {
                //Only move in / to.
                return true;
            }

            //Target wavelength of servo ID.
            double waveLength = m_Servos[servoID].Calibration.GetWaveLengthFromAbsValue(m_Servos[servoID].Position);
            // Both the current and the requested raw positions are converted through the servo's
            // own calibration, so that all comparisons below take place in wavelength, not in raw
            // units.
            double targetWavelength = m_Servos[servoID].Calibration.GetWaveLengthFromAbsValue(targetPosition);

            // The opposite servo must also be a key in m_Servos. Its pending target is used when
            // set; int.MinValue marks no pending target, and then its current wavelength stands
            // in.
            string opID = m_Servos[servoID].OppositeServoID;
            double opWaveLength = m_Servos[opID].Calibration.GetWaveLengthFromAbsValue(m_Servos[opID].Position);
            //NullTarget to wavelength.
            double opTargetWavelength = opWaveLength;
            if (m_Servos[opID].TargetPosition != int.MinValue)
            {
                opTargetWavelength = m_Servos[opID].Calibration.GetWaveLengthFromAbsValue(m_Servos[opID].TargetPosition);
            }

            // Required gap: the MinDistance values of the servo and its opposite are added.
            double minDistance = m_Servos[servoID].MinDistance + m_Servos[opID].MinDistance;

            //Movements of standard normal servos
            if (string.IsNullOrEmpty(m_Servos[servoID].AdditionalServoID))
            {   //--> no Piggyback
                // Without an additional servo, only the two targets are compared; the current
                // wavelength of the opposite servo is replaced by its target.
                opWaveLength = opTargetWavelength; //no wedge - use target of opposite servo
                // Whichever of the pair is flagged short supplies the short edge. Example: servo
                // IsShortWL, target 520, opposite target 530, minDistance 8: 520 + 8 = 528 <= 530,
                // so the move is allowed; target 525 gives 533 > 530, a collision.
                double shortWavelength = m_Servos[servoID].IsShortWL ? targetWavelength : opTargetWavelength;
                double longWavelength = m_Servos[servoID].IsLongWL ? targetWavelength : opTargetWavelength;

                if (shortWavelength + minDistance <= longWavelength)
                {   //no collision
                    return true;
                }

                log.Info($"Spectral Group has detected a collision condition for servo {servoID} with opposite servo (Short+Delta<=Long). Target:{targetWavelength:G5} Short:{shortWavelength:G5} Delta:{minDistance:G5} Long:{longWavelength:G5}");

                // Callers that only need a yes or no, like the watchdog and SetServos, get false
                // here without a search for another target.
                if (!returnNewTarget)
                {
                    return false;
                }

                //Try to find a reachable position to avoid collision
                int tries = 0;
                double newWL;
                double newTargetValue;
                // The search keeps the servo on its current side of the opposite target. Each try
                // moves the candidate one more unit away from the opposite target, rounds it to a
                // raw position and converts it back, so rounding cannot hide a gap below
                // minDistance. Example: opposite target 530, minDistance 8: tries 522, 521, 520
                // and so on, at most five candidates.
                if (waveLength < opTargetWavelength)
                {
                    do
                    {
                        newWL = opTargetWavelength - (minDistance + tries++);
                        newTargetPosition = (int)Math.Round(m_Servos[servoID].Calibration.GetAbsValueFromWaveLength(newWL));
                        newTargetValue = m_Servos[servoID].Calibration.GetWaveLengthFromAbsValue(newTargetPosition);
                    }
                    while ((opTargetWavelength - newTargetValue < minDistance) && (tries < 5));
                }
                else
                {
                    // Mirror of the search above for a servo currently above the opposite target.
                    // Example: opposite target 530, minDistance 8: tries 538, 539 and so on.
                    do
                    {
                        newWL = opTargetWavelength + (minDistance + tries++);
                        newTargetPosition = (int)Math.Round(m_Servos[servoID].Calibration.GetAbsValueFromWaveLength(newWL));
                        newTargetValue = m_Servos[servoID].Calibration.GetWaveLengthFromAbsValue(newTargetPosition);
                    }
                    while ((newTargetValue - opTargetWavelength < minDistance) && (tries < 5));
                }

                // True is returned together with the candidate in newTargetPosition; after five
                // tries the last candidate is returned whether or not its gap check passed.
                return true;
            }

            //Movements of piggyback servos (sequence of prism + wedge)
            string addID = m_Servos[servoID].AdditionalServoID;
            string addOpID = m_Servos[addID].OppositeServoID;

            // Same pending-target rule as for the opposite servo: int.MinValue means the current
            // wavelength is used.
            double addWaveLength = m_Servos[addID].Calibration.GetWaveLengthFromAbsValue(m_Servos[addID].Position);
            double addTargetWavelength = addWaveLength;
            if (m_Servos[addID].TargetPosition != int.MinValue)
            {
                addTargetWavelength = m_Servos[addID].Calibration.GetWaveLengthFromAbsValue(m_Servos[addID].TargetPosition);
            }

            double addOpWaveLength = m_Servos[addOpID].Calibration.GetWaveLengthFromAbsValue(m_Servos[addOpID].Position);
            double addOpTargetWavelength = addOpWaveLength;
            if (m_Servos[addOpID].TargetPosition != int.MinValue)
            {
                addOpTargetWavelength = m_Servos[addOpID].Calibration.GetWaveLengthFromAbsValue(m_Servos[addOpID].TargetPosition);
            }

            // All eight wavelengths pass through their servo's LimitWLValue before they are
            // summed, so the sums below use limited values only.
            waveLength = m_Servos[servoID].LimitWLValue(waveLength);
            targetWavelength = m_Servos[servoID].LimitWLValue(targetWavelength);
            opWaveLength = m_Servos[opID].LimitWLValue(opWaveLength);
            opTargetWavelength = m_Servos[opID].LimitWLValue(opTargetWavelength);

            addWaveLength = m_Servos[addID].LimitWLValue(addWaveLength);
            addTargetWavelength = m_Servos[addID].LimitWLValue(addTargetWavelength);
            addOpWaveLength = m_Servos[addOpID].LimitWLValue(addOpWaveLength);
            addOpTargetWavelength = m_Servos[addOpID].LimitWLValue(addOpTargetWavelength);

            double short_short;
            double short_long;
            double long_short;
            double long_long;
            // Sorted by side: short_short and short_long are the current and target wavelength of
            // the short-side servo of this pair, long_short and long_long those of the long-side
            // servo.
            if (m_Servos[servoID].IsShortWL)
            {
                short_short = waveLength;
                short_long = targetWavelength;
                long_short = opWaveLength;
                long_long = opTargetWavelength;
            }
            else
            {
                short_short = opWaveLength;
                short_long = opTargetWavelength;
                long_short = waveLength;
                long_long = targetWavelength;
            }
            double short_addShort;
            double short_addLong;
            double long_addShort;
            double long_addLong;
            // Same sorting for the additional pair, so each side now has a main and an additional
            // servo, each with a current and a target value.
            if (m_Servos[addID].IsShortWL)
            {
                short_addShort = addWaveLength;
                short_addLong = addTargetWavelength;
                long_addShort = addOpWaveLength;
                long_addLong = addOpTargetWavelength;
            }
            else
            {
                short_addShort = addOpWaveLength;
                short_addLong = addOpTargetWavelength;
                long_addShort = addWaveLength;
                long_addLong = addTargetWavelength;
            }

            // All four combinations of current and target of the main and additional servo on each
            // side, covering every state the edge can pass through while both move.
            double short_short__add = short_short + short_addShort;
            double short_short__addLong = short_short + short_addLong;
            double short_long__add = short_long + short_addShort;
            double short_long__addLong = short_long + short_addLong;

            double long_short__add = long_short + long_addShort;
            double long_short__addLong = long_short + long_addLong;
            double long_long__add = long_long + long_addShort;
            double long_long__addLong = long_long + long_addLong;

            //Shortest channel longer than longest squeezed channel
            double c1 = Math.Max(Math.Max(short_short__add, short_short__addLong), Math.Max(short_long__add, short_long__addLong));
            //Shortest channel from squeezed
            double c2 = Math.Min(Math.Min(long_short__add, long_short__addLong), Math.Min(long_long__add, long_long__addLong));

            double c3 = m_Servos[addID].MinDistance + m_Servos[addOpID].MinDistance;
            // The combined check uses the gap of the moving servo's own pair when it is flagged
            // piggyback, else the gap of the additional pair; the pair not used here is checked on
            // its own below.
            double dist = m_Servos[servoID].IsPiggyback ? minDistance : c3; //Second prism servo, or wedge?
            if (c1 + dist <= c2)
            {   //No collision

                //No movement of wedge or movement of first prism or special case Short = Long
                if (m_Servos[servoID].IsPiggyback)
                {    //movment of first prism
                    double prismShortWavelength = m_Servos[addID].IsShortWL ? addTargetWavelength : addOpTargetWavelength;
                    double prismLongWavelength = m_Servos[addID].IsLongWL ? addTargetWavelength : addOpTargetWavelength;
                    if (prismShortWavelength + c3 <= prismLongWavelength)
                    {
                        return true;
                    }

                    log.Info($"Spectral Group has detected a collision condition for servo {servoID} with opposite servo (Short+Delta<=Long). Target:{targetWavelength:G5} Short:{prismShortWavelength:G5} Delta:{c3:G5} Long:{prismLongWavelength:G5}");
                }
                else
                {    //movment of wedge or special case Short = Long
                    double wedShortWavelength = m_Servos[servoID].IsShortWL ? targetWavelength : opTargetWavelength;
                    double wedLongWavelength = m_Servos[servoID].IsLongWL ? targetWavelength : opTargetWavelength;
                    if (wedShortWavelength + minDistance <= wedLongWavelength)
                    {
                        return true;
                    }

                    log.Info($"Spectral Group has detected a collision condition for servo {servoID} with opposite servo (Short+Delta<=Long). Target:{targetWavelength:G5} Short:{wedShortWavelength:G5} Delta:{minDistance:G5} Long:{wedLongWavelength:G5}");
                }
            }
            else
            {   //Collision, revert movement
                log.Info($"Spectral Group has detected a collision condition for servo {servoID} due to distance between piggyback servos (Short+Delta<=Long). Target:{targetWavelength:G5} Short:{c1:G5} Delta:{(m_Servos[servoID].IsPiggyback ? minDistance : c3):G5} Long:{c2:G5}");
            }

            // Every path that logged a collision reaches this point; without a requested proposal
            // the move is refused.
            if (!returnNewTarget)
            {
                return false;
            }

            //Collision -> new target
            {
                int tries = 0;
                double newWL;
                double newTargetValue;

                // A short-side servo is pulled below c2 by the gap plus the larger of its
                // additional short values, so that the sum stays clear. Example: c2 540,
                // minDistance 8, larger additional value 10: first candidate 522, then 521, and so
                // on up to five tries.
                if (m_Servos[servoID].IsShortWL)
                {      //change shortWL position
                    do
                    {
                        newWL = c2 - (minDistance + tries++) - Math.Max(short_addShort, short_addLong);
                        newTargetPosition = (int)Math.Round(m_Servos[servoID].Calibration.GetAbsValueFromWaveLength(newWL));
                        newTargetValue = m_Servos[servoID].Calibration.GetWaveLengthFromAbsValue(newTargetPosition);
                    }
                    while ((c2 - newTargetValue - Math.Max(short_addShort, short_addLong) < minDistance)
                            && (tries < 5));
                }
                else
                {   //change longWL position
                    // A long-side servo is pushed above c1 in the same way, with the larger
                    // additional long value taken off. Example: c1 515, minDistance 8, larger
                    // additional value -20: first candidate 543.
                    do
                    {
                        newWL = c1 + (minDistance + tries++) - Math.Max(long_addShort, long_addLong);
                        newTargetPosition = (int)Math.Round(m_Servos[servoID].Calibration.GetAbsValueFromWaveLength(newWL));
                        newTargetValue = m_Servos[servoID].Calibration.GetWaveLengthFromAbsValue(newTargetPosition);
                    }
                    while ((newTargetValue - c1 + Math.Max(long_addShort, long_addLong) < minDistance)
                            && (tries < 5));
                }

                // As on the plain path, true is returned with the last candidate, even if its
                // check failed after five tries.
                return true;
            }
        }

        /// <summary>
        /// Controls the move of a servo for collisions.
        /// </summary>
        /// <param name="servoID">The servo ID.</param>
        /// <param name="targetPosition">The target position.</param>
        private void CollisionWatchDog(string servoID, int targetPosition)
        {
            // Called from each servo's target-changed handler with the new target. Only a yes or
            // no is needed, so no replacement target is searched.
            int newTargetPosition;
            if (!MoveAllowed(servoID, targetPosition, out newTargetPosition, false))
            {
                //Stop move of servo
                m_Servos[servoID].StopCmd(true);
                // The servo is stopped through StopCmd(true) rather than redirected, so it stays
                // where the stop leaves it.
                log.Warn($"Spectral Group watch dog has stopped move of servo {servoID} due to danger of collision!");
            }
        }


        /// <summary>
        /// Sets the channel mode cmd.
        /// </summary>
        /// <param name="mode">The mode.</param>
        /// <param name="bands">The active bands.</param>
        /// <param name="blockingWavelength">The blocking wavelength.</param>
        /// <returns>
        /// True for acceptance.
        /// </returns>
        private bool SetChannelModeCmd(MTBCmdSetModes mode, List<IMTBRTSpectralGroupBand> bands, List<double> blockingWavelength)
        {
            // Reset first so that the final return reflects only errors raised during this
            // command.
            LastErrorCode = MTBExceptionCode.None;
            // A failed clamp returns false before the busy state or the settled event are touched.
            if (!SetLimitedParametersCM(bands, blockingWavelength))
            {
                return false;
            }
            // The plan is built from the clamped fields, not from the raw arguments.
            if (!SetServoParametersCM(m_SpectralBandsToSetCM, m_BlockingWavelengthToSetCM))
            {
                LastErrorCode = MTBExceptionCode.CompInUnexpectedOpMode;
                OnMTBError(LastErrorCode, MTBResource.Instance.GetResString("errChannelModeNotPossible"));
                // The failure path clears busy and sets the settled event so that nothing waiting
                // on this component is left blocked.
                this.m_Device.UpdateComponentIsBusy(this.m_ID, BusyState.NotBusy);
                m_SettledEvent.Set();
                return false;
            }

            // The settled event is reset and busy is set before the worker starts; if the worker
            // ran first, its Set could come before the Reset and a waiter would block.
            m_SettledEvent.Reset();
            m_Device.UpdateComponentIsBusy(this.m_ID, BusyState.Busy);
            MTBThreadPool.StartThread(m_SetCMThreadID, null);

            // The result also depends on LastErrorCode still being None, which SetServos sets to
            // an error on a servo timeout.
            return (DoSynchronous(mode) && (LastErrorCode == MTBExceptionCode.None));
        }

        /// <summary>
        /// Asynchronous method of SetChannelModeCmd, called by the ThreadPool.
        /// </summary>
        /// <param name="state">The state.</param>
        private void SetCMAsync(object state)
        {
            // Changed event, moving, new mode, settled event, not busy and settled flag follow in
            // this order. Events receive a new list of the bands but the same blocking list
            // instance.
            OnMTBRTChannelModeSettingsChanged(new List<IMTBRTSpectralGroupBand>(m_SpectralBandsToSetCM), m_BlockingWavelengthToSetCM);
            SetServos();
            this.OperationMode = MTBRTSpectralGroupOperationMode.ChannelMode;
            OnMTBRTChannelModeSettingsSettled(new List<IMTBRTSpectralGroupBand>(m_SpectralBandsToSetCM), m_BlockingWavelengthToSetCM);

            this.m_Device.UpdateComponentIsBusy(this.m_ID, BusyState.NotBusy);
            m_SettledEvent.Set();
        }

        /// <summary>
        /// Checks the channel mode and correct the spectral bands and blocking wavelength, if necessary.
        /// </summary>
        /// <param name="spectralBands">The spectral bands.</param>
        /// <param name="blockingWavelengths">The blocking wavelengths.</param>
        private bool SetLimitedParametersCM(List<IMTBRTSpectralGroupBand> spectralBands, List<double> blockingWavelengths)
        {
            // Null input is refused; an empty list is refused below because none of the three
            // detector bands can be found.
            if (spectralBands == null)
            {
                return false;
            }

            //Check spectralBands
            IMTBRTSpectralGroupBand shortDetBand = spectralBands.Find((IMTBRTSpectralGroupBand b) => b.DetectorID.Contains("Short"));
            IMTBRTSpectralGroupBand longDetBand = spectralBands.Find((IMTBRTSpectralGroupBand b) => b.DetectorID.Contains("Long"));
            IMTBRTSpectralGroupBand centerDetBand = spectralBands.Find((IMTBRTSpectralGroupBand b) => (b.DetectorID.Contains("Center") || b.DetectorID.Contains("Meta")));
            if (shortDetBand == null && centerDetBand == null && longDetBand == null)
            {
                return false;
            }

            // The first band flagged Fix is put first, so that it is clamped against nothing and
            // the others adapt to it in LimitBand.
            IMTBRTSpectralGroupBand fixBand = spectralBands.Find((IMTBRTSpectralGroupBand b) => b.Fix);
            List<MTBRTSpectralGroupBand> bands = new List<MTBRTSpectralGroupBand>();
            if (fixBand != null)
            {
                bands.Add(new MTBRTSpectralGroupBand(fixBand));
                // Second band: center when the fixed band is short or long, else short.
                IMTBRTSpectralGroupBand band = ((fixBand == shortDetBand) || (fixBand == longDetBand)) ? centerDetBand : shortDetBand;
                if (band != null) 
                {
                    bands.Add(new MTBRTSpectralGroupBand(band));
                }
                // Third band: the side opposite a fixed short or long band, else long. Example:
                // fixed long band gives the order long, center, short; fixed center band gives
                // center, short, long.
                band = (fixBand == shortDetBand) ? longDetBand : (fixBand == longDetBand) ? shortDetBand : longDetBand;
                if (band != null)
                {
                    bands.Add(new MTBRTSpectralGroupBand(band));
                }
            }
            else
            {
                // Without a fixed band the order is short, center, long, so each band is clamped
                // against the bands on its shorter side first.
                if (shortDetBand != null)
                {
                    bands.Add(new MTBRTSpectralGroupBand(shortDetBand));
                }
                if (centerDetBand != null)
                {
                    bands.Add(new MTBRTSpectralGroupBand(centerDetBand));
                }
                if (longDetBand != null)
                {
                    bands.Add(new MTBRTSpectralGroupBand(longDetBand));
                }
            }

            // The first band is clamped with an empty accepted list, so only its detector range
            // applies; each later band is clamped against all bands accepted before it.
            m_SpectralBandsToSetCM = new List<MTBRTSpectralGroupBand>();
            m_SpectralBandsToSetCM.Add(LimitBand(0, bands, m_SpectralBandsToSetCM));
            for (int i = 1; i < bands.Count; i++)
            {
                if (bands[i] != null)
                {
                    MTBRTSpectralGroupBand band = LimitBand(i, bands, m_SpectralBandsToSetCM);
                    m_SpectralBandsToSetCM.Add(band);
                }
            }

            //Check blockingWavelengths
            m_BlockingWavelengthToSetCM = new List<double>();
            // Each blocking wavelength is clamped into the pin range; null gives an empty list.
            // Example: range 400 to 700: 380 becomes 400 and 720 becomes 700. More than two values
            // are kept here, but only the first two reach the pins.
            for (int i = 0; blockingWavelengths != null && i < blockingWavelengths.Count; i++)
            {
                double blWavelength = Math.Max(blockingWavelengths[i], this.BlockingWavelengthMin);
                m_BlockingWavelengthToSetCM.Add(Math.Min(blWavelength, this.BlockingWavelengthMax));
            }
            
            return true;
        }

        /// <summary>
        /// Check the values of the band, delivered by a client.
        /// Correct distance into a prism or wedge case.
        /// </summary>
        /// <param name="bandIx">Index of actual band to check.</param>
        /// <param name="bands">All potential bands.</param>
        /// <param name="bandsToSet">All already limited / corrected bands.</param>
        /// <returns>Corrected band.</returns>
        private MTBRTSpectralGroupBand LimitBand(int bandIx, List<MTBRTSpectralGroupBand> bands, List<MTBRTSpectralGroupBand> bandsToSet)
        {
            // The range limits are looked up by DetectorID substring, while the neighbour rules
            // below switch on DetectorType. Example: short edge 380 with a minimum of 400 becomes
            // 400.
            MTBRTSpectralGroupBand band = new MTBRTSpectralGroupBand(bands[bandIx]);
            band.ShortWavelength = Math.Min(bands[bandIx].ShortWavelength, GetShortWavelengthMax(bands[bandIx].DetectorID));
            band.ShortWavelength = Math.Max(band.ShortWavelength, GetShortWavelengthMin(bands[bandIx].DetectorID));
            band.LongWavelength = Math.Min(bands[bandIx].LongWavelength, GetLongWavelengthMax(bands[bandIx].DetectorID));
            band.LongWavelength = Math.Max(band.LongWavelength, GetLongWavelengthMin(bands[bandIx].DetectorID));
            // Edges that come out reversed are swapped, so ShortWavelength <= LongWavelength holds
            // from here on.
            if (band.ShortWavelength > band.LongWavelength)
            {
                double temp = band.ShortWavelength;
                band.ShortWavelength = band.LongWavelength;
                band.LongWavelength = temp;
            }

            // Neighbour rules apply only when at least one band was already accepted.
            if (bandsToSet.Count > 0)
            {
                // The absolute wedge LimitWL values serve as the largest gap allowed between
                // adjacent bands on each side.
                double wedgeShortLimitWL = Math.Abs(m_Servos["MTBLSM880WedgeShort"].LimitWL);
                double wedgeLongLimitWL = Math.Abs(m_Servos["MTBLSM880WedgeLong"].LimitWL);
                // A short band may not reach into any accepted band. When the gap to a center band
                // exceeds the short wedge limit, the long edge is raised to close it. Example:
                // center short edge 560, limit 40, band long edge 500: gap 60 > 40, so the long
                // edge becomes 520.
                if (bands[bandIx].DetectorType == MTBRTSpectralGroupDetectorType.Short)
                {
                    //Find the long boundaries of the last bands
                    for (int i = 0; i < bandsToSet.Count; i++)
                    {
                        band.LongWavelength = Math.Min(band.LongWavelength, bandsToSet[i].ShortWavelength);
                    }

                    MTBRTSpectralGroupBand cBand = bandsToSet.Find((MTBRTSpectralGroupBand band_) => band_.DetectorType == MTBRTSpectralGroupDetectorType.Center);
                    if (cBand != null && cBand.ShortWavelength - band.LongWavelength > wedgeShortLimitWL)
                    {
                        band.LongWavelength = cBand.ShortWavelength - wedgeShortLimitWL;
                    }

                    // If the band cannot fit, both edges collapse to one value, giving a band of
                    // zero width.
                    if (band.ShortWavelength > band.LongWavelength)
                    {
                        band.ShortWavelength = band.LongWavelength; //If not possible, set both to same value
                    }
                }
                else if (bands[bandIx].DetectorType == MTBRTSpectralGroupDetectorType.Center)
                {
                    // A center band must be at least the smaller of the two pair gaps wide.
                    double dist = Math.Min(m_Servos["MTBLSM880PrismShort"].MinDistance + m_Servos["MTBLSM880PrismLong"].MinDistance,
                                           m_Servos["MTBLSM880WedgeShort"].MinDistance + m_Servos["MTBLSM880WedgeLong"].MinDistance);

                    //Find the short and long boundaries of the last bands
                    for (int i = 0; i < bandsToSet.Count; i++)
                    {
                        // Next to a short band the center's short edge moves up to the short
                        // band's long edge and, if too narrow, the long edge is widened by the gap
                        // plus 0.5. Example: short band long edge 550, center 540 to 555, gap 8:
                        // short edge 550, 550 > 547, so the long edge becomes 558.5.
                        if (bandsToSet[i].DetectorType == MTBRTSpectralGroupDetectorType.Short)
                        {
                            band.ShortWavelength = Math.Max(band.ShortWavelength, bandsToSet[i].LongWavelength);
                            if (band.ShortWavelength > (band.LongWavelength - dist))
                            {
                                band.LongWavelength = band.ShortWavelength + dist + 0.5;
                            }
                        }
                        else if (bandsToSet[i].DetectorType == MTBRTSpectralGroupDetectorType.Long)
                        {
                            band.LongWavelength = Math.Min(band.LongWavelength, bandsToSet[i].ShortWavelength);
                            if (band.ShortWavelength > (band.LongWavelength - dist))
                            {
                                band.ShortWavelength = band.LongWavelength - dist - 0.5;
                            }
                        }
                    }

                    MTBRTSpectralGroupBand sBand = bandsToSet.Find((MTBRTSpectralGroupBand band_) => band_.DetectorType == MTBRTSpectralGroupDetectorType.Short);
                    // If the center sits farther above the short band than the short wedge limit,
                    // its short edge is pulled down to exactly that limit, and the long edge is
                    // widened to the gap without the extra 0.5 if needed.
                    if (sBand != null && band.ShortWavelength - sBand.LongWavelength > wedgeShortLimitWL)
                    {
                        band.ShortWavelength = sBand.LongWavelength + wedgeShortLimitWL;
                        if (band.ShortWavelength > (band.LongWavelength - dist))
                        {
                            band.LongWavelength = band.ShortWavelength + dist;
                        }
                    }

                    MTBRTSpectralGroupBand lBand = bandsToSet.Find((MTBRTSpectralGroupBand band_) => band_.DetectorType == MTBRTSpectralGroupDetectorType.Long);
                    // Same rule on the long side with the long wedge limit.
                    if (lBand != null && lBand.ShortWavelength - band.LongWavelength > wedgeLongLimitWL)
                    {
                        band.LongWavelength = lBand.ShortWavelength - wedgeLongLimitWL;
                        if (band.ShortWavelength > (band.LongWavelength - dist))
                        {
                            band.ShortWavelength = band.LongWavelength - dist;
                        }
                    }
                }
                else if (bands[bandIx].DetectorType == MTBRTSpectralGroupDetectorType.Long)
                {
                    //Find the short boundaries of the last bands
                    for (int i = 0; i < bandsToSet.Count; i++)
                    {
                        // Mirror of the short band rule: a long band starts no lower than the long
                        // edge of any accepted band, and a gap to the center band larger than the
                        // long wedge limit is closed.
                        band.ShortWavelength = Math.Max(band.ShortWavelength, bandsToSet[i].LongWavelength);
                    }

                    MTBRTSpectralGroupBand cBand = bandsToSet.Find((MTBRTSpectralGroupBand band_) => band_.DetectorType == MTBRTSpectralGroupDetectorType.Center);
                    if (cBand != null && band.ShortWavelength - cBand.LongWavelength > wedgeLongLimitWL)
                    {
                        band.ShortWavelength = cBand.LongWavelength + wedgeLongLimitWL;
                    }

                    // As for the short band, an impossible fit collapses the band to zero width at
                    // its short edge.
                    if (band.ShortWavelength > band.LongWavelength)
                    {
                        band.LongWavelength = band.ShortWavelength; //If not possible, set both to same value
                    }
                }
            }
            else
            {
                //Is new band only a center band?
                if (bands[bandIx].DetectorType == MTBRTSpectralGroupDetectorType.Center)
                {
                    double dist = Math.Min(m_Servos["MTBLSM880PrismShort"].MinDistance + m_Servos["MTBLSM880PrismLong"].MinDistance,
                                           m_Servos["MTBLSM880WedgeShort"].MinDistance + m_Servos["MTBLSM880WedgeLong"].MinDistance);
                    if (band.ShortWavelength > (band.LongWavelength - dist))
                    {
                        band.LongWavelength = band.ShortWavelength + dist + 0.5;
                    }
                }
            }

            return band;
        }

        /// <summary>
        /// Sets the parameter for all components.
        /// </summary>
        /// <param name="spectralBands">The actual spectral bands.</param>
        /// <param name="blockingWavelengths">The blocking wavelengths.</param>
        private bool SetServoParametersCM(List<MTBRTSpectralGroupBand> spectralBands, List<double> blockingWavelengths)
        {
            // Roles are taken from DetectorType here, not from DetectorID substrings as in
            // SetLimitedParametersCM.
            MTBRTSpectralGroupBand shortDetBand = spectralBands.Find((MTBRTSpectralGroupBand b) => b.DetectorType == MTBRTSpectralGroupDetectorType.Short);
            MTBRTSpectralGroupBand longDetBand = spectralBands.Find((MTBRTSpectralGroupBand b) => b.DetectorType == MTBRTSpectralGroupDetectorType.Long);
            MTBRTSpectralGroupBand centerDetBand = spectralBands.Find((MTBRTSpectralGroupBand b) => b.DetectorType == MTBRTSpectralGroupDetectorType.Center);
            if (shortDetBand == null && centerDetBand == null && longDetBand == null)
            {
                return false;
            }

            // The flag is cleared before the lock is taken, so a running SetServos leaves its loop
            // and releases the lock instead of finishing the old plan.
            m_RunServoMoveLoop = false; //Stop thread before locking
            lock (m_ServoTargetPositions)
            {
                foreach (var servo in m_Servos.Values)
                {
                    // Only servos that report busy are stopped; the table is then cleared and
                    // rebuilt from scratch.
                    if (servo.IsBusy)
                    {
                        servo.StopCmd(true);
                    }
                }

                m_ServoTargetPositions.Clear();

                // The short band sets ApertureShort to its short edge and PrismShort to its long
                // edge. When it is the only band, ApertureLong also closes at its long edge.
                if (shortDetBand != null)
                {
                    m_ServoTargetPositions["MTBLSM880ApertureShort"] = new ServoTargetPosition("MTBLSM880ApertureShort", (int)Math.Round(m_Servos["MTBLSM880ApertureShort"].Calibration.GetAbsValueFromWaveLength(shortDetBand.ShortWavelength)));
                    m_ServoTargetPositions["MTBLSM880PrismShort"] = new ServoTargetPosition("MTBLSM880PrismShort", (int)Math.Round(m_Servos["MTBLSM880PrismShort"].Calibration.GetAbsValueFromWaveLength(shortDetBand.LongWavelength)));

                    if (centerDetBand == null && longDetBand == null)
                    {   //otherwise it is set later
                        m_ServoTargetPositions["MTBLSM880ApertureLong"] = new ServoTargetPosition("MTBLSM880ApertureLong", (int)Math.Round(m_Servos["MTBLSM880ApertureLong"].Calibration.GetAbsValueFromWaveLength(shortDetBand.LongWavelength)));
                    }
                }
                // The long band sets ApertureLong to its long edge and PrismLong to its short
                // edge; when it is the only band, ApertureShort takes its short edge.
                if (longDetBand != null)
                {
                    m_ServoTargetPositions["MTBLSM880ApertureLong"] = new ServoTargetPosition("MTBLSM880ApertureLong", (int)Math.Round(m_Servos["MTBLSM880ApertureLong"].Calibration.GetAbsValueFromWaveLength(longDetBand.LongWavelength)));
                    m_ServoTargetPositions["MTBLSM880PrismLong"] = new ServoTargetPosition("MTBLSM880PrismLong", (int)Math.Round(m_Servos["MTBLSM880PrismLong"].Calibration.GetAbsValueFromWaveLength(longDetBand.ShortWavelength)));

                    if (shortDetBand == null && centerDetBand == null)
                    {   //otherwise it is set later
                        m_ServoTargetPositions["MTBLSM880ApertureShort"] = new ServoTargetPosition("MTBLSM880ApertureShort", (int)Math.Round(m_Servos["MTBLSM880ApertureShort"].Calibration.GetAbsValueFromWaveLength(longDetBand.ShortWavelength)));
                    }
                }
                if (centerDetBand != null)
                {
                    //fix band for more than one band
                    if (shortDetBand == null)
                    {
                        m_ServoTargetPositions["MTBLSM880ApertureShort"] = new ServoTargetPosition("MTBLSM880ApertureShort", (int)Math.Round(m_Servos["MTBLSM880ApertureShort"].Calibration.GetAbsValueFromWaveLength(centerDetBand.ShortWavelength)));
                        if (m_Servos["MTBLSM880PrismShort"].GetPosition("nm") + m_Servos["MTBLSM880WedgeShort"].GetPosition("nm") >= centerDetBand.ShortWavelength)
                        {
                            m_ServoTargetPositions["MTBLSM880PrismShort"] = new ServoTargetPosition("MTBLSM880PrismShort", (int)Math.Round(m_Servos["MTBLSM880PrismShort"].Calibration.GetAbsValueFromWaveLength(centerDetBand.ShortWavelength - m_Servos["MTBLSM880WedgeShort"].LimitWLValue(m_Servos["MTBLSM880WedgeShort"].GetPosition("nm")))));
                            if (m_ServoTargetPositions["MTBLSM880PrismShort"].TargetPosition < m_Servos["MTBLSM880PrismShort"].MinPositionADValue)
                            {
                                m_ServoTargetPositions["MTBLSM880PrismShort"] = new ServoTargetPosition("MTBLSM880PrismShort", m_Servos["MTBLSM880PrismShort"].MinPositionADValue);
                                m_ServoTargetPositions["MTBLSM880WedgeShort"] = new ServoTargetPosition("MTBLSM880WedgeShort", m_Servos["MTBLSM880WedgeShort"].MinPositionADValue);
                            }
                        }
                    }
                    else
                    {
                        // With a short band the short wedge gets the gap between the two bands, so
                        // prism plus wedge lands on the center's short edge. Example: short long
                        // edge 520, center short edge 540: wedge target from 20.
                        m_ServoTargetPositions["MTBLSM880WedgeShort"] = new ServoTargetPosition("MTBLSM880WedgeShort", (int)Math.Round(m_Servos["MTBLSM880WedgeShort"].Calibration.GetAbsValueFromWaveLength(centerDetBand.ShortWavelength - shortDetBand.LongWavelength)));
                    }
                    // Mirror for the long side: the aperture takes the center's long edge and the
                    // prism is moved only when prism minus wedge currently lies at or below that
                    // edge.
                    if (longDetBand == null)
                    {
                        m_ServoTargetPositions["MTBLSM880ApertureLong"] = new ServoTargetPosition("MTBLSM880ApertureLong", (int)Math.Round(m_Servos["MTBLSM880ApertureLong"].Calibration.GetAbsValueFromWaveLength(centerDetBand.LongWavelength)));
                        if (m_Servos["MTBLSM880PrismLong"].GetPosition("nm") - m_Servos["MTBLSM880WedgeLong"].GetPosition("nm") <= centerDetBand.LongWavelength)
                        {
                            m_ServoTargetPositions["MTBLSM880PrismLong"] = new ServoTargetPosition("MTBLSM880PrismLong", (int)Math.Round(m_Servos["MTBLSM880PrismLong"].Calibration.GetAbsValueFromWaveLength(centerDetBand.LongWavelength - m_Servos["MTBLSM880WedgeLong"].LimitWLValue(m_Servos["MTBLSM880WedgeLong"].GetPosition("nm")))));
                            if (m_ServoTargetPositions["MTBLSM880PrismLong"].TargetPosition < m_Servos["MTBLSM880PrismLong"].MinPositionADValue)
                            {
                                m_ServoTargetPositions["MTBLSM880PrismLong"] = new ServoTargetPosition("MTBLSM880PrismLong", m_Servos["MTBLSM880PrismLong"].MinPositionADValue);
                                m_ServoTargetPositions["MTBLSM880WedgeLong"] = new ServoTargetPosition("MTBLSM880WedgeLong", m_Servos["MTBLSM880WedgeLong"].MinPositionADValue);
                            }
                        }
                    }
                    else
                    {
                        // The long wedge target comes from the negated gap. Example: long band
                        // short edge 640, center long edge 600: wedge target from -40.
                        m_ServoTargetPositions["MTBLSM880WedgeLong"] = new ServoTargetPosition("MTBLSM880WedgeLong", (int)Math.Round(m_Servos["MTBLSM880WedgeLong"].Calibration.GetAbsValueFromWaveLength(-(longDetBand.ShortWavelength - centerDetBand.LongWavelength))));
                    }
                }

                // Pin targets are added while still holding the lock, so SetServos never sees a
                // plan without them.
                SetServoParametersBlockingWLs(blockingWavelengths);
            }

            //Set all other servos to minPosition
            lock (m_ServoTargetPositions)
            foreach (string name in m_Servos.Keys)
            {
                if (!m_ServoTargetPositions.Keys.Contains(name))
                {
                    m_ServoTargetPositions[name] = new ServoTargetPosition(name, m_Servos[name].MinPositionADValue);
                }
            }

            // Set only once the table is complete; the loop itself runs when the worker thread is
            // started.
            m_RunServoMoveLoop = true;

            return true;
        }

        /// <summary>
        /// Sets the servos in an loop with collision check until the target pos of all servos are set.
        /// </summary>
        private void SetServos()
        {
            // tries counts refused checks across passes and drops back to 0 after any allowed
            // move, so only a run of refusals ends the loop.
            int newTargetPosition;
            int tries = 0;
            bool break_ = false;
            List<WaitHandle> handles = new List<WaitHandle>();
            //Run servo loop as long as at least one servo is not moved
            while (true)
            {
                // Checked at the top of every pass, so a new command that cleared the flag stops
                // the loop before it takes the lock.
                if (!m_RunServoMoveLoop)
                {
                    break;
                }
                lock (m_ServoTargetPositions)
                {
                    // Read under the lock, which a new command holds while it rebuilds the plan.
                    if (!m_ServoTargetPositions.Any((kvp) => kvp.Value.MoveDone == false))
                    {
                        break;
                    }
                    // Handles are collected per pass so that the wait below covers only the servos
                    // commanded in this pass.
                    handles.Clear();
                    foreach (KeyValuePair<string, ServoTargetPosition> kvp in m_ServoTargetPositions)
                    {
                        if (!m_RunServoMoveLoop)
                        {
                            break_ = true;
                            break;
                        }
                        if (!kvp.Value.MoveDone)
                        {   //server is not set to target position
                            // Entries are tried in table order; a refused entry is retried in a
                            // later pass, after other servos may have moved out of the way.
                            if (MoveAllowed(kvp.Key, kvp.Value.TargetPosition, out newTargetPosition, false))
                            {   //No collision -> set 
                                // MoveDone is set before the command is sent and stays set even
                                // when SetPositionCmdRaw returns false, so each entry gets at most
                                // one command per plan.
                                kvp.Value.MoveDone = true;
                                if (!m_RunServoMoveLoop)
                                {
                                    break_ = true;
                                    break;
                                }
                                // Raw move with a 5000 timeout; the settled handle is collected
                                // only when the command was accepted, followed by a 20 ms pause
                                // before the next command.
                                if (m_Servos[kvp.Key].SetPositionCmdRaw(kvp.Value.TargetPosition, MTBCmdSetModes.Default, 5000))
                                {
                                    handles.Add(m_Servos[kvp.Key].SettledEvent);
                                    System.Threading.Thread.Sleep(20);
                                }

                                tries = 0;
                            }
                            else
                            {
                                ++tries;
                            }
                        }
                    }
                    // Waits up to 5000 ms for all servos commanded in this pass. A timeout logs,
                    // sets LastErrorCode and raises an error, but the loop goes on.
                    if (handles.Count > 0)
                    {
                        if (!WaitHandle.WaitAll(handles.ToArray(), 5000))
                        {
                            log.WarnFormat($"Timeout on setting Spectral Group servos!");
                            LastErrorCode = MTBExceptionCode.AsynchCmdReceDevStatErr;
                            OnMTBError(LastErrorCode, MTBResource.Instance.GetResString("errSpectralGroupTimeout"));
                        }
                    }
                    if (!m_RunServoMoveLoop || break_)
                    {
                        break;
                    }
                }

                //Check if no movment of one servo is allowed (deadlock)
                if (tries >= 20)
                {
                    log.WarnFormat("Too much tries to move Spectral Group servos without collision, deadlock situation?");
                    break;
                }
                // The 10 ms pause lies outside the lock, which gives a new command a chance to
                // take it between passes.
                System.Threading.Thread.Sleep(10);
            }
        }

        /// <summary>
        /// Gets the slit WL key.
        /// </summary>
        /// <param name="slitWL">The slit WL.</param>
        /// <returns>The slit key.</returns>
        public static int GetSlitWLKey(double slitWL)
        {
            // The selector walks the array in order and returns an entry only when it is closer
            // than every earlier one, else double.MinValue; Max then picks the largest returned
            // entry. Example: 6 returns 3 and 5, then MinValue for 10, so 5; a tie goes to the
            // earlier entry, so 4 gives 3.
            double minDiff = double.MaxValue;
            return (int)Math.Round(AvailableSlitWidths.Max((double d) =>
            {
                if (Math.Abs(d - slitWL) < minDiff)
                {
                    minDiff = Math.Abs(d - slitWL);
                    return d;
                }
                return double.MinValue;
            }
            ));
        }

        /// <summary>
        /// Sets the lambda scan cmd.
        /// </summary>
        /// <param name="mode">The mode.</param>
        /// <param name="centerWavelength">The center wavelength.</param>
        /// <param name="width">The sit width.</param>
        /// <param name="blockingWavelength">The blocking wavelength.</param>
        /// <returns>
        /// True for acceptance.
        /// </returns>
        private bool SetLambdaScanCmd(MTBCmdSetModes mode, double centerWavelength, double width, List<double> blockingWavelength)
        {
            // Reset first, as in SetChannelModeCmd; the clamp here has no failure path, so there
            // is no early return before the plan is built.
            LastErrorCode = MTBExceptionCode.None;
            SetLimitedParametersSM(centerWavelength, width, blockingWavelength);
            if (!SetServoParametersSM(m_CenterWavelengthToSetSM, m_WidthSM, m_BlockingWavelengthToSetSM))
            {
                LastErrorCode = MTBExceptionCode.CompModeNotPossible;
                OnMTBError(LastErrorCode, MTBResource.Instance.GetResString("errLambdaScanModeNotPossible"));
                this.m_Device.UpdateComponentIsBusy(this.m_ID, BusyState.NotBusy);
                m_SettledEvent.Set();
                return false;
            }

            // Same order as in the channel mode: reset the settled event and set busy before
            // starting the worker.
            m_SettledEvent.Reset();
            m_Device.UpdateComponentIsBusy(this.m_ID, BusyState.Busy);
            MTBThreadPool.StartThread(m_SetSMThreadID, null);

            return (DoSynchronous(mode) && (LastErrorCode == MTBExceptionCode.None));
        }

        /// <summary>
        /// Asynchronous method of SetLambdaScanCmd, called by the ThreadPool.
        /// </summary>
        /// <param name="state">The state.</param>
        private void SetSMAsync(object state)
        {
            // Changed event, moving, mode LambdaScan, settled event, then not busy and settled
            // flag. Events get the clamped fields, with the same blocking list instance.
            OnMTBRTLambdaScanSettingsChanged(m_CenterWavelengthToSetSM, m_WidthSM, m_BlockingWavelengthToSetSM);
            SetServos();
            this.OperationMode = MTBRTSpectralGroupOperationMode.LambdaScan;
            OnMTBRTLambdaScanSettingsSettled(m_CenterWavelengthToSetSM, m_WidthSM, m_BlockingWavelengthToSetSM);

            this.m_Device.UpdateComponentIsBusy(this.m_ID, BusyState.NotBusy);
            m_SettledEvent.Set();
        }

        /// <summary>
        /// Checks the lambda scan mode and correct the center wavelength, slit and blocking wavelength, if necessary.
        /// </summary>
        /// <param name="centerWavelength">The center wavelength.</param>
        /// <param name="width">The sit width.</param>
        /// <param name="blockingWavelengths">The blocking wavelengths.</param>
        private void SetLimitedParametersSM(double centerWavelength, double width, List<double> blockingWavelengths)
        {
            // The center is clamped into the range for this width, and the maximum is applied
            // last, so if the minimum exceeds the maximum the result is the maximum. The width is
            // stored as given.
            m_CenterWavelengthToSetSM = Math.Max(centerWavelength, GetLambdaScanCenterWavelengthMin(width));
            m_CenterWavelengthToSetSM = Math.Min(m_CenterWavelengthToSetSM, GetLambdaScanCenterWavelengthMax(width));
            m_WidthSM = width;

            m_BlockingWavelengthToSetSM = new List<double>();
            // Same blocking clamp as in the channel mode; null gives an empty list.
            for (int i = 0; blockingWavelengths != null && i < blockingWavelengths.Count; i++)
            {
                double blWavelength = Math.Max(blockingWavelengths[i], this.BlockingWavelengthMin);
                m_BlockingWavelengthToSetSM.Add(Math.Min(blWavelength, this.BlockingWavelengthMax));
            }
        }

        /// <summary>
        /// Sets the parameter for all components.
        /// </summary>
        /// <param name="centerWavelengthToSet">The center wavelength.</param>
        /// <param name="width">The width.</param>
        /// <param name="blockingWavelengths">The blocking wavelengths.</param>
        private bool SetServoParametersSM(double centerWavelengthToSet, double width, List<double> blockingWavelengths)
        {
            // The flag is cleared before locking as in SetServoParametersCM, but here every servo
            // is stopped, not just busy ones.
            m_RunServoMoveLoop = false; //Stop thread before locking
            lock (m_ServoTargetPositions)
            {
                foreach (var servo in m_Servos.Values)
                { //Stop all servos to save time and allow better result
                    servo.StopCmd(true);
                }

                m_ServoTargetPositions.Clear();

                // The casts require these two entries to be prism servos and the wedges below to
                // be wedge servos; any other type throws InvalidCastException.
                double prismShortSlitWL = ((MTBRTCtrlPrismServoLSM880)m_Servos["MTBLSM880PrismShort"]).GetSlitDistanceWL(width);
                double prismLongSlitWL = ((MTBRTCtrlPrismServoLSM880)m_Servos["MTBLSM880PrismLong"]).GetSlitDistanceWL(width);

                //Determine the boundaries of the prism backlash across the range
                double prismRangeUpper = (m_Servos["MTBLSM880PrismShort"].Calibration.GetWaveLengthFromAbsValue(m_Servos["MTBLSM880PrismShort"].MaxPositionADValue)
                                    - Math.Abs(((MTBRTCtrlWedgeServoLSM880)m_Servos["MTBLSM880WedgeShort"]).LimitWL)
                                    + prismShortSlitWL);

                double prismRangeLower = (m_Servos["MTBLSM880PrismLong"].Calibration.GetWaveLengthFromAbsValue(m_Servos["MTBLSM880PrismLong"].MaxPositionADValue)
                                    + Math.Abs(((MTBRTCtrlWedgeServoLSM880)m_Servos["MTBLSM880WedgeLong"]).LimitWL)
                                    - prismLongSlitWL);

                double prismMiddle = (prismRangeUpper + prismRangeLower) / 2;

                // A center at or below the midpoint uses the short prism and wedge; the prism sits
                // one slit distance below the center and the wedge takes the slit position for
                // this width.
                if (centerWavelengthToSet <= prismMiddle)
                {
                    //Configure servos for Short (Wedge) side
                    m_ServoTargetPositions["MTBLSM880PrismShort"] = new ServoTargetPosition("MTBLSM880PrismShort", (int)Math.Round(m_Servos["MTBLSM880PrismShort"].Calibration.GetAbsValueFromWaveLength(centerWavelengthToSet - prismShortSlitWL)));
                    m_ServoTargetPositions["MTBLSM880WedgeShort"] = new ServoTargetPosition("MTBLSM880WedgeShort", ((MTBRTCtrlWedgeServoLSM880)m_Servos["MTBLSM880WedgeShort"]).GetSlitPosition(width));

                    //Set the apertures in the center of their range
                    double applyWL = centerWavelengthToSet - prismShortSlitWL + ((prismShortSlitWL - width / 2.0) / 2.0);
                    m_ServoTargetPositions["MTBLSM880ApertureShort"] = new ServoTargetPosition("MTBLSM880ApertureShort", (int)Math.Round(m_Servos["MTBLSM880ApertureShort"].Calibration.GetAbsValueFromWaveLength(applyWL)));
                    m_ServoTargetPositions["MTBLSM880ApertureLong"] = new ServoTargetPosition("MTBLSM880ApertureLong", (int)Math.Round(m_Servos["MTBLSM880ApertureLong"].Calibration.GetAbsValueFromWaveLength(applyWL + 60.0)));
                }
                else
                {
                    //Configure servos for Long (Wedge) side
                    m_ServoTargetPositions["MTBLSM880PrismLong"] = new ServoTargetPosition("MTBLSM880PrismLong", (int)Math.Round(m_Servos["MTBLSM880PrismLong"].Calibration.GetAbsValueFromWaveLength(centerWavelengthToSet + prismLongSlitWL)));
                    m_ServoTargetPositions["MTBLSM880WedgeLong"] = new ServoTargetPosition("MTBLSM880WedgeLong", ((MTBRTCtrlWedgeServoLSM880)m_Servos["MTBLSM880WedgeLong"]).GetSlitPosition(width));

                    //Set the apertures in the center of their range
                    double applyWL = centerWavelengthToSet + prismLongSlitWL - ((prismLongSlitWL - width / 2.0) / 2.0);
                    m_ServoTargetPositions["MTBLSM880ApertureLong"] = new ServoTargetPosition("MTBLSM880ApertureLong", (int)Math.Round(m_Servos["MTBLSM880ApertureLong"].Calibration.GetAbsValueFromWaveLength(applyWL)));
                    m_ServoTargetPositions["MTBLSM880ApertureShort"] = new ServoTargetPosition("MTBLSM880ApertureShort", (int)Math.Round(m_Servos["MTBLSM880ApertureShort"].Calibration.GetAbsValueFromWaveLength(applyWL - 60.0)));
                }

                SetServoParametersBlockingWLs(blockingWavelengths);
            }

            //Set all other servos to minPosition
            lock (m_ServoTargetPositions)
            foreach (string name in m_Servos.Keys)
            {
                if (!m_ServoTargetPositions.Keys.Contains(name))
                {
                    m_ServoTargetPositions[name] = new ServoTargetPosition(name, m_Servos[name].MinPositionADValue);
                }
            }

            m_RunServoMoveLoop = true;

            return true;
        }

        /// <summary>
        /// Sets the servo parameters for blocking wavelengths.
        /// </summary>
        /// <param name="blockingWavelengths">The blocking wavelengths.</param>
        private void SetServoParametersBlockingWLs(List<double> blockingWavelengths)
        {
            // Null or empty adds no pin entries, so the caller's fill step parks both pins at
            // minimum. Must be called while the caller holds the table lock.
            if (blockingWavelengths != null && blockingWavelengths.Count > 0)
            {
                double? blWL1 = null;
                double? blWL2 = null;
                blWL1 = blockingWavelengths[0];
                // Two values are sorted, the smaller to the short pin and the larger to the long
                // pin; values past the second are ignored. Example: 600 and 450 give short 450,
                // long 600; a single value goes to the short pin.
                if (blockingWavelengths.Count > 1)
                {
                    if (blockingWavelengths[0] > blockingWavelengths[1])
                    {
                        if (blWL1.HasValue)
                        {
                            blWL2 = blWL1;
                        }
                        blWL1 = blockingWavelengths[1];
                    }
                    else
                    {
                        blWL2 = blockingWavelengths[1];
                    }
                }

                if (blWL1.HasValue)
                {   //Short block
                    m_ServoTargetPositions["MTBLSM880PinShort"] = new ServoTargetPosition("MTBLSM880PinShort", (int)Math.Round(m_Servos["MTBLSM880PinShort"].Calibration.GetAbsValueFromWaveLength(blWL1.Value)));
                }
                else
                {   //no block, no specifik value
                    m_ServoTargetPositions["MTBLSM880PinShort"] = new ServoTargetPosition("MTBLSM880PinShort", m_Servos["MTBLSM880PinShort"].MinPositionADValue);
                }
                if (blWL2.HasValue)
                {   //Long block
                    m_ServoTargetPositions["MTBLSM880PinLong"] = new ServoTargetPosition("MTBLSM880PinLong", (int)Math.Round(m_Servos["MTBLSM880PinLong"].Calibration.GetAbsValueFromWaveLength(blWL2.Value)));
                }
                else
                {   //no block, no specifik value
                    m_ServoTargetPositions["MTBLSM880PinLong"] = new ServoTargetPosition("MTBLSM880PinLong", m_Servos["MTBLSM880PinLong"].MinPositionADValue);
                }
            }
        }

        #endregion

        #region Events
        /// <summary>
        /// Each handler ignores the passed table and checks the servo's own current TargetPosition
        /// against its neighbours.
        /// </summary>
        private void MTBLSM880PinLong_TargetPositionChangedEvent(Hashtable targetPositions)
        {
            CollisionWatchDog("MTBLSM880PinLong", m_Servos["MTBLSM880PinLong"].TargetPosition);
        }

        private void MTBLSM880PinShort_TargetPositionChangedEvent(Hashtable targetPositions)
        {
            CollisionWatchDog("MTBLSM880PinShort", m_Servos["MTBLSM880PinShort"].TargetPosition);
        }

        private void MTBLSM880ApertureLong_TargetPositionChangedEvent(Hashtable targetPositions)
        {
            CollisionWatchDog("MTBLSM880ApertureLong", m_Servos["MTBLSM880ApertureLong"].TargetPosition);
        }

        private void MTBLSM880ApertureShort_TargetPositionChangedEvent(Hashtable targetPositions)
        {
            CollisionWatchDog("MTBLSM880ApertureShort", m_Servos["MTBLSM880ApertureShort"].TargetPosition);
        }

        private void MTBLSM880PrismLong_TargetPositionChangedEvent(Hashtable targetPositions)
        {
            CollisionWatchDog("MTBLSM880PrismLong", m_Servos["MTBLSM880PrismLong"].TargetPosition);
        }

        private void MTBLSM880PrismShort_TargetPositionChangedEvent(Hashtable targetPositions)
        {
            CollisionWatchDog("MTBLSM880PrismShort", m_Servos["MTBLSM880PrismShort"].TargetPosition);
        }

        private void MTBLSM880WedgeLong_TargetPositionChangedEvent(Hashtable targetPositions)
        {
            CollisionWatchDog("MTBLSM880WedgeLong", m_Servos["MTBLSM880WedgeLong"].TargetPosition);
        }

        private void MTBLSM880WedgeShort_TargetPositionChangedEvent(Hashtable targetPositions)
        {
            CollisionWatchDog("MTBLSM880WedgeShort", m_Servos["MTBLSM880WedgeShort"].TargetPosition);
        }

        #endregion Events

        #region Overrides

        /// <summary>
        /// Initializes an instance, defined in the passed <see cref="System.Xml.XmlNode"/> and
        /// optionally compares it with an instance to compare.
        /// </summary>
        /// <param name="node"> 
        /// The XML node defining the instance
        /// </param>
        /// <param name="toCompare"> 
        /// The instance to compare
        /// </param>
        /// <exception cref="MTBException"> 
        /// <dl>
        ///   <dt>1)</dt><dd>
        ///          The component is already initialized and <i>toCompare</i> is null.
        ///     </dd>
        ///   <dt>2)</dt><dd>
        ///          An error occured while loading the configuration file.
        ///     </dd>
        /// </dl>
        /// </exception>
        public override void InitFromXML(XmlNode node, MTBCtrlIdent toCompare)
        {
            // A null node returns before the base initialisation runs.
            if (node == null)
            {
                return;
            }

            if (log.IsDebugEnabled) log.Debug("InitFromXML - MTBRTCtrlSpectralGroup");

            base.InitFromXML(node, toCompare);
            if (toCompare != null)
            {
                MTBRTCtrlSpectralGroup
                    compare = (MTBRTCtrlSpectralGroup)toCompare;
            }

            try
            {
                // Any exception from the simulation setup is wrapped as ConfigFileInvalid with
                // this group's name.
                base.InitSimulationComponent(node, m_Device.SimulationDevice,
                                             this.CanID.ToString(), m_Motorization);
            }
            catch (Exception e)
            {
                throw new MTBException(
                    MTBResource.Instance.GetResString("errConfigFile"),
                    MTBExceptionCode.ConfigFileInvalid,
                    e, "SpectralGroup \"" + base.Name + "\"");
            }
        }

        /// <summary>
        /// Initializes all references to other components of a instance, defined in the preceeding call of
        /// method <see cref="MTBRTCtrlSpectralGroup.InitFromXML"/>.
        /// </summary>
        /// <exception cref="MTBException"> 
        /// An error occured while loading the configuration file.
        /// </exception>
        public override void Init()
        {
            base.Init();

            // Keys stay unsuffixed in m_Servos, while the components are looked up under the name
            // with the suffix from this group's ID, so the rest of the class can use fixed keys.
            string[] componentNames = new string[] {
                "MTBLSM880PinLong", 
                "MTBLSM880PinShort",
                "MTBLSM880ApertureLong", 
                "MTBLSM880ApertureShort",
                "MTBLSM880PrismLong", 
                "MTBLSM880PrismShort", 
                "MTBLSM880WedgeLong", 
                "MTBLSM880WedgeShort"
            };

            // Handlers match componentNames by index; reordering one array without the other
            // attaches a watchdog to the wrong servo.
            MTBContinualTargetPositionChangedHandler[] collisionWatchdogHandlers = new MTBContinualTargetPositionChangedHandler[] {
                new MTBContinualTargetPositionChangedHandler(this.MTBLSM880PinLong_TargetPositionChangedEvent),
                new MTBContinualTargetPositionChangedHandler(this.MTBLSM880PinShort_TargetPositionChangedEvent),

                new MTBContinualTargetPositionChangedHandler(this.MTBLSM880ApertureLong_TargetPositionChangedEvent),
                new MTBContinualTargetPositionChangedHandler(this.MTBLSM880ApertureShort_TargetPositionChangedEvent),
                
                new MTBContinualTargetPositionChangedHandler(this.MTBLSM880PrismLong_TargetPositionChangedEvent),
                new MTBContinualTargetPositionChangedHandler(this.MTBLSM880PrismShort_TargetPositionChangedEvent),

                new MTBContinualTargetPositionChangedHandler(this.MTBLSM880WedgeLong_TargetPositionChangedEvent),
                new MTBContinualTargetPositionChangedHandler(this.MTBLSM880WedgeShort_TargetPositionChangedEvent), 
            };
            string suffix = MtbLsmTool.GetMtbIdSuffix(base.ID);
            for (int i = 0; i < componentNames.Length; i++)
            {
                string compName = MtbLsmTool.AppendMtbIdSuffix(componentNames[i], suffix);
                // The lookup result is cast to the coupled servo type; calling Init twice makes
                // Add throw on the existing keys.
                this.m_Servos.Add(componentNames[i], (MTBRTCtrlCoupledServoLSM880)base.Device.Root.GetComponentFullConfig(compName));
                this.m_Servos[componentNames[i]].MTBTargetPositionChangedEvent += collisionWatchdogHandlers[i];
            }

            bool shortDetExists = false;
            bool centerDetExists = false;
            bool longDetExists = false;
            // Successor detectors are classified by upper-case substring, checked in the order
            // SHORT, CENTER or META, LONG. A detector matching none is stored under None, and a
            // second detector of the same type makes Add throw.
            foreach (IMTBComponent succ in m_ObservationPathNode.Successors)
            {
                if (succ is IMTBRTDetector)
                {
                    MTBRTSpectralGroupDetectorType detType = MTBRTSpectralGroupDetectorType.None;
                    if (succ.ID.ToUpper().Contains("SHORT"))
                    {
                        detType = MTBRTSpectralGroupDetectorType.Short;
                        shortDetExists = true;
                    }
                    else if (succ.ID.ToUpper().Contains("CENTER") || succ.ID.ToUpper().Contains("META"))
                    {
                        detType = MTBRTSpectralGroupDetectorType.Center;
                        centerDetExists = true;
                    }
                    else if (succ.ID.ToUpper().Contains("LONG"))
                    {
                        detType = MTBRTSpectralGroupDetectorType.Long;
                        longDetExists = true;
                    }
                    m_DetectorIDs.Add(detType, succ.ID);
                }
            }

            // Any role not found gets a fixed name, so m_DetectorIDs always holds Short, Center
            // and Long entries.
            if (!shortDetExists)
            {
                m_DetectorIDs.Add(MTBRTSpectralGroupDetectorType.Short, "DShort");
            }
            if (!centerDetExists)
            {
                m_DetectorIDs.Add(MTBRTSpectralGroupDetectorType.Center, "DCenter");
            }
            if (!longDetExists)
            {
                m_DetectorIDs.Add(MTBRTSpectralGroupDetectorType.Long, "DLong");
            }
        }

        /// <summary>
        /// Allows to execute some engins just after all component had been initialized in detail
        /// and before any further used is done with the application.
        /// </summary>
        /// <exception cref="MTBException"> 
        /// An error occured while performing some necessairy tasks after component initialization.
        /// </exception>
        public override bool FinishInitialization()
        {
            if (!(base.FinishInitialization()))
            {
                return false;
            }

            // Monitoring starts for the group and then for each servo, all under the fixed
            // ClientID.
            this.StartMonitoring(this.ClientID);
            foreach (KeyValuePair<string, MTBRTCtrlCoupledServoLSM880> kvp in m_Servos)
            {
                kvp.Value.StartMonitoring(this.ClientID);
            }

            return true;
        }

        /// <summary>
        /// Frees all resources.
        /// </summary>
        /// <param name="disposing"> 
        /// Flag to signal if function should free all resources ot not
        /// </param>
        protected override void Dispose(bool disposing)
        {
            // Exceptions from stopping the monitoring are swallowed so that base.Dispose still
            // runs in the finally block.
            try
            {
                if (log.IsDebugEnabled) log.Debug("Dispose");
                if (disposing)
                {
                    this.StopMonitoring(this.ClientID);
                }
            }
            catch
            {
            }
            finally
            {
                base.Dispose(disposing);
            }
        }

        #endregion

        #region Properies
        /// <summary>
        /// Gets the operation mode.
        /// </summary>
        /// <value>
        /// The operation mode.
        /// </value>
        public MTBRTSpectralGroupOperationMode OperationMode
        {
            get
            {
                return m_OperationMode;
            }
            internal set
            {
                // The event fires only on a real change, so repeating a command in the same mode
                // raises no mode event.
                if (m_OperationMode != value)
                {
                    m_OperationMode = value;
                    OnMTBRTOperationModeChanged(value);
                }
            }
        }

        #endregion

        #region IMTBRTSpectralGroup Members

        /// <summary>
        /// Gets the client ID used for monitoring.
        /// </summary>
        public string ClientID
        {
            get
            {
                // Always the same fixed ID; the setter discards its value.
                return ("MTBServer");
            }
            set
            {
            }
        }

        /// <summary>
        /// Performs a reset.
        /// </summary>
        public void Reset()
        {
            // For each servo: initialise it if the query succeeds and reports it not initialised,
            // restart its monitoring while the group monitors, then send it to its minimum
            // asynchronously. Busy is cleared right after the commands are issued, and the target
            // table and loop flag are left as they were.
            this.m_Device.UpdateComponentIsBusy(this.m_ID, BusyState.Busy);
            foreach (KeyValuePair<string, MTBRTCtrlCoupledServoLSM880> kvp in m_Servos)
            {
                bool isInitialized;
                if (kvp.Value.GetIsInitialized(out isInitialized))
                {
                    if (!isInitialized)
                    {
                        kvp.Value.InitCmd(true);
                    }
                }
                if (this.IsMonitoring)
                {
                    kvp.Value.StopMonitoring(this.ClientID);
                    kvp.Value.StartMonitoring(this.ClientID);
                }
                kvp.Value.SetPositionCmdRaw(kvp.Value.MinPositionADValue, MTBCmdSetModes.Asynchronous, 5000);
            }
            this.OperationMode = MTBRTSpectralGroupOperationMode.None;
            this.m_Device.UpdateComponentIsBusy(this.m_ID, BusyState.NotBusy);
        }

        /// <summary>
        /// Occurs if the operation mode changed.
        /// </summary>
        public void OnMTBRTOperationModeChanged(MTBRTSpectralGroupOperationMode mode)
        {
            if (MTBRTOperationModeChangedEvent != null)
            {
                // Subscribers are called one by one from a snapshot of the invocation list, so
                // removing a subscriber whose call throws does not disturb the loop. The same
                // pattern is repeated for each event below.
                foreach (MTBRTSpectralGroupOperationModeChangedHandler singleCast in MTBRTOperationModeChangedEvent.GetInvocationList())
                {
                    try
                    {
                        AsyncHelper.FireAndForgetRaw(singleCast, new object[] { mode });
                    }
                    catch (Exception e)
                    {
                        //EventHandler invocation failed -> remove from invocation list
                        MTBRTOperationModeChangedEvent -= singleCast;
                        AsyncHelper.TraceEventException(e, MTBRTOperationModeChangedEvent);
                    }
                }
            }
        }

        /// <summary>
        /// Occurs if the channel mode settings changed.
        /// </summary>
        public void OnMTBRTChannelModeSettingsChanged(List<IMTBRTSpectralGroupBand> bands, List<double> blockingWavelength)
        {
            if (MTBRTChannelModeSettingsChangedEvent != null)
            {
                foreach (MTBRTSpectralGroupChannelModeSettingsChangedHandler singleCast in MTBRTChannelModeSettingsChangedEvent.GetInvocationList())
                {
                    try
                    {
                        AsyncHelper.FireAndForgetRaw(singleCast, new object[] { bands, blockingWavelength });
                    }
                    catch (Exception e)
                    {
                        //EventHandler invocation failed -> remove from invocation list
                        MTBRTChannelModeSettingsChangedEvent -= singleCast;
                        AsyncHelper.TraceEventException(e, MTBRTChannelModeSettingsChangedEvent);
                    }
                }
            }
        }

        /// <summary>
        /// Occurs if the channel mode settings were settled.
        /// </summary>
        public void OnMTBRTChannelModeSettingsSettled(List<IMTBRTSpectralGroupBand> bands, List<double> blockingWavelength)
        {
            if (MTBRTChannelModeSettingsSettledEvent != null)
            {
                foreach (MTBRTSpectralGroupChannelModeSettingsChangedHandler singleCast in MTBRTChannelModeSettingsSettledEvent.GetInvocationList())
                {
                    try
                    {
                        AsyncHelper.FireAndForgetRaw(singleCast, new object[] { bands, blockingWavelength });
                    }
                    catch (Exception e)
                    {
                        //EventHandler invocation failed -> remove from invocation list
                        MTBRTChannelModeSettingsSettledEvent -= singleCast;
                        AsyncHelper.TraceEventException(e, MTBRTChannelModeSettingsSettledEvent);
                    }
                }
            }
        }

        /// <summary>
        /// Occurs if the lambda scan settings changed.
        /// </summary>
        public void OnMTBRTLambdaScanSettingsChanged(double centerWavelength, double width, List<double> blockingWavelength)
        {
            if (MTBRTLambdaScanSettingsChangedEvent != null)
            {
                foreach (MTBRTSpectralGroupLambdaScanSettingsChangedHandler singleCast in MTBRTLambdaScanSettingsChangedEvent.GetInvocationList())
                {
                    try
                    {
                        AsyncHelper.FireAndForgetRaw(singleCast, new object[] { centerWavelength, width, blockingWavelength });
                    }
                    catch (Exception e)
                    {
                        //EventHandler invocation failed -> remove from invocation list
                        MTBRTLambdaScanSettingsChangedEvent -= singleCast;
                        AsyncHelper.TraceEventException(e, MTBRTLambdaScanSettingsChangedEvent);
                    }
                }
            }
        }

        /// <summary>
        /// Occurs if the lambda scan settings were settled.
        /// </summary>
        public void OnMTBRTLambdaScanSettingsSettled(double centerWavelength, double width, List<double> blockingWavelength)
        {
            if (MTBRTLambdaScanSettingsSettledEvent != null)
            {
                foreach (MTBRTSpectralGroupLambdaScanSettingsChangedHandler singleCast in MTBRTLambdaScanSettingsSettledEvent.GetInvocationList())
                {
                    try
                    {
                        AsyncHelper.FireAndForgetRaw(singleCast, new object[] { centerWavelength, width, blockingWavelength });
                    }
                    catch (Exception e)
                    {
                        //EventHandler invocation failed -> remove from invocation list
                        MTBRTLambdaScanSettingsSettledEvent -= singleCast;
                        AsyncHelper.TraceEventException(e, MTBRTLambdaScanSettingsSettledEvent);
                    }
                }
            }
        }

        /// <summary>
        /// Method called from another instance is the TimerEventArrived
        /// event is needed by it.
        /// </summary>
        /// <param name="toAdvise">
        /// Instance to advise
        /// </param>
        public void Advise(object toAdvise)
        {
            // nothing to do
        }

        /// <summary>
        /// Method called from another instance if the TimerEventArrived
        /// event is not used anymore by it.
        /// </summary>
        /// <param name="toUnadvise">
        /// Instance to unadvise
        /// </param>
        public void Unadvise(object toUnadvise)
        {
            // nothing to do
        }

        /// <summary>
        /// Gets the detector I ds.
        /// </summary>
        /// <returns>Array of detector IDs</returns>
        public string[] GetDetectorIDs()
        {   //In some configurations only one detector is available
            // Returns the mapped IDs, which include the fixed names for missing roles, so the
            // array has at least three entries once Init has run.
            return m_DetectorIDs.Values.ToArray();
        }

        /// <summary>
        /// Gets the min short wavelength.
        /// </summary>
        /// <param name="detectorID">The detector ID.</param>
        /// <returns>Min short wavelength</returns>
        public double GetShortWavelengthMin(string detectorID)
        {   //Detector specific, else pin min value
            // Null or empty returns 0.0. IDs containing neither "Short" nor "Long" fall into the
            // center branch. The short case takes the higher of the ApertureShort minimum
            // wavelength and the PinShort minimum wavelength plus 5.0.
            double shortWavelengthMin = 0.0;
            if (string.IsNullOrEmpty(detectorID))
            {
                return shortWavelengthMin;
            }

            double wlApertureShort = Math.Max(m_Servos["MTBLSM880ApertureShort"].Calibration.GetWaveLengthFromAbsValue(m_Servos["MTBLSM880ApertureShort"].MinPositionADValue),
                                              m_Servos["MTBLSM880PinShort"].Calibration.GetWaveLengthFromAbsValue(m_Servos["MTBLSM880PinShort"].MinPositionADValue) + 5.0);
            if (detectorID.Contains("Short"))
            {
                shortWavelengthMin = wlApertureShort;
            }
            else if (detectorID.Contains("Long"))
            {
                //Same value as for Center detector, due to prism backslash problems.
                shortWavelengthMin = m_Servos["MTBLSM880PrismLong"].Calibration.GetWaveLengthFromAbsValue(m_Servos["MTBLSM880PrismLong"].MaxPositionADValue);
            }
            else //Center
            {
                shortWavelengthMin = Math.Max(m_Servos["MTBLSM880PrismShort"].Calibration.GetWaveLengthFromAbsValue(m_Servos["MTBLSM880PrismShort"].MinPositionADValue),
                                              wlApertureShort);  //Problems with backlash
            }
            return shortWavelengthMin;
        }

        /// <summary>
        /// Gets the max short wavelength.
        /// </summary>
        /// <param name="detectorID">The detector ID.</param>
        /// <returns>Max short wavelength</returns>
        public double GetShortWavelengthMax(string detectorID)
        {  //Detector specific, else prism max value
            // The short detector is capped by the lower of the ApertureShort and PrismShort
            // max-position wavelengths. The long detector uses the PrismLong minimum, further
            // capped by the aperture and pin values.
            double shortWavelengthMax = 0.0;
            if (string.IsNullOrEmpty(detectorID))
            {
                return shortWavelengthMax;
            }

            if (detectorID.Contains("Short"))
            {
                shortWavelengthMax = Math.Min(m_Servos["MTBLSM880ApertureShort"].Calibration.GetWaveLengthFromAbsValue(m_Servos["MTBLSM880ApertureShort"].MaxPositionADValue),
                                              m_Servos["MTBLSM880PrismShort"].Calibration.GetWaveLengthFromAbsValue(m_Servos["MTBLSM880PrismShort"].MaxPositionADValue));
            }
            else if (detectorID.Contains("Long"))
            {
                //Same value as for Center detector, due to prism backslash problems.
                double wlApertureLong = Math.Min(m_Servos["MTBLSM880ApertureLong"].Calibration.GetWaveLengthFromAbsValue(m_Servos["MTBLSM880ApertureLong"].MinPositionADValue),
                                                 m_Servos["MTBLSM880PinLong"].Calibration.GetWaveLengthFromAbsValue(m_Servos["MTBLSM880PinLong"].MinPositionADValue) - 5.0);
                shortWavelengthMax = Math.Min(m_Servos["MTBLSM880PrismLong"].Calibration.GetWaveLengthFromAbsValue(m_Servos["MTBLSM880PrismLong"].MinPositionADValue),
                                              wlApertureLong);    //Problems with backlash
            }
            else //Center
            {
                shortWavelengthMax = m_Servos["MTBLSM880PrismShort"].Calibration.GetWaveLengthFromAbsValue(m_Servos["MTBLSM880PrismShort"].MaxPositionADValue);
            }
            return shortWavelengthMax;
        }

        /// <summary>
        /// Gets the min long wavelength.
        /// </summary>
        /// <param name="detectorID">The detector ID.</param>
        /// <returns>Min long wavelength</returns>
        public double GetLongWavelengthMin(string detectorID)
        {   //Detector specific, else prism min value
            // The short detector uses the same lower bound as the center detector's short edge;
            // the long detector takes the higher of the ApertureLong and PrismLong max-position
            // wavelengths.
            double longWavelengthMin = 0.0;
            if (string.IsNullOrEmpty(detectorID))
            {
                return longWavelengthMin;
            }

            if (detectorID.Contains("Short"))
            {
                //Same value as for Center detector, due to prism backslash problems.
                double wlApertureShort = Math.Max(m_Servos["MTBLSM880ApertureShort"].Calibration.GetWaveLengthFromAbsValue(m_Servos["MTBLSM880ApertureShort"].MinPositionADValue),
                                                  m_Servos["MTBLSM880PinShort"].Calibration.GetWaveLengthFromAbsValue(m_Servos["MTBLSM880PinShort"].MinPositionADValue) + 5.0);
                longWavelengthMin = Math.Max(m_Servos["MTBLSM880PrismShort"].Calibration.GetWaveLengthFromAbsValue(m_Servos["MTBLSM880PrismShort"].MinPositionADValue),
                                             wlApertureShort);    //Problems with backlash
            }
            else if (detectorID.Contains("Long"))
            {
                longWavelengthMin = Math.Max(m_Servos["MTBLSM880ApertureLong"].Calibration.GetWaveLengthFromAbsValue(m_Servos["MTBLSM880ApertureLong"].MaxPositionADValue),
                                             m_Servos["MTBLSM880PrismLong"].Calibration.GetWaveLengthFromAbsValue(m_Servos["MTBLSM880PrismLong"].MaxPositionADValue));
            }
            else //Center
            {
                longWavelengthMin = m_Servos["MTBLSM880PrismLong"].Calibration.GetWaveLengthFromAbsValue(m_Servos["MTBLSM880PrismLong"].MaxPositionADValue);
            }
            return longWavelengthMin;
        }

        /// <summary>
        /// Gets the max long wavelength.
        /// </summary>
        /// <param name="detectorID">The detector ID.</param>
        /// <returns>Max long wavelength</returns>
        public double GetLongWavelengthMax(string detectorID)
        {   //Detector specific, else prism max value
            // The long detector is capped by the lower of the ApertureLong minimum wavelength and
            // the PinLong minimum wavelength minus 5.0; the center detector also keeps below the
            // PrismLong minimum.
            double longWavelengthMax = 0.0;
            if (string.IsNullOrEmpty(detectorID))
            {
                return longWavelengthMax;
            }

            double wlApertureLong = Math.Min(m_Servos["MTBLSM880ApertureLong"].Calibration.GetWaveLengthFromAbsValue(m_Servos["MTBLSM880ApertureLong"].MinPositionADValue),
                                             m_Servos["MTBLSM880PinLong"].Calibration.GetWaveLengthFromAbsValue(m_Servos["MTBLSM880PinLong"].MinPositionADValue) - 5.0);
            if (detectorID.Contains("Short"))
            {               //Reduce value, due to prism backslash problems.
                longWavelengthMax = m_Servos["MTBLSM880PrismShort"].Calibration.GetWaveLengthFromAbsValue(m_Servos["MTBLSM880PrismShort"].MaxPositionADValue);
            }
            else if (detectorID.Contains("Long"))
            {
                longWavelengthMax = wlApertureLong;
            }
            else //Center
            {   //Reduce value, due to prism backslash problems.
                longWavelengthMax = Math.Min(m_Servos["MTBLSM880PrismLong"].Calibration.GetWaveLengthFromAbsValue(m_Servos["MTBLSM880PrismLong"].MinPositionADValue),
                                             wlApertureLong);
            }
            return longWavelengthMax;
        }

        /// <summary>
        /// Gets the min wavelength for a blocker.
        /// </summary>
        public double BlockingWavelengthMin
        {   // independant from detector
            get
            {
                // Wavelength at the PinShort minimum position; with BlockingWavelengthMax it
                // bounds every blocking wavelength in both modes.
                return m_Servos["MTBLSM880PinShort"].Calibration.GetWaveLengthFromAbsValue(m_Servos["MTBLSM880PinShort"].MinPositionADValue);
            }
        }

        /// <summary>
        /// Gets the max wavelength for a blocker.
        /// </summary>
        public double BlockingWavelengthMax
        {   // independant from detector
            get
            {
                // Wavelength at the PinLong minimum position, the upper clamp for blocking
                // wavelengths.
                return m_Servos["MTBLSM880PinLong"].Calibration.GetWaveLengthFromAbsValue(m_Servos["MTBLSM880PinLong"].MinPositionADValue);
            }
        }

        /// <summary>
        /// Gets the number of available wavelength blocker.
        /// </summary>
        public int NumberOfWavelengthBlocker
        {
            get { 
                    // Matches the two pins; SetServoParametersBlockingWLs uses at most the first
                    // two values.
                    return 2;
                }
        }

        /// <summary>
        /// Checks if the bands and blockingWavelength can be set in channel mode and return the limited bands and blockingWavelengths.
        /// </summary>
        /// <param name="bands">The bands.</param>
        /// <param name="blockingWavelength">The blocking wavelength.</param>
        /// <param name="limitedBands">The limited bands.</param>
        /// <param name="limitedBlockingWavelength">The limited blocking wavelength.</param>
        /// <returns></returns>
        public bool CheckChannelModeSettings(List<IMTBRTSpectralGroupBand> bands, List<double> blockingWavelength, out List<IMTBRTSpectralGroupBand> limitedBands, out List<double> limitedBlockingWavelength)
        {
            // Throws only when neither Writeable nor Readable is set; the same test opens every
            // public command and getter below.
            if ((this.m_Accessibility & (MTBAccessibility.Writeable | MTBAccessibility.Readable)) == MTBAccessibility.None)
            {
                throw new MTBException(MTBResource.Instance.GetResString("errNotControllable"),
                       MTBExceptionCode.CompNotAccessible);
            }

            limitedBands = null;
            limitedBlockingWavelength = null;

            // Uses the same clamp as SetChannelMode and stores the result in the same fields, so
            // it changes what GetChannelModeSettings reports without moving any servo.
            bool result = SetLimitedParametersCM(bands, blockingWavelength);
            if (result)
            {
                if (m_SpectralBandsToSetCM != null)
                {
                    // The bands are copied into a new list, but the blocking list handed out is
                    // the field itself.
                    limitedBands = new List<IMTBRTSpectralGroupBand>(m_SpectralBandsToSetCM);
                }
                limitedBlockingWavelength = m_BlockingWavelengthToSetCM;
            }

            return result;
        }

        /// <summary>
        /// Sets the channels and blockingWavelength in channel mode.
        /// </summary>
        /// <param name="mode">The mode.</param>
        /// <param name="bands">The bands.</param>
        /// <param name="blockingWavelength">The blocking wavelength.</param>
        /// <returns>
        /// True for acceptance.
        /// </returns>
        public bool SetChannelMode(MTBCmdSetModes mode, List<IMTBRTSpectralGroupBand> bands, List<double> blockingWavelength)
        {
            if ((this.m_Accessibility & (MTBAccessibility.Writeable | MTBAccessibility.Readable)) == MTBAccessibility.None)
            {
                throw new MTBException(MTBResource.Instance.GetResString("errNotControllable"),
                       MTBExceptionCode.CompNotAccessible);
            }

            // This overload refuses when locked at all, while the client overload refuses only
            // when another client holds the lock.
            if (IsLocked)
            {
                throw new MTBException(MTBResource.Instance.GetResString("errLocked"),
                       MTBExceptionCode.ClntComponentIdNotValid);
            }

            return SetChannelModeCmd(mode, bands, blockingWavelength);
        }
        /// <summary>
        /// Sets the channels and blockingWavelength in channel mode with a client ID.
        /// </summary>
        /// <param name="clientID">The client ID.</param>
        /// <param name="mode">The mode.</param>
        /// <param name="bands">The bands.</param>
        /// <param name="blockingWavelength">The blocking wavelength.</param>
        /// <returns>
        /// True for acceptance.
        /// </returns>
        public bool SetChannelMode(string clientID, MTBCmdSetModes mode, List<IMTBRTSpectralGroupBand> bands, List<double> blockingWavelength)
        {
            if ((this.m_Accessibility & (MTBAccessibility.Writeable | MTBAccessibility.Readable)) == MTBAccessibility.None)
            {
                throw new MTBException(MTBResource.Instance.GetResString("errNotControllable"),
                       MTBExceptionCode.CompNotAccessible);
            }

            if (IsLockedForOtherClient(clientID))
            {
                throw new MTBException(MTBResource.Instance.GetResString("errWrongLockingID"),
                       MTBExceptionCode.ClntWrongLockingID);
            }

            return SetChannelModeCmd(mode, bands, blockingWavelength);
        }
        /// <summary>
        /// Gets the current channels and blockingWavelength.
        /// </summary>
        /// <param name="bands">The bands.</param>
        /// <param name="blockingWavelength">The blocking wavelength.</param>
        public void GetChannelModeSettings(out List<IMTBRTSpectralGroupBand> bands, out List<double> blockingWavelength)
        {
            if ((this.m_Accessibility & (MTBAccessibility.Writeable | MTBAccessibility.Readable)) == MTBAccessibility.None)
            {
                throw new MTBException(MTBResource.Instance.GetResString("errNotControllable"),
                       MTBExceptionCode.CompNotAccessible);
            }

            // Both outputs are null until a channel mode request has been checked or set.
            bands = null;
            if (m_SpectralBandsToSetCM != null)
            {
                bands = new List<IMTBRTSpectralGroupBand>(m_SpectralBandsToSetCM);
            }
            blockingWavelength = m_BlockingWavelengthToSetCM;
        }

        /// <summary>
        /// Gets the available slit widths.
        /// </summary>
        public double[] GetAvailableSlitWidths()
        {   // independant from detector
            return AvailableSlitWidths;
        }

        /// <summary>
        /// Gets the min center wavelength.
        /// </summary>
        /// <param name="width">The slit width in nm.</param>
        public double GetLambdaScanCenterWavelengthMin(double width)
        {   // independant from detector, only depandand for slit width
            // Wavelength at the ApertureShort minimum plus the short prism's slit distance for
            // this width. Example: 400 + 20 gives a minimum center of 420.
            double wlApertureShort = m_Servos["MTBLSM880ApertureShort"].Calibration.GetWaveLengthFromAbsValue(
                                          m_Servos["MTBLSM880ApertureShort"].MinPositionADValue);
            double prismSlitWL = ((MTBRTCtrlPrismServoLSM880)m_Servos["MTBLSM880PrismShort"]).GetSlitDistanceWL(width);
            return wlApertureShort + prismSlitWL;
        }

        /// <summary>
        /// Gets the max center wavelength.
        /// </summary>
        /// <param name="width">The slit width in nm.</param>
        public double GetLambdaScanCenterWavelengthMax(double width)
        {   // independant from detector, only depandand for slit width
            // Wavelength at the ApertureLong minimum minus the long prism's slit distance, so the
            // window narrows as the slit distance grows.
            double wlApertureLong = m_Servos["MTBLSM880ApertureLong"].Calibration.GetWaveLengthFromAbsValue(
                                         m_Servos["MTBLSM880ApertureLong"].MinPositionADValue);
            double prismSlitWL = ((MTBRTCtrlPrismServoLSM880)m_Servos["MTBLSM880PrismLong"]).GetSlitDistanceWL(width);
            return wlApertureLong - prismSlitWL;
        }

        /// <summary>
        /// Sets the center wavelength, slit width and blockingWavelength in lambda scan mode.
        /// </summary>
        /// <param name="mode">The mode.</param>
        /// <param name="centerWavelength">The center wavelength.</param>
        /// <param name="width">The width in nm.</param>
        /// <param name="blockingWavelength">The blocking wavelength.</param>
        /// <returns>
        /// True for acceptance.
        /// </returns>
        public bool SetLambdaScan(MTBCmdSetModes mode, double centerWavelength, double width, List<double> blockingWavelength)
        {
            if ((this.m_Accessibility & (MTBAccessibility.Writeable | MTBAccessibility.Readable)) == MTBAccessibility.None)
            {
                throw new MTBException(MTBResource.Instance.GetResString("errNotControllable"),
                       MTBExceptionCode.CompNotAccessible);
            }

            if (IsLocked)
            {
                throw new MTBException(MTBResource.Instance.GetResString("errLocked"),
                       MTBExceptionCode.ClntComponentIdNotValid);
            }

            return SetLambdaScanCmd(mode, centerWavelength, width, blockingWavelength);
        }

        /// <summary>
        /// Sets the center wavelength, slit width and blockingWavelength in lambda scan mode with a client ID.
        /// </summary>
        /// <param name="clientID">The client nID. </param>
        /// <param name="mode">The mode.</param>
        /// <param name="centerWavelength">The center wavelength.</param>
        /// <param name="width">The width in nm.</param>
        /// <param name="blockingWavelength">The blocking wavelength.</param>
        /// <returns>
        /// True for acceptance.
        /// </returns>
        public bool SetLambdaScan(string clientID, MTBCmdSetModes mode, double centerWavelength, double width, List<double> blockingWavelength)
        {
            if ((this.m_Accessibility & (MTBAccessibility.Writeable | MTBAccessibility.Readable)) == MTBAccessibility.None)
            {
                throw new MTBException(MTBResource.Instance.GetResString("errNotControllable"),
                       MTBExceptionCode.CompNotAccessible);
            }

            if (IsLockedForOtherClient(clientID))
            {
                throw new MTBException(MTBResource.Instance.GetResString("errWrongLockingID"),
                       MTBExceptionCode.ClntWrongLockingID);
            }

            return SetLambdaScanCmd(mode, centerWavelength, width, blockingWavelength);
        }

        /// <summary>
        /// Gets the current center wavelength, slit width and blockingWavelength.
        /// </summary>
        /// <param name="centerWavelength">The center wavelength.</param>
        /// <param name="width">The width in nm.</param>
        /// <param name="blockingWavelength">The blocking wavelength.</param>
        public void GetLambdaScanSettings(out double centerWavelength, out double width, out List<double> blockingWavelength)
        {
            if ((this.m_Accessibility & (MTBAccessibility.Writeable | MTBAccessibility.Readable)) == MTBAccessibility.None)
            {
                throw new MTBException(MTBResource.Instance.GetResString("errNotControllable"),
                       MTBExceptionCode.CompNotAccessible);
            }

            // Values of the last lambda scan command, set even if it later failed to move; before
            // any command they are 0, 0 and null.
            centerWavelength = m_CenterWavelengthToSetSM;
            width = m_WidthSM;
            blockingWavelength = m_BlockingWavelengthToSetSM;
        }
        #endregion

    }
}
